/*
 * Turns game filtering on or off by creating or deleting the game-filter file that
 * DpiGameFilterResolver reads. IsEnabled reports only whether that file exists.
 */
using System.IO;
using GarteRio.App.Utilities;
using IOPath = System.IO.Path;

namespace GarteRio.App.Services;

public static class DpiGameFilterService
{
    private const string GameFilterValueAll = "all";

    public static bool IsEnabled(string engineRoot)
        => File.Exists(GetFilterPath(engineRoot));

    public static void Apply(string engineRoot, bool enabled)
    {
        // Created first so the filter write below cannot fail on a missing utils folder.
        Directory.CreateDirectory(IOPath.Combine(engineRoot, FilesPaths.Utils));
        string filter = GetFilterPath(engineRoot);
        if (enabled)
        {
            // The batch files are patched before the file is written, so a throw from the patch
            // leaves no new filter file.
            DpiGamesPatchService.Apply(engineRoot);
            File.WriteAllText(filter, GameFilterValueAll);
        }
        else if (File.Exists(filter))
        {
            File.Delete(filter);
        }
    }

    private static string GetFilterPath(string engineRoot)
        => IOPath.Combine(engineRoot, FilesPaths.Utils, FilesPaths.GameFilter);
}
