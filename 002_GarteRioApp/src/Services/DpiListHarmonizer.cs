using GarteRio.App.Utilities;

namespace GarteRio.App.Services;

/// <summary>
/// Приводит списки движка к одному виду: без пробелов по краям строк, без пустых строк и повторов
/// (регистр не учитывается). Комментарии остаются на месте.
/// </summary>
public static class DpiListHarmonizer
{
    public static void Harmonize(string engineRoot)
    {
        var lists = Path.Combine(engineRoot, FilesPaths.Lists);
        if (!Directory.Exists(lists))
            return;

        foreach (var file in Directory.EnumerateFiles(lists, "*.txt", SearchOption.TopDirectoryOnly))
        {
            var lines = File.ReadAllLines(file);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var harmonized = lines
                .Select(line => line.Trim())
                .Where(line => line.Length > 0 && (!DpiListText.IsEntry(line) || seen.Add(line)))
                .ToArray();
            if (!harmonized.SequenceEqual(lines, StringComparer.Ordinal))
                File.WriteAllLines(file, harmonized);
        }
    }
}
