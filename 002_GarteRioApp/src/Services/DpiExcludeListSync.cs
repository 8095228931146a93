/*
 * Merges three asset lists into the user exclude ipset under the engine root, one
 * DpiUserListMerger.MergeFromAsset call per name, in array order.
 */
using GarteRio.App.Utilities;

namespace GarteRio.App.Services;

public static class DpiExcludeListSync
{
    private static readonly string[] KnownExcludes =
    [
        FilesPaths.ListGeneralUser,
        FilesPaths.ListExcludeUser,
        FilesPaths.IpsetExclude,
    ];

    public static void EnsureAllExcluded(string engineRoot)
    {
        foreach (string name in KnownExcludes)
            DpiUserListMerger.MergeFromAsset(engineRoot, name, FilesPaths.IpsetExcludeUser);
    }
}
