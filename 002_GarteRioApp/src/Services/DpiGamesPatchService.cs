/*
 * Rewrites the engine's start batch files so they use the canonical games ipset and carry the
 * exclude and lists arguments. Apply first makes sure the canonical games ipset exists, seeding it
 * from a newer legacy file or a placeholder. It then runs each top-level batch file that matches
 * the start pattern through two regex passes and writes the file back only when the text changed.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using GarteRio.App.Utilities;
using IOPath = System.IO.Path;

namespace GarteRio.App.Services;

public static class DpiGamesPatchService
{
    public const string GamesIpset = "ipset-games.txt";
    internal const string GamesIpsetBackup = "ipset-all.txt.backup";

    /// <summary>
    /// The body is captured lazily, so trailing whitespace, including a \r before the line end,
    /// goes to the suffix group. The rewrite drops that suffix.
    /// </summary>
    private static readonly Regex ArgsLineRegex = new(
        @"^(?<indent>\s*(?:set\s+)?ARGS=)(?<body>.+?)(?<suffix>\s*)$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    private static readonly Regex StreamLineRegex = new(
        @"(?<indent>^|\r?\n)(?<body>.*?--wf-tcp=[^\r\n]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static void Apply(string engineRoot)
    {
        // A missing engine root is a silent no-op, not an error.
        if (!Directory.Exists(engineRoot))
            return;

        NormalizeGamesIpsetInEngine(engineRoot);

        foreach (string bat in Directory.EnumerateFiles(engineRoot, FilesPaths.StartBatPattern, System.IO.SearchOption.TopDirectoryOnly))
        {
            string original = File.ReadAllText(bat);
            string patched = ApplyFilterRewrites(original);
            // An ordinal compare leaves unchanged files untouched.
            if (!string.Equals(original, patched, StringComparison.Ordinal))
                File.WriteAllText(bat, patched);
        }
    }

    private static void NormalizeGamesIpsetInEngine(string engineRoot)
    {
        string lists = IOPath.Combine(engineRoot, FilesPaths.Lists);
        string canonical = IOPath.Combine(lists, FilesPaths.IpsetGames);
        string legacy = IOPath.Combine(lists, FilesPaths.GamesIpsetLegacy);
        if (!File.Exists(legacy))
        {
            if (!File.Exists(canonical))
                File.WriteAllText(canonical, FilesPaths.Placeholder4 + Environment.NewLine);

            return;
        }

        // The legacy file is copied only when the canonical file is absent or older than it.
        if (!File.Exists(canonical)
            || File.GetLastWriteTimeUtc(legacy) > File.GetLastWriteTimeUtc(canonical))
        {
            File.Copy(legacy, canonical, overwrite: true);
        }
    }

    internal static string ApplyFilterRewrites(string content)
    {
        string patched = StreamLineRegex.Replace(content, FilesPaths.StreamLineReplacement);
        patched = ArgsLineRegex.Replace(patched, static match =>
            match.Groups[GroupNames.Indent].Value + Phrases.SetArgsPrefix + PatchArgsBody(match.Groups[GroupNames.Body].Value));
        return patched;
    }

    private static string PatchArgsBody(string body)
    {
        // A trailing caret is stripped before anything is appended and restored at the end, so the
        // added fragments land before the line continuation. For example, 'a ^' becomes 'a', then
        // the appends, then the caret suffix.
        bool hasTrailingCaret = body.TrimEnd().EndsWith('^');
        string trimmed = hasTrailingCaret
            ? body.TrimEnd()[..^1].TrimEnd()
            : body.TrimEnd();

        trimmed = trimmed.Replace(Phrases.LegacyIpsetPath, Phrases.GamesIpsetPath, StringComparison.OrdinalIgnoreCase);

        // Each append is guarded by a Contains check, so a second run over an already patched body
        // does not add the fragment twice.
        if (!trimmed.Contains(Phrases.ExcludeArgFragment, StringComparison.OrdinalIgnoreCase))
            trimmed += Phrases.NewlineAppendExclude;

        if (!trimmed.Contains(Phrases.RobloxExcludeFragment, StringComparison.OrdinalIgnoreCase))
            trimmed += Phrases.NewlineAppendRobloxExclude;

        trimmed = Regex.Replace(trimmed, Phrases.PerProfileGamesExcludePattern, Phrases.PerProfileGamesExcludeReplacement, RegexOptions.IgnoreCase);

        if (!trimmed.Contains("--lists-list=\"%~dp0lists\\", StringComparison.OrdinalIgnoreCase))
        {
            trimmed += Phrases.NewlineAppendLists;
        }

        if (!hasTrailingCaret)
            return trimmed;

        return trimmed + Phrases.CarretSuffix;
    }
}
