using GarteRio.App.Utilities;

namespace GarteRio.App.Services;

/// <summary>
/// Дополняет файл списка движка строками встроенного списка (ресурс сборки), не трогая строк пользователя.
/// </summary>
public static class DpiUserListMerger
{
    /// <summary>
    /// assetName is relative to the root namespace (e.g. "Assets.Dpi.x.txt"); targetListFileName is a
    /// file under the engine's lists folder, created when missing. Only entries the file lacks are
    /// appended; comments and blank lines of the asset are skipped.
    /// </summary>
    public static void MergeFromAsset(string engineRoot, string assetName, string targetListFileName)
    {
        var resourceName = "GarteRio.App." + assetName;
        using var stream = typeof(DpiUserListMerger).Assembly.GetManifestResourceStream(resourceName)
                           ?? throw new FileNotFoundException("Встроенный список не найден", resourceName);
        using var reader = new StreamReader(stream);
        var entries = DpiListText.Entries(reader.ReadToEnd().Split('\n'));

        var lists = Path.Combine(engineRoot, FilesPaths.Lists);
        Directory.CreateDirectory(lists);
        var target = Path.Combine(lists, targetListFileName);
        var existing = File.Exists(target) ? File.ReadAllLines(target) : [];
        var present = new HashSet<string>(existing.Select(line => line.Trim()), StringComparer.OrdinalIgnoreCase);
        var missing = entries.Where(present.Add).ToList();
        if (missing.Count > 0 || !File.Exists(target))
            File.WriteAllLines(target, existing.Concat(missing));
    }
}

/// <summary>Строки файла списка: записи — непустые строки, не начинающиеся с «#».</summary>
internal static class DpiListText
{
    public static bool IsEntry(string trimmedLine) => trimmedLine.Length > 0 && !trimmedLine.StartsWith('#');

    public static List<string> Entries(IEnumerable<string> lines) =>
        lines.Select(line => line.Trim()).Where(IsEntry).ToList();
}
