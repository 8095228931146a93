using System.Collections.ObjectModel;
using GarteRio.App.Models;

namespace GarteRio.App.Services;

/// <summary>
/// Подписи вариантов DPI (профилей .bat движка) и список вариантов для экрана выбора.
/// </summary>
public static class DpiVariantListHelper
{
    /// <summary>Короткая подпись строки списка: «Вариант N».</summary>
    public static string FormatVariantLabel(string file, int zeroBasedIndex) =>
        "Вариант " + ZapretConfigDiscovery.GetDisplayNumber(file, zeroBasedIndex);

    /// <summary>Подпись с именем профиля: «Вариант N (general ALT)».</summary>
    public static string FormatVariantSummary(string file, int zeroBasedIndex) =>
        FormatVariantLabel(file, zeroBasedIndex) + " (" + Path.GetFileNameWithoutExtension(file) + ")";

    /// <summary>
    /// The label of a profile by its place among the engine's profiles; a file that is not there
    /// shows its own name.
    /// </summary>
    public static string ResolveDisplayName(string engineRoot, string file)
    {
        var files = ZapretConfigDiscovery.DiscoverConfigFiles(engineRoot);
        for (var i = 0; i < files.Count; i++)
        {
            if (string.Equals(files[i], file, StringComparison.OrdinalIgnoreCase))
                return FormatVariantLabel(file, i);
        }

        return Path.GetFileNameWithoutExtension(file);
    }

    /// <summary>
    /// Fills the rows from the profiles on disk. Without forceReload, rows that already stand for the
    /// same profiles are kept, so benchmark results shown in them survive a refresh.
    /// </summary>
    public static void PopulateFromEngine(
        string engineRoot,
        ObservableCollection<ZapretConfigRankItem> ranks,
        bool forceReload)
    {
        var files = ZapretConfigDiscovery.DiscoverConfigFiles(engineRoot);
        if (!forceReload
            && ranks.Count == files.Count
            && files.All(f => ranks.Any(r => string.Equals(r.FileName, f, StringComparison.OrdinalIgnoreCase))))
            return;

        ranks.Clear();
        for (var i = 0; i < files.Count; i++)
        {
            ranks.Add(new ZapretConfigRankItem
            {
                VariantIndex = i + 1,
                DisplayName = FormatVariantLabel(files[i], i),
                FileName = files[i],
            });
        }
    }
}
