namespace GarteRio.App.Services;

/// <summary>
/// Дополняет список движка доменами YouTube из встроенного ассета.
/// </summary>
public static class DpiYoutubeListEnhancer
{
    private const string BuiltinDomainsFileName = "dpi-youtube-domains.txt";

    public static void EnsureYoutubeDomains(string engineRoot) =>
        DpiUserListMerger.MergeFromAsset(
            engineRoot,
            "Assets.Dpi.list_youtube_domains.txt",
            BuiltinDomainsFileName);
}
