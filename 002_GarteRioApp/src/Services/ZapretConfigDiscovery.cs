/*
 * Finds the batch-file profiles in an engine folder and orders them by the first number in each
 * file name, so numbered profiles come first in numeric order. The same number also serves as the
 * profile's display label. A default per-user engine folder is accepted only when it holds at
 * least three profiles.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace GarteRio.App.Services;

public static class ZapretConfigDiscovery
{
    /// <summary>
    /// Captures only the first run of digits, so "alt5_v2.bat" yields 5.
    /// </summary>
    private static readonly Regex ProfileNumberRegex = new(@"(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static IReadOnlyList<string> DiscoverConfigFiles(string engineRoot)
    {
        if (!Directory.Exists(engineRoot))
        {
            return Array.Empty<string>();
        }

        // Top-level files only; names starting with "service" are left out whatever their case.
        return Directory.EnumerateFiles(engineRoot, "*.bat", SearchOption.TopDirectoryOnly)
            .Select(Path.GetFileName)
            .Where(file => file != null && !file.StartsWith("service", StringComparison.OrdinalIgnoreCase))
            .Cast<string>()
            .OrderBy(SortKey)
            .ThenBy(file => file, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static string GetDisplayNumber(string fileName, int fallbackIndex)
    {
        var number = TryGetProfileNumber(fileName);
        // Without a digit, the label is the 1-based position, e.g. index 0 gives "1".
        return number?.ToString() ?? (fallbackIndex + 1).ToString();
    }

    public static int? TryGetProfileNumber(string fileName)
    {
        var match = ProfileNumberRegex.Match(fileName);
        if (!match.Success)
        {
            return null;
        }

        var raw = match.Groups[1].Value;
        return string.IsNullOrEmpty(raw) ? 1 : int.Parse(raw);
    }

    private static (int, int, string) SortKey(string fileName)
    {
        // Numbered files get group 0 and sort by value ("2" before "10"); unnumbered files get
        // group 1 and go to the end.
        var number = TryGetProfileNumber(fileName);
        return number is null
            ? (1, int.MaxValue, fileName)
            : (0, number.Value, fileName);
    }

    public static string? TryFindDefaultRoot()
    {
        var roaming = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GarteRio",
            "tools",
            "zapret");

        return DiscoverConfigFiles(roaming).Count >= 3 ? roaming : null;
    }
}
