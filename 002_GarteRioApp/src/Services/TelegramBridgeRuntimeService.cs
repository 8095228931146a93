/*
 * Keeps a tg-ws-proxy executable under the roaming application-data folder and upgrades it from
 * the latest GitHub release. EnsureReadyAsync first lets a bundled seed fill the folder and
 * records the bundled tag in version.json. It then asks the GitHub API for the latest release and
 * returns the existing executable when the recorded tag matches. Otherwise it downloads the zip
 * asset, replaces the folder contents and records the new tag. HTTP, I/O or timeout failures fall
 * back to an executable that is already present, and raise a readable error only when there is
 * none.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarteRio.App.Services;

public sealed class TelegramBridgeRuntimeService
{
    private const string ReleaseRepository = "valnesfjord/tg-ws-proxy-rs";
    private const string AssetName = "tg-ws-proxy-x86_64-pc-windows-gnu.zip";
    /// <summary>
    /// A single client is shared by the release lookup and the asset download.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    private readonly string _runtimeRoot;
    private readonly string _versionInfoPath;

    /// <summary>
    /// The constructor creates the runtime folder up front, so later enumeration and version.json
    /// writes always find it present.
    /// </summary>
    public TelegramBridgeRuntimeService()
    {
        var roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _runtimeRoot = Path.Combine(roamingAppData, "GarteRio", "runtimes", "tg-ws-proxy-rs");
        Directory.CreateDirectory(_runtimeRoot);
        _versionInfoPath = Path.Combine(_runtimeRoot, "version.json");
    }

    public string RuntimeRoot => _runtimeRoot;

    /// <summary>
    /// The root location is where DownloadAndInstallAsync copies the file, so it is checked first.
    /// A recursive search then covers layouts with subfolders, and null means no copy exists
    /// anywhere.
    /// </summary>
    public string? GetExecutablePath()
    {
        var direct = Path.Combine(_runtimeRoot, "tg-ws-proxy.exe");
        if (File.Exists(direct))
            return direct;

        return FindFirstExe(_runtimeRoot);
    }

    private bool HasExecutable() => GetExecutablePath() != null;

    public async Task<string> EnsureReadyAsync(IProgress<string>? progress, CancellationToken cancellationToken)
    {
        // Seeding runs before any network call, with HasExecutable as its check, so a bundled copy
        // can supply the executable while offline.
        BundledRuntimeSeed.TrySeed(
            "tg-ws-proxy-rs",
            _runtimeRoot,
            HasExecutable,
            false);

        // If an executable exists but version.json is missing or unreadable, the bundled tag is
        // recorded so a matching latest release is not downloaded again. A blank bundled tag
        // leaves the file absent, which forces an install whenever GitHub is reachable.
        if (ReadVersionInfo() is null && GetExecutablePath() is not null)
        {
            var bundledTag = BundledRuntimeSeed.GetBundledTag("tg-ws-proxy-rs");
            if (!string.IsNullOrWhiteSpace(bundledTag))
                WriteVersionInfo(new InstallState
                {
                    Tag = bundledTag,
                    InstalledUtc = DateTime.UtcNow
                });
        }

        // The path is captured before the network call and returned unchanged by both the offline
        // branch and the up-to-date branch.
        var existing = GetExecutablePath();
        var hasExisting = existing is not null;

        ReleaseInfo release;
        try
        {
            release = await FetchLatestReleaseAsync(cancellationToken);
        }
        catch (Exception ex) when (hasExisting && IsOfflineOrRateLimit(ex) && !cancellationToken.IsCancellationRequested)
        {
            // Both filters skip caller cancellation, so a cancelled token propagates instead of
            // being treated as offline. Here no version check happens, and the local copy is used
            // as is.
            progress?.Report("Используется локальная версия tg-ws-proxy");
            return existing!;
        }
        catch (Exception ex) when (IsOfflineOrRateLimit(ex) && !cancellationToken.IsCancellationRequested)
        {
            // This wrapping happens only when nothing is installed. Other failures, such as a
            // release without the expected asset, propagate unchanged.
            throw new InvalidOperationException(
                "Не удалось связаться с GitHub. Запустите GarteRio с интернетом — " +
                "tg-ws-proxy скачается автоматически.",
                ex);
        }

        // The tag comparison ignores case. A matching tag without an executable still leads to a
        // reinstall.
        var current = ReadVersionInfo();
        if (current is not null &&
            string.Equals(current.Tag, release.Tag, StringComparison.OrdinalIgnoreCase) &&
            hasExisting)
        {
            progress?.Report($"tg-ws-proxy {release.Tag} уже установлен");
            return existing!;
        }

        progress?.Report($"Установка tg-ws-proxy {release.Tag}...");
        await DownloadAndInstallAsync(release, progress, cancellationToken);

        // The tag is written only after the install succeeds, so a failed download leaves the old
        // state and the next call retries.
        WriteVersionInfo(new InstallState
        {
            Tag = release.Tag,
            InstalledUtc = DateTime.UtcNow
        });

        // The path is re-resolved from disk rather than assumed from the copy target.
        var exe = GetExecutablePath()
            ?? throw new InvalidOperationException("tg-ws-proxy не найден после установки.");

        progress?.Report("tg-ws-proxy готов");
        return exe;
    }

    private async Task<ReleaseInfo> FetchLatestReleaseAsync(CancellationToken cancellationToken)
    {
        var url = $"https://api.github.com/repos/{ReleaseRepository}/releases/latest";
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // The GitHub API rejects requests that have no User-Agent header.
        request.Headers.UserAgent.ParseAdd("GarteRio/1.0");

        using var response = await HttpClient.SendAsync(request, cancellationToken);
        // Error statuses, including rate-limit responses, throw HttpRequestException, which
        // IsOfflineOrRateLimit treats as offline.
        response.EnsureSuccessStatusCode();

        var payload = await response.Content.ReadFromJsonAsync<GitHubRelease>(cancellationToken);
        if (payload is null)
            throw new InvalidOperationException("Пустой ответ GitHub API.");

        // The asset is matched by its full file name, ignoring case. A missing tag becomes the
        // literal "latest", which is then compared as a tag.
        var asset = payload.Assets?.FirstOrDefault(a =>
            string.Equals(a.Name, AssetName, StringComparison.OrdinalIgnoreCase));

        if (asset?.BrowserDownloadUrl is null)
            throw new InvalidOperationException($"В релизе не найден {AssetName}.");

        return new ReleaseInfo(payload.TagName ?? "latest", asset.BrowserDownloadUrl);
    }

    private async Task DownloadAndInstallAsync(
        ReleaseInfo release,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Each call gets its own unique temp names, and the finally block removes both paths on
        // success, failure or cancellation.
        var tempZip = Path.Combine(Path.GetTempPath(), $"tg-ws-proxy-{Guid.NewGuid():N}.zip");
        var extractDir = Path.Combine(Path.GetTempPath(), $"tg-ws-proxy-extract-{Guid.NewGuid():N}");

        try
        {
            progress?.Report("Скачивание tg-ws-proxy...");
            // Both streams are closed before extraction, because ExtractToDirectory reopens the
            // zip by path.
            await using (var stream = await HttpClient.GetStreamAsync(release.DownloadUrl, cancellationToken))
            await using (var file = File.Create(tempZip))
                await stream.CopyToAsync(file, cancellationToken);

            Directory.CreateDirectory(extractDir);
            ZipFile.ExtractToDirectory(tempZip, extractDir);

            // The search is recursive because the archive may nest the executable in a folder, and
            // the first match wins.
            var sourceExe = Directory.EnumerateFiles(extractDir, "tg-ws-proxy.exe", SearchOption.AllDirectories)
                .FirstOrDefault()
                ?? throw new InvalidOperationException("В архиве не найден tg-ws-proxy.exe.");

            // Старая версия удаляется только после того, как новая распакована и найдена.
            if (Directory.Exists(_runtimeRoot))
            {
                // Every entry except version.json is removed, including seeded files. Only the
                // executable is then copied back, so other archive files are not installed.
                foreach (var entry in Directory.EnumerateFileSystemEntries(_runtimeRoot))
                {
                    if (entry.Equals(_versionInfoPath, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (Directory.Exists(entry))
                        Directory.Delete(entry, recursive: true);
                    else
                        File.Delete(entry);
                }
            }

            var targetExe = Path.Combine(_runtimeRoot, "tg-ws-proxy.exe");
            File.Copy(sourceExe, targetExe, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempZip))
                File.Delete(tempZip);
            if (Directory.Exists(extractDir))
                Directory.Delete(extractDir, recursive: true);
        }
    }

    /// <summary>
    /// The check walks the inner-exception chain. TaskCanceledException also covers HttpClient
    /// timeouts.
    /// </summary>
    private static bool IsOfflineOrRateLimit(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or IOException ||
        (ex.InnerException is not null && IsOfflineOrRateLimit(ex.InnerException));

    /// <summary>
    /// Enumeration errors, such as access being denied, yield null instead of throwing.
    /// </summary>
    private static string? FindFirstExe(string root)
    {
        try
        {
            return Directory.EnumerateFiles(root, "tg-ws-proxy.exe", SearchOption.AllDirectories)
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A corrupt or unreadable file yields null, so it is treated like a missing one.
    /// </summary>
    private InstallState? ReadVersionInfo()
    {
        if (!File.Exists(_versionInfoPath))
            return null;
        try
        {
            var json = File.ReadAllText(_versionInfoPath);
            return JsonSerializer.Deserialize<InstallState>(json);
        }
        catch
        {
            return null;
        }
    }

    private void WriteVersionInfo(InstallState info)
    {
        var json = JsonSerializer.Serialize(info, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(_versionInfoPath, json);
    }

    private sealed record ReleaseInfo(string Tag, string DownloadUrl);

    private sealed class GitHubRelease
    {
        [JsonPropertyName("tag_name")]
        public string? TagName { get; set; }

        [JsonPropertyName("assets")]
        public List<ReleaseAsset>? Assets { get; set; }
    }

    private sealed class ReleaseAsset
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("browser_download_url")]
        public string? BrowserDownloadUrl { get; set; }
    }

    /// <summary>
    /// Tag falls back to "?" when the JSON lacks that property.
    /// </summary>
    private sealed class InstallState
    {
        public string Tag { get; set; } = "?";
        public DateTime InstalledUtc { get; set; }
    }
}
