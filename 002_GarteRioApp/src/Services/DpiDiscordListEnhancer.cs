namespace GarteRio.App.Services;

/// <summary>
/// Дополняет пользовательский список движка доменами Discord из встроенного ассета.
/// </summary>
public static class DpiDiscordListEnhancer
{
    private const string BuiltinDomainsFileName = "dpi-discord-domains.txt";

    /// <summary>
    /// Passes the embedded asset name and the target list file name to DpiUserListMerger.
    /// </summary>
    public static void EnsureDiscordDomains(string engineRoot) =>
        DpiUserListMerger.MergeFromAsset(
            engineRoot,
            "Assets.Dpi.list_discord_user_domains.txt",
            BuiltinDomainsFileName);
}
