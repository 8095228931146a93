/*
 * Builds the list of named check targets from Resources/list-general.txt, trying first the app
 * folder and then the working folder. Each line reads as name=value, and the value becomes either
 * a ping-only host or a URL plus the host taken from it. If no line parses, three built-in targets
 * are used instead.
 */
using System.IO;
using System.Text.RegularExpressions;
using GarteRio.App.Models;

namespace GarteRio.App.Services;

public static class ZapretTargetCatalog
{
    /// <summary>
    /// Group 1 is a word-like name and group 2 the value, with optional surrounding quotes dropped.
    /// </summary>
    private static readonly Regex TargetLineRegex = new("""^\s*([A-Za-z0-9_]+)\s*=\s*"?([^"\r\n]+)"?""", RegexOptions.Compiled);

    public static IReadOnlyList<ZapretTarget> LoadStandardTargets()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Resources", "list-general.txt");
        if (!File.Exists(path))
        {
            path = Path.Combine(Directory.GetCurrentDirectory(), "Resources", "list-general.txt");
        }

        // Names are case-insensitive, so a later "google=" line replaces an earlier "Google=".
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(path))
        {
            foreach (var line in File.ReadAllLines(path))
            {
                // Lines starting with '#' after leading spaces are skipped as comments.
                if (line.TrimStart().StartsWith('#') || string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                var match = TargetLineRegex.Match(line);
                if (match.Success)
                {
                    map[match.Groups[1].Value] = match.Groups[2].Value;
                }
            }
        }

        // This also covers a file that exists but has no parsable line.
        if (map.Count == 0)
        {
            // Резерв, если список-файл ещё не поставлен или в нём другой формат.
            map["DiscordMain"] = "gateway.discord.gg";
            map["WebServers"] = "https://speed.cloudflare.com/__down?during=download&bytes=10000000";
            map["Google"] = "https://www.gstatic.com/generate_204";
        }

        return map.Select(pair => CreateTarget(pair.Key, pair.Value)).ToList();
    }

    private static ZapretTarget CreateTarget(string name, string raw)
    {
        const string pingPrefix = "PING:";
        // "PING:host" targets carry only a host and no Url.
        if (raw.StartsWith(pingPrefix, StringComparison.OrdinalIgnoreCase))
        {
            var hostOnly = raw[pingPrefix.Length..].Trim();
            return new ZapretTarget { Name = name, PingHost = hostOnly };
        }

        var normalized = raw.Replace("http://", "", StringComparison.OrdinalIgnoreCase)
            .Replace("https://", "", StringComparison.OrdinalIgnoreCase);
        var pathIndex = normalized.IndexOf('/');
        if (pathIndex >= 0)
        {
            normalized = normalized[..pathIndex];
        }

        return new ZapretTarget { Name = name, Url = raw, PingHost = normalized };
    }
}
