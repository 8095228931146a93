/*
 * Keeps a local engine runtime folder under the roaming application-data directory in line with
 * the latest GitHub release, falling back to a bundled copy when downloads fail. EnsureReadyAsync
 * is the main path. It seeds from the bundle if the folder is incomplete, then asks the releases
 * API for the latest tag and zip asset. It returns early when installed.json already records that
 * tag, or when a bundled install has no metadata yet. Otherwise it downloads, extracts, stages and
 * swaps the new tree into place, then records the tag. RuntimeLayoutComplete is the shared test of
 * a usable folder: at least one discovered config plus three binaries in bin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using GarteRio.App.Models;

namespace GarteRio.App.Services;

/// <summary>
/// Installs, updates, and resolves the external DPI engine runtime folder.
/// Upstream files stay unchanged; the app only launches this runtime.
/// </summary>
public sealed class DpiEngineRuntimeService
{
    /// <summary>
    /// Repository path inserted into the GitHub releases API URL.
    /// </summary>
    private const string repo = "Flowseal/zapret-discord-youtube";
    private readonly string runtimeRoot;
    private readonly string metaPath;

    /// <summary>
    /// One shared client serves both the API call and the package download. A request that exceeds
    /// the ten-minute timeout surfaces as TaskCanceledException, which
    /// IsRecoverableReleaseCheckError treats as recoverable.
    /// </summary>
    private static readonly HttpClient http = new()
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    public DpiEngineRuntimeService()
    {
        var zapretRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GarteRio",
            "runtime",
            "zapret");
        // Created up front so that SaveMeta can write installed.json without a missing-directory
        // failure.
        Directory.CreateDirectory(zapretRoot);
        runtimeRoot = zapretRoot;
        metaPath = Path.Combine(zapretRoot, "installed.json");
    }

    public string RuntimeRoot => runtimeRoot;

    /// <summary>
    /// Null when installed.json is missing, unreadable or not valid JSON.
    /// </summary>
    public string? GetInstalledTag() => ReadMeta()?.Tag;

    /// <summary>
    /// Tags are compared case-insensitively, so installed "v1.2" against latest "V1.2" gives no
    /// update. A null installed tag reports an update for any release.
    /// </summary>
    public async Task<DpiUpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        var installedTag = GetInstalledTag();
        try
        {
            var release = await FetchLatestReleaseAsync(cancellationToken);
            return new DpiUpdateCheckResult
            {
                InstalledTag = installedTag,
                LatestTag = release.Tag,
                UpdateAvailable = !string.Equals(installedTag, release.Tag, StringComparison.OrdinalIgnoreCase),
                CheckedUtc = DateTime.UtcNow
            };
        }
        catch (Exception ex) when (IsRecoverableReleaseCheckError(ex))
        {
            // On a network-type failure, this reports no update and echoes the installed tag, or
            // "unavailable" if none. Other exceptions propagate to the caller.
            return new DpiUpdateCheckResult
            {
                InstalledTag = installedTag,
                LatestTag = installedTag ?? "unavailable",
                UpdateAvailable = false,
                CheckedUtc = DateTime.UtcNow
            };
        }
    }

    public async Task<string> EnsureReadyAsync(
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Seeding happens first, so hasInstall also counts a runtime just copied from the bundle.
        SeedBundledRuntimeIfNeeded();
        var hasInstall = RuntimeLayoutComplete();
        var hasConfigs = ZapretConfigDiscovery.DiscoverConfigFiles(runtimeRoot).Count > 0;

        DpiReleaseInfo? release;
        try
        {
            release = await FetchLatestReleaseAsync(cancellationToken);
        }
        catch (Exception ex) when (IsRecoverableReleaseCheckError(ex))
        {
            // Offline path: an existing usable runtime is returned without its tag being checked.
            if (hasInstall)
            {
                progress?.Report("Using installed runtime (release check unavailable).");
                return runtimeRoot;
            }

            throw new InvalidOperationException(
                "Failed to check for engine updates and no local runtime is installed.",
                ex);
        }

        var meta = ReadMeta();
        // Requires a complete layout as well as a matching tag, so a matching tag with missing
        // binaries still leads to a reinstall.
        if (hasInstall && meta != null && string.Equals(meta.Tag, release.Tag, StringComparison.OrdinalIgnoreCase))
        {
            progress?.Report($"Engine {release.Tag} is up to date.");
            return runtimeRoot;
        }

        // A usable folder without metadata is adopted under the bundled tag, or under "bundled"
        // when that lookup throws or returns null. A later call with a different release tag will
        // then install.
        if (hasInstall && meta == null && hasConfigs)
        {
            var tag = GetBundledRuntimeTag() ?? "bundled";
            SaveMeta(new InstalledState { Tag = tag, InstalledUtc = DateTime.UtcNow });
            progress?.Report("Engine runtime is ready.");
            return runtimeRoot;
        }

        progress?.Report($"Installing engine package {release.Tag}...");

        // Any install failure triggers a reseed. If the folder becomes usable, the error is only
        // logged and the bundled runtime is returned.
        try
        {
            await DownloadAndInstallAsync(release, progress, cancellationToken);
        }
        catch (Exception ex)
        {
            SeedBundledRuntimeIfNeeded();
            if (RuntimeLayoutComplete())
            {
                progress?.Report("Engine download failed — using bundled runtime.");
                AppSessionLog.Instance.Exception(
                    "DpiEngine",
                    ex,
                    "Engine install failed; seeded bundled runtime.");
                return runtimeRoot;
            }

            throw MapInstallFailure(ex);
        }

        // The install returned but left an unusable folder. Metadata is not updated on this path,
        // so the previous tag remains recorded.
        if (!RuntimeLayoutComplete())
        {
            SeedBundledRuntimeIfNeeded();
            if (!RuntimeLayoutComplete())
            {
                throw new InvalidOperationException("Engine install finished but runtime layout is incomplete.");
            }

            return runtimeRoot;
        }

        // Metadata is written only after a complete install, so a crash mid-install leaves the old
        // tag and forces a retry.
        SaveMeta(new InstalledState { Tag = release.Tag, InstalledUtc = DateTime.UtcNow });
        progress?.Report("Engine is ready.");
        return runtimeRoot;
    }

    public IReadOnlyList<string> DiscoverProfiles()
    {
        return ZapretConfigDiscovery.DiscoverConfigFiles(runtimeRoot);
    }

    /// <summary>
    /// Does nothing when the folder is already usable. Driver locks are released before any files
    /// are touched. TrySeed receives the layout check as a callback and whether the folder exists.
    /// If TrySeed does not succeed, the bundled tree is merged in without recording a tag.
    /// </summary>
    private void SeedBundledRuntimeIfNeeded()
    {
        if (RuntimeLayoutComplete())
        {
            return;
        }

        DpiHiddenLauncher.ReleaseWinDivertLocks();
        if (BundledRuntimeSeed.TrySeed(
                "zapret-discord-youtube",
                runtimeRoot,
                RuntimeLayoutComplete,
                Directory.Exists(runtimeRoot)))
        {
            var bundled = BundledRuntimeSeed.GetBundledTag("zapret-discord-youtube");
            if (!string.IsNullOrWhiteSpace(bundled))
            {
                // A blank bundled tag is not saved, so installed.json keeps whatever it held
                // before.
                SaveMeta(new InstalledState { Tag = bundled!, InstalledUtc = DateTime.UtcNow });
            }

            return;
        }

        // Merge full bundled tree when seeding did not complete.
        BundledRuntimeSeed.TryMergeSeed("zapret-discord-youtube", runtimeRoot);
    }

    /// <summary>
    /// Instance form of the layout test, bound to runtimeRoot. It is also passed as the completion
    /// callback to TrySeed.
    /// </summary>
    private bool RuntimeLayoutComplete()
    {
        if (ZapretConfigDiscovery.DiscoverConfigFiles(runtimeRoot).Count == 0)
        {
            return false;
        }

        var bin = Path.Combine(runtimeRoot, "bin");
        return File.Exists(Path.Combine(bin, "winws.exe"))
               && File.Exists(Path.Combine(bin, "WinDivert64.sys"))
               && File.Exists(Path.Combine(bin, "WinDivert.dll"));
    }

    /// <summary>
    /// Swallows any exception from the bundle lookup so the metadata-adoption branch can fall back
    /// to "bundled".
    /// </summary>
    private static string? GetBundledRuntimeTag()
    {
        try
        {
            return BundledRuntimeSeed.GetBundledTag("zapret-discord-youtube");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Static form used on temporary extract and stage folders before they replace the live
    /// runtime.
    /// </summary>
    private static bool RuntimeLayoutComplete(string root)
    {
        if (ZapretConfigDiscovery.DiscoverConfigFiles(root).Count == 0)
        {
            return false;
        }

        var bin = Path.Combine(root, "bin");
        return File.Exists(Path.Combine(bin, "winws.exe"))
               && File.Exists(Path.Combine(bin, "WinDivert64.sys"))
               && File.Exists(Path.Combine(bin, "WinDivert.dll"));
    }

    private static async Task<DpiReleaseInfo> FetchLatestReleaseAsync(CancellationToken cancellationToken)
    {
        var url = $"https://api.github.com/repos/{repo}/releases/latest";
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // The GitHub API rejects requests without a User-Agent header.
        request.Headers.UserAgent.ParseAdd("GarteRio/1.0 (+https://hub.example/GarteRio)");
        var response = await http.SendAsync(request, cancellationToken);
        // Non-success status codes throw HttpRequestException, which callers treat as recoverable.
        response.EnsureSuccessStatusCode();
        var payload = await response.Content.ReadFromJsonAsync<ReleaseDto>(cancellationToken)
                      ?? throw new InvalidOperationException("Invalid release response.");

        // Takes the first asset whose name ends in .zip, ignoring case. A missing tag becomes
        // "unknown", which will never match a stored tag.
        var asset = payload.Assets?.FirstOrDefault(a =>
            a.Name?.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) == true);
        if (asset?.BrowserDownloadUrl == null)
        {
            throw new InvalidOperationException("Release asset package not found.");
        }

        return new DpiReleaseInfo(payload.TagName ?? "unknown", asset.BrowserDownloadUrl);
    }

    private async Task DownloadAndInstallAsync(
        DpiReleaseInfo release,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // The download and extraction use unique temporary paths. The stage and backup folders sit
        // beside runtimeRoot, on the same parent, so that Directory.Move can rename them rather
        // than copy.
        var tempZip = Path.Combine(Path.GetTempPath(), $"alsatro-engine-{Guid.NewGuid():N}.zip");
        var extractDir = Path.Combine(Path.GetTempPath(), $"alsatro-engine-x-{Guid.NewGuid():N}");
        var stageDir = Path.Combine(Path.GetDirectoryName(runtimeRoot)!, $"zapret.stage-{Guid.NewGuid():N}");
        var backupDir = Path.Combine(Path.GetDirectoryName(runtimeRoot)!, $"zapret.old-{Guid.NewGuid():N}");

        try
        {
            progress?.Report("Downloading engine package...");
            await using (var stream = await http.GetStreamAsync(release.DownloadUrl, cancellationToken))
            await using (var file = File.Create(tempZip))
            {
                await stream.CopyToAsync(file, cancellationToken);
            }

            // A package under 1024 bytes is rejected before extraction is attempted.
            if (new FileInfo(tempZip).Length < 1024)
            {
                throw new InvalidOperationException("Downloaded engine package is too small or invalid.");
            }

            progress?.Report("Extracting engine package...");
            Directory.CreateDirectory(extractDir);
            ZipFile.ExtractToDirectory(tempZip, extractDir);
            var extractedRoot = ResolveExtractedRuntimeRoot(extractDir);
            if (extractedRoot == null)
            {
                throw new InvalidOperationException("Runtime package layout is invalid.");
            }

            // Validation happens before the live folder is touched, so a bad package leaves the
            // current runtime intact.
            if (!RuntimeLayoutComplete(extractedRoot))
            {
                throw new InvalidOperationException("Extracted runtime package is incomplete.");
            }

            progress?.Report("Preparing engine runtime...");
            // Locks are released here and again before the swap, because running engine processes
            // can hold files in the runtime folder.
            DpiHiddenLauncher.ReleaseWinDivertLocks();
            Directory.CreateDirectory(Path.GetDirectoryName(runtimeRoot)!);
            if (Directory.Exists(stageDir))
            {
                Directory.Delete(stageDir, recursive: true);
            }

            CopyDirectory(extractedRoot, stageDir);
            if (!RuntimeLayoutComplete(stageDir))
            {
                throw new InvalidOperationException("Staged runtime is incomplete.");
            }

            progress?.Report("Swapping runtime package...");
            DpiHiddenLauncher.ReleaseWinDivertLocks();

            // Swap step one: the current runtime is renamed to the backup path.
            if (Directory.Exists(runtimeRoot))
            {
                try
                {
                    Directory.Move(runtimeRoot, backupDir);
                }
                catch (Exception swapEx) when (swapEx is IOException or UnauthorizedAccessException)
                {
                    // The rename failed, probably because files are locked. Instead, the staged
                    // files are copied over the live folder file by file.
                    AppSessionLog.Instance.Warn(
                        "DpiEngine",
                        $"Could not rename runtime folder quickly: {swapEx.Message}. Trying merge install.");
                    // Fails unless every file was replaced and the result passes the layout test.
                    // A partial copy can leave old and new files mixed.
                    if (!CopyDirectoryReplacingPartial(stageDir, runtimeRoot) || !RuntimeLayoutComplete())
                    {
                        throw new IOException(
                            $"Could not persist runtime into '{runtimeRoot}'. Close Zapret/WinDivert and retry.",
                            swapEx);
                    }

                    TryDeleteRuntimeDirectory(stageDir);
                    TryDeleteRuntimeDirectory(backupDir);
                    return;
                }
            }

            try
            {
                // Swap step two. If this move fails, the backup is restored, but only when
                // runtimeRoot is absent, and then the exception is rethrown.
                Directory.Move(stageDir, runtimeRoot);
            }
            catch
            {
                if (Directory.Exists(backupDir) && !Directory.Exists(runtimeRoot))
                {
                    Directory.Move(backupDir, runtimeRoot);
                }

                throw;
            }

            TryDeleteRuntimeDirectory(backupDir);
        }
        finally
        {
            TryDeleteFile(tempZip);
            TryDeleteRuntimeDirectory(extractDir);
            // After a successful move, stageDir no longer exists, so this call does nothing. It
            // cleans up only after failures.
            TryDeleteRuntimeDirectory(stageDir);
        }
    }

    /// <summary>
    /// Searches depth-first for the first folder holding service.bat or any .bat file whose name
    /// does not start with "_". For example, extracting to x/pkg/service.bat returns x/pkg. It
    /// returns null when no folder qualifies.
    /// </summary>
    private static string? ResolveExtractedRuntimeRoot(string extractDir)
    {
        if (Directory.EnumerateFiles(extractDir, "service.bat").Any() ||
            Directory.EnumerateFiles(extractDir, "*.bat").Any(f =>
                !Path.GetFileName(f).StartsWith("_", StringComparison.OrdinalIgnoreCase)))
        {
            return extractDir;
        }

        foreach (var child in Directory.GetDirectories(extractDir))
        {
            var candidate = ResolveExtractedRuntimeRoot(child);
            if (candidate != null)
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// All subfolders are created first so that empty ones survive. Files are then copied with
    /// overwrite, keeping their relative paths.
    /// </summary>
    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);

        foreach (var dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(dir.Replace(source, destination, StringComparison.Ordinal));
        }

        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            var target = Path.Combine(destination, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }

    /// <summary>False when a file could not be replaced, so old and new files are mixed.</summary>
    private static bool CopyDirectoryReplacingPartial(string source, string destination)
    {
        // Copies only files, with overwrite. An IOException on one file marks the result
        // incomplete but copying continues. UnauthorizedAccessException is not caught and
        // propagates.
        Directory.CreateDirectory(destination);
        var complete = true;

        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            var target = Path.Combine(destination, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            try
            {
                File.Copy(file, target, overwrite: true);
            }
            catch (IOException)
            {
                // File may be locked by an in-use leftover copy; the rest are still copied.
                complete = false;
            }
        }

        return complete;
    }

    private static void TryDeleteRuntimeDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
            // Best-effort cleanup; locked files are expected on Windows.
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Missing or corrupt metadata yields null. Callers read null as "no recorded install".
    /// </summary>
    private InstalledState? ReadMeta()
    {
        if (!File.Exists(metaPath))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllText(metaPath);
            return JsonSerializer.Deserialize<InstalledState>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Overwrites the whole file with indented JSON. Write errors propagate to EnsureReadyAsync.
    /// </summary>
    private void SaveMeta(InstalledState meta)
    {
        File.WriteAllText(metaPath, JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Walks the InnerException chain, so a wrapper around an HTTP, timeout or IO error also counts
    /// as recoverable.
    /// </summary>
    private static bool IsRecoverableReleaseCheckError(Exception ex)
    {
        return ex is HttpRequestException
               || ex is TaskCanceledException
               || ex is IOException
               || (ex.InnerException != null && IsRecoverableReleaseCheckError(ex.InnerException));
    }

    /// <summary>
    /// An exception whose message mentions "Access to the path" or "denied" becomes an IOException
    /// asking the user to close the engine. Other exceptions are wrapped in
    /// InvalidOperationException, unless they already are one, in which case they pass through
    /// unchanged.
    /// </summary>
    private static Exception MapInstallFailure(Exception ex)
    {
        var message = ex.Message ?? "";
        if (message.Contains("Access to the path", StringComparison.OrdinalIgnoreCase)
            || message.Contains("denied", StringComparison.OrdinalIgnoreCase))
        {
            return new IOException(
                "Engine install was blocked (runtime folder is in use). Close Zapret/WinDivert and retry.",
                ex);
        }

        if (ex is not InvalidOperationException)
        {
            return new InvalidOperationException("Engine install failed: " + ex.Message, ex);
        }

        return ex;
    }

    private sealed record DpiReleaseInfo(string Tag, string DownloadUrl);

    /// <summary>
    /// Maps only the tag_name and assets fields of the GitHub release JSON.
    /// </summary>
    private sealed class ReleaseDto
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
    /// Shape persisted in installed.json. Tag defaults to "unknown" when the JSON omits it.
    /// </summary>
    private sealed class InstalledState
    {
        public string Tag { get; set; } = "unknown";

        public DateTime InstalledUtc { get; set; }
    }
}
