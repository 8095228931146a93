namespace GarteRio.App.Services;

/// <summary>
/// Дополняет список движка доменами Roblox из встроенного ассета. Патч игр исключает этот список
/// из обработки (Phrases.RobloxExcludeFragment).
/// </summary>
public static class DpiRobloxListEnhancer
{
    internal const string BuiltinDomainsFileName = "list-roblox.txt";

    public static void EnsureRobloxDomains(string engineRoot) =>
        DpiUserListMerger.MergeFromAsset(
            engineRoot,
            "Assets.Dpi.list_roblox_domains.txt",
            BuiltinDomainsFileName);
}
