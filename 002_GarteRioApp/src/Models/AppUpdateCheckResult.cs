/*
 * Immutable result of one application update check: whether an update exists, the current and
 * latest versions, download link, size, summary and an optional ETag.
 */
namespace GarteRio.App.Models;

public sealed class AppUpdateCheckResult
{
    public bool UpdateAvailable { get; init; }
    public string CurrentVersion { get; init; } = "";
    public string LatestVersion { get; init; }
    public string DownloadUrl { get; init; }
    public long SizeBytes { get; init; }
    public string Summary { get; init; } = "";
    public string? Etag { get; init; }
}
