namespace GarteRio.App.Services;

/// <summary>
/// Дополняет список движка доменами Roblox из встроенного ассета.
/// </summary>
public static class DpiRobloxListEnhancer
{
    private const string BuiltinDomainsFileName = "dpi-roblox-domains.txt";

    public static void EnsureRobloxDomains(string engineRoot) =>
        DpiUserListMerger.MergeFromAsset(
            engineRoot,
            "Assets.Dpi.list_roblox_domains.txt",
            BuiltinDomainsFileName);
}
