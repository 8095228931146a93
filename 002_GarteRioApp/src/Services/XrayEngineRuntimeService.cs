/*
 * Keeps one xray.exe in the app-data runtime folder in step with the latest Xray-core GitHub
 * release, and records the installed release tag in a runtime.json stamp beside it.
 * EnsureReadyAsync drives the flow. It first lets BundledRuntimeSeed place a bundled copy and
 * stamps that copy with its bundled tag. Then it asks the release API for the latest tag. If that
 * query fails for network or I/O reasons, an existing executable is kept. A matching tag skips the
 * download, and a different tag triggers download, extraction, folder replacement and a new stamp,
 * written only after extraction returns.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace GarteRio.App.Services;

/// <summary>
/// Downloads and installs the open-source Xray-core binary from its GitHub releases.
///
/// Storage: %APPDATA%\GarteRio\engines\xray\xray.exe
/// </summary>
public sealed class XrayEngineRuntimeService
{
    private const string Repo = "XTLS/Xray-core";
    private const string RepoApi = $"https://api.github.com/repos/{Repo}/releases/latest";
    /// <summary>
    /// A single static client serves every instance for both the API call and the archive download;
    /// an elapsed timeout surfaces as TaskCanceledException, which IsNetworkOrIoFailure classes as
    /// a network failure.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    private readonly string _runtimeRoot;
    private readonly string _stampPath;

    public XrayEngineRuntimeService()
    {
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _runtimeRoot = Path.Combine(roaming, "GarteRio", "engines", "xray");
        // The folder is created up front so later stamp writes and directory enumerations do not
        // fail on a missing root.
        Directory.CreateDirectory(_runtimeRoot);
        _stampPath = Path.Combine(_runtimeRoot, "runtime.json");
    }

    public string RuntimeRoot => _runtimeRoot;

    public string? GetInstalledTag() => ReadInstalledStamp()?.Tag;

    /// <summary>
    /// Prefers xray.exe at the root and falls back to a recursive search, so a copy sitting in a
    /// subfolder still counts; returns null when none exists anywhere under the root.
    /// </summary>
    public string? GetExecutablePath()
    {
        var path = Path.Combine(_runtimeRoot, "xray.exe");
        if (File.Exists(path))
        {
            return path;
        }

        return ScanForXrayExe(_runtimeRoot);
    }

    /// <summary>
    /// Seeds a bundled Xray-core copy if one is present, then installs the latest
    /// GitHub release when it differs from the installed one.
    /// </summary>
    public async Task<string> EnsureReadyAsync(IProgress<string>? progress, CancellationToken cancellationToken)
    {
        BundledRuntimeSeed.TrySeed(
            "xray",
            _runtimeRoot,
            HasEngineExecutable,
            false);

        // Runs only when an executable exists but no readable stamp does, so the seeded copy gets
        // a tag the latest-release comparison can match; if the bundled tag is blank, no stamp is
        // written and the next successful online check downloads.
        if (ReadInstalledStamp() is null && GetExecutablePath() is not null)
        {
            var bundledTag = BundledRuntimeSeed.GetBundledTag("xray");
            if (!string.IsNullOrWhiteSpace(bundledTag))
            {
                WriteInstalledStamp(new InstalledState { Tag = bundledTag, InstalledUtc = DateTime.UtcNow });
            }
        }

        // Computed once before the network call and reused for both the offline fallback and the
        // skip check below.
        var existingExe = GetExecutablePath();
        var haveExe = existingExe is not null;

        ReleaseInfo latest;
        try
        {
            latest = await FetchLatestReleaseAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsNetworkOrIoFailure(ex) && !cancellationToken.IsCancellationRequested)
        {
            if (haveExe)
            {
                progress?.Report("Using bundled Xray-core (download unavailable).");
                return _runtimeRoot;
            }

            throw new InvalidOperationException(
                "No Xray-core on this PC and the download failed. Install from XTLS/Xray-core releases or reinstall GarteRio.",
                ex);
        }

        // Re-read because the bundled-tag branch above may have just written it. Skipping needs
        // both a case-insensitive tag match (for example "v1.8.4" against "V1.8.4") and a present
        // executable; a stamp without an executable still downloads.
        var stamp = ReadInstalledStamp();
        if (stamp is not null
            && string.Equals(stamp.Tag, latest.Tag, StringComparison.OrdinalIgnoreCase)
            && haveExe)
        {
            progress?.Report($"Xray {latest.Tag} already installed, skipping download.");
            return _runtimeRoot;
        }

        progress?.Report($"Downloading Xray-core {latest.Tag}…");
        await DownloadAndExtractAsync(latest, progress, cancellationToken).ConfigureAwait(false);

        WriteInstalledStamp(new InstalledState { Tag = latest.Tag, InstalledUtc = DateTime.UtcNow });
        progress?.Report("Xray-core ready.");
        return _runtimeRoot;
    }

    private async Task<ReleaseInfo> FetchLatestReleaseAsync(CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, RepoApi);
        // GitHub rejects requests without a User-Agent, so this must never be empty.
        req.Headers.UserAgent.ParseAdd("GarteRio/1.0");
        using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();

        var doc = await resp.Content.ReadFromJsonAsync<ReleaseResponse>(ct).ConfigureAwait(false)
                  ?? throw new InvalidOperationException("GitHub returned an empty Xray release payload.");

        // Only the asset named exactly Xray-windows-64.zip, ignoring case, is accepted; a missing
        // tag_name becomes "unknown", which is then stamped and compared like any real tag.
        var asset = doc.Assets?.FirstOrDefault(a =>
            string.Equals(a.Name, "Xray-windows-64.zip", StringComparison.OrdinalIgnoreCase));
        if (asset?.BrowserDownloadUrl is null)
        {
            throw new InvalidOperationException("Latest Xray release has no Xray-windows-64.zip asset.");
        }

        return new ReleaseInfo(doc.TagName ?? "unknown", asset.BrowserDownloadUrl);
    }

    private async Task DownloadAndExtractAsync(ReleaseInfo release, IProgress<string>? progress, CancellationToken ct)
    {
        // Separate GUID-based names keep concurrent runs from colliding, and the finally block
        // removes both temp paths whether or not the install succeeds.
        var zipTemp = Path.Combine(Path.GetTempPath(), $"GarteRio.xray.{Guid.NewGuid():N}.zip");
        var extractTemp = Path.Combine(Path.GetTempPath(), $"GarteRio.xray.{Guid.NewGuid():N}");

        try
        {
            progress?.Report("Downloading archive…");

            await using (var dl = await Http.GetStreamAsync(release.DownloadUrl, ct).ConfigureAwait(false))
            await using (var fs = File.Create(zipTemp))
            {
                await dl.CopyToAsync(fs, ct).ConfigureAwait(false);
            }

            Directory.CreateDirectory(extractTemp);
            ZipFile.ExtractToDirectory(zipTemp, extractTemp);

            var exeSrc = Directory.EnumerateFiles(extractTemp, "xray.exe", SearchOption.AllDirectories).FirstOrDefault()
                         ?? throw new InvalidOperationException("Extracted Xray archive did not contain xray.exe.");

            // The installed engine is cleared only once the new xray.exe is extracted and found.
            if (Directory.Exists(_runtimeRoot))
            {
                // Everything except runtime.json is removed, including seeded subfolders, so
                // afterwards only the newly copied xray.exe remains; other files from the archive
                // are not kept.
                foreach (var old in Directory.EnumerateFileSystemEntries(_runtimeRoot))
                {
                    if (old.Equals(_stampPath, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (Directory.Exists(old))
                        Directory.Delete(old, recursive: true);
                    else
                        File.Delete(old);
                }
            }

            var exeDest = Path.Combine(_runtimeRoot, "xray.exe");
            File.Copy(exeSrc, exeDest, overwrite: true);
        }
        finally
        {
            if (File.Exists(zipTemp)) File.Delete(zipTemp);
            if (Directory.Exists(extractTemp)) Directory.Delete(extractTemp, recursive: true);
        }
    }

    /// <summary>
    /// Any enumeration failure, such as denied access, yields null, which callers read as no
    /// executable installed.
    /// </summary>
    private static string? ScanForXrayExe(string root)
    {
        try
        {
            return Directory.EnumerateFiles(root, "xray.exe", SearchOption.AllDirectories).FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A missing stamp and an unparsable one both return null, so EnsureReadyAsync treats either
    /// case as unstamped.
    /// </summary>
    private InstalledState? ReadInstalledStamp()
    {
        if (!File.Exists(_stampPath))
        {
            return null;
        }

        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<InstalledState>(File.ReadAllText(_stampPath));
        }
        catch
        {
            return null;
        }
    }

    private void WriteInstalledStamp(InstalledState stamp)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(stamp, new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true
        });
        File.WriteAllText(_stampPath, json);
    }

    /// <summary>
    /// Recurses through InnerException so wrapped HTTP or I/O errors still qualify; JsonException
    /// and the InvalidOperationExceptions raised for an empty payload or a missing asset do not
    /// qualify, so they propagate even when an executable is present.
    /// </summary>
    private static bool IsNetworkOrIoFailure(Exception ex)
    {
        if (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return true;
        }

        return ex.InnerException is not null && IsNetworkOrIoFailure(ex.InnerException);
    }

    /// <summary>True when an engine executable is already present.</summary>
    private bool HasEngineExecutable()
        => GetExecutablePath() is not null;

    private sealed record ReleaseInfo(string Tag, string DownloadUrl);

    private sealed class ReleaseResponse
    {
        [JsonPropertyName("tag_name")] public string? TagName { get; set; }
        [JsonPropertyName("assets")] public List<ReleaseAsset>? Assets { get; set; }
    }

    private sealed class ReleaseAsset
    {
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("browser_download_url")] public string? BrowserDownloadUrl { get; set; }
    }

    private sealed class InstalledState
    {
        public string Tag { get; set; } = "";
        public DateTime InstalledUtc { get; set; }
    }
}
