namespace GarteRio.App.Services;

/// <summary>
/// Дополняет список движка доменами YouTube из встроенного ассета. Целевой файл — список Google
/// из сборки движка, который читают его профили.
/// </summary>
public static class DpiYoutubeListEnhancer
{
    private const string BuiltinDomainsFileName = "list-google.txt";

    public static void EnsureYoutubeDomains(string engineRoot) =>
        DpiUserListMerger.MergeFromAsset(
            engineRoot,
            "Assets.Dpi.list_youtube_domains.txt",
            BuiltinDomainsFileName);
}
