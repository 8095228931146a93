/*
 * Apply writes a flag file under the engine root, then runs PatchConfig on every top-level BAT
 * whose name starts with "general". A file is saved only if its text actually changed. PatchConfig
 * makes three substitutions in order: it widens the voice port range, swaps the QUIC fake payload
 * file and replaces the Discord voice hostlist phase with an ipset fake phase. A missing engine
 * root makes Apply do nothing.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace GarteRio.App.Services;

/// <summary>
/// Патчит профили general*.bat: диапазон голоса Discord 50000–50100 расширяется до 50000–65535,
/// QUIC fake www.google.com заменяется на dbankcloud.ru, фаза list-discord-voice заменяется фазой fake по ipset.
/// Оставляет флаг-файл utils/discord_voice_wide.enabled.
/// </summary>
public static class DpiDiscordVoicePatchService
{
    private const string DiscordVoiceRange = "50000-50100";
    private const string DiscordVoiceWideRange = "50000-65535";
    private const string WideFlagRelativePath = "utils/discord_voice_wide.enabled";
    private const string FixedWwwGoogleBin = "%BIN%quic_initial_www_google_com.bin";
    private const string FixedDbankcloudBin = "%BIN%quic_initial_dbankcloud_ru.bin";
    private const string IpsetFakePhase =
        "--filter-udp=%GameFilterUDP% --ipset=\"%LISTS%ipset-all.txt\" " +
        "--ipset-exclude=\"%LISTS%ipset-exclude.txt\" " +
        "--ipset-exclude=\"%LISTS%ipset-exclude-user.txt\" --dpi-desync=fake --dpi-desync-repeats=12 --dpi-desync-cutoff=n2";

    public static void Apply(string engineRoot)
    {
        if (!Directory.Exists(engineRoot))
            return;

        var flagPath = Path.Combine(engineRoot, WideFlagRelativePath);
        var flagDir = Path.GetDirectoryName(flagPath);
        if (!string.IsNullOrEmpty(flagDir))
            Directory.CreateDirectory(flagDir);
        // The flag is written before any BAT is examined, so it exists even when no profile needed
        // a change.
        File.WriteAllText(flagPath, "GarteRio: wide Discord voice UDP port range (50000-65535)\n");

        foreach (var batPath in Directory.EnumerateFiles(engineRoot, "*.bat", SearchOption.TopDirectoryOnly))
        {
            // Only the top folder is scanned, and the prefix check ignores case, so "General
            // (ALT).bat" is patched.
            if (!Path.GetFileName(batPath).StartsWith("general", StringComparison.OrdinalIgnoreCase))
                continue;

            var original = File.ReadAllText(batPath);
            var patched = PatchConfig(original);
            // None of the replaced texts reappears after patching, so a second run yields
            // identical text and no file is rewritten.
            if (!string.Equals(original, patched, StringComparison.Ordinal))
                File.WriteAllText(batPath, patched);
        }
    }

    internal static string PatchConfig(string content)
    {
        // The range is widened first, but the phase regex accepts any upper port, so a line
        // "--filter-udp=50000-50100 --filter-l7=discord,stun
        // --hostlist="%LISTS%list-discord-voice.txt" --new" still matches afterwards and becomes
        // indent + IpsetFakePhase + " --new".
        var result = content.Replace(DiscordVoiceRange, DiscordVoiceWideRange, StringComparison.Ordinal);
        result = result.Replace(FixedWwwGoogleBin, FixedDbankcloudBin, StringComparison.Ordinal);
        result = DiscordVoiceListPhaseRegex.Replace(
            result,
            m => m.Groups["indent"].Value + IpsetFakePhase + " --new");
        return result;
    }

    /// <summary>
    /// With Multiline, ^ anchors each line, and the captured indent is written back before the new
    /// phase; only port ranges that begin with 50000, 50001 or 50003 qualify.
    /// </summary>
    private static readonly Regex DiscordVoiceListPhaseRegex = new(
        @"(?<indent>^[ \t]*)--filter-udp=(?<range>5000[013]-\d+) --filter-l7=discord,stun --hostlist=""%LISTS%list-discord-voice\.txt"" --new",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
}
