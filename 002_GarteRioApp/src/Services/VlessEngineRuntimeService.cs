/*
 * Keeps a per-user copy of the VLESS proxy engine executable under the roaming application data
 * folder and brings it up to date from the latest upstream release. EnsureReadyAsync first seeds a
 * bundled copy and records its tag in a JSON state file. It then asks the release API for the
 * newest tag and compares it with the recorded one. When the tags differ or no executable is
 * found, DownloadAndInstallAsync streams the Windows zip to a temp file, extracts it, and replaces
 * the runtime folder's contents while keeping the state file. The new tag is written only after
 * that copy succeeds, and a failed release lookup falls back to any executable already present.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace GarteRio.App.Services;

/// <summary>
/// Manages the sing-box runtime for VLESS Tunnel privacy mode.
/// </summary>
public sealed class VlessEngineRuntimeService
{
    /// <summary>
    /// Owner and name path inserted into the release API URL in FetchLatestReleaseAsync.
    /// </summary>
    private const string UpstreamRepository = "SagerNet/sing-box";
    /// <summary>
    /// One shared client serves both the release lookup and the archive download. The ten-minute
    /// timeout covers a whole zip transfer, and a timeout surfaces as TaskCanceledException, which
    /// IsTransientNetworkError treats as transient.
    /// </summary>
    private static readonly HttpClient ArchiveHttpClient = new()
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    private readonly string _runtimeRoot;
    /// <summary>
    /// Lives inside the runtime root, so the clearing loop in DownloadAndInstallAsync must skip it
    /// by exact path.
    /// </summary>
    private readonly string _stateFile;

    public VlessEngineRuntimeService()
    {
        // Created up front so that writing the state file and copying engine files never need
        // their own existence check.
        string engineFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GarteRio", "runtime", "vless-engine");
        Directory.CreateDirectory(engineFolder);

        _runtimeRoot = engineFolder;
        _stateFile = Path.Combine(engineFolder, "state.json");
    }

    public string RuntimeRoot => _runtimeRoot;

    /// <summary>
    /// Null when there is no state file or when it cannot be parsed.
    /// </summary>
    public string? GetInstalledTag() => ReadState()?.Tag;

    /// <summary>
    /// Returns the sing-box executable path, searching the subfolders of the
    /// runtime folder when it is not at its root.
    /// </summary>
    public string? GetExecutablePath()
    {
        string direct = Path.Combine(_runtimeRoot, "sing-box.exe");
        if (File.Exists(direct))
        {
            return direct;
        }

        // A recursive search lets an executable left in a subfolder still count as installed.
        return FindExecutable(_runtimeRoot);
    }

    /// <summary>
    /// Seeds from the bundled runtime on the very first launch (no network
    /// needed), then checks the official release and updates when possible.
    /// </summary>
    public async Task<string> EnsureReadyAsync(IProgress<string>? progress, CancellationToken cancellationToken)
    {
        // Always try the bundled seed first. It does not depend on the
        // network, and gets us working before the first update attempt.
        BundledRuntimeSeed.TrySeed("vless-engine", _runtimeRoot, HasUsableExecutable, false);

        if (ReadState() == null && GetExecutablePath() != null)
        {
            // A bundled copy is present but no tag was recorded yet.
            string? bundledTag = BundledRuntimeSeed.GetBundledTag("vless-engine");
            if (!string.IsNullOrWhiteSpace(bundledTag))
            {
                // Recording the bundled tag lets the later comparison treat a bundled copy of the
                // latest release as up to date and skip the download. Without a bundled tag the
                // state stays absent, and the download runs whenever the release API answers.
                WriteState(new InstalledState { Tag = bundledTag, InstalledUtc = DateTime.UtcNow });
            }
        }

        // Read after seeding, so a freshly seeded copy counts as usable.
        string? current = GetExecutablePath();
        bool currentIsUsable = current != null;

        ReleaseInfo latest;
        try
        {
            // Only this lookup is guarded by the fallback; failures during the later download
            // propagate to the caller.
            latest = await FetchLatestReleaseAsync(cancellationToken);
        }
        catch (Exception ex) when (IsTransientNetworkError(ex) && !cancellationToken.IsCancellationRequested)
        {
            // Offline, or the release API is temporarily broken. Keep
            // whatever we already have (bundled or previously downloaded)
            // instead of failing a connect the user was about to make.
            if (currentIsUsable)
            {
                progress?.Report("Using the built-in privacy engine.");
                return _runtimeRoot;
            }

            // No usable copy anywhere: surface a friendly message instead
            // of the raw "server returned an error" text.
            throw new InvalidOperationException(
                "The privacy engine is not available and could not be updated. " +
                "Check your connection and try again.", ex);
        }

        // Read again because it may have just been written for the bundled copy.
        InstalledState? state = ReadState();
        bool upToDate = state != null &&
            string.Equals(state.Tag, latest.Tag, StringComparison.OrdinalIgnoreCase);

        // Both conditions are needed. A recorded tag "v1.2.0" matches a latest "V1.2.0"
        // case-insensitively, but if the executable was deleted, the download still runs despite
        // the matching tag.
        if (upToDate && currentIsUsable)
        {
            progress?.Report($"Privacy engine {latest.Tag} is ready.");
            return _runtimeRoot;
        }

        progress?.Report($"Updating the privacy engine to {latest.Tag}...");
        await DownloadAndInstallAsync(latest, progress, cancellationToken);
        // Reached only if the install threw nothing. After a failed install the old tag remains,
        // so the next call tries again.
        WriteState(new InstalledState { Tag = latest.Tag, InstalledUtc = DateTime.UtcNow });

        progress?.Report("Privacy engine ready.");
        return _runtimeRoot;
    }

    /// <summary>
    /// Walks the InnerException chain recursively, so an InvalidOperationException wrapping an
    /// HttpRequestException also counts as transient. Caller-requested cancellation is excluded by
    /// the catch filter, not here.
    /// </summary>
    private static bool IsTransientNetworkError(Exception ex)
    {
        bool match = ex is HttpRequestException or TaskCanceledException or IOException;
        return match || (ex.InnerException != null && IsTransientNetworkError(ex.InnerException));
    }

    private async Task<ReleaseInfo> FetchLatestReleaseAsync(CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"https://api.github.com/repos/{UpstreamRepository}/releases/latest");
        // The GitHub API rejects requests that carry no User-Agent header.
        request.Headers.UserAgent.ParseAdd("GarteRio");

        using HttpResponseMessage response = await ArchiveHttpClient.SendAsync(request, cancellationToken);
        // A non-success status becomes an HttpRequestException, which the caller treats as
        // transient.
        response.EnsureSuccessStatusCode();

        GitHubRelease? json = await response.Content.ReadFromJsonAsync<GitHubRelease>(cancellationToken);
        if (json == null)
        {
            throw new InvalidOperationException("The privacy engine release information is not available.");
        }

        // Takes the first asset, in the order listed in the response, whose name contains
        // windows-amd64 and ends in .zip.
        GitHubAsset? asset = json.Assets?.FirstOrDefault(a =>
            a.Name?.Contains("windows-amd64", StringComparison.OrdinalIgnoreCase) == true &&
            a.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));

        if (asset?.BrowserDownloadUrl == null)
        {
            throw new InvalidOperationException("No Windows build is available for the privacy engine.");
        }

        // A missing tag name becomes "latest", and that value is stored as the installed tag.
        return new ReleaseInfo(json.TagName ?? "latest", asset.BrowserDownloadUrl);
    }

    private async Task DownloadAndInstallAsync(ReleaseInfo release, IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Fresh GUID names keep runs from colliding, and the finally block removes both paths
        // whether or not installation succeeds.
        string zipPath = Path.Combine(Path.GetTempPath(), $"garterio-vless-engine-{Guid.NewGuid():N}.zip");
        string extractRoot = Path.Combine(Path.GetTempPath(), $"garterio-vless-engine-extract-{Guid.NewGuid():N}");

        try
        {
            progress?.Report("Downloading the privacy engine...");

            // Both streams are disposed before extraction, so the zip is fully written and no
            // longer held open.
            await using (Stream stream = await ArchiveHttpClient.GetStreamAsync(release.DownloadUrl, cancellationToken))
            await using (FileStream fs = File.Create(zipPath))
            {
                await stream.CopyToAsync(fs, cancellationToken);
            }

            Directory.CreateDirectory(extractRoot);
            ZipFile.ExtractToDirectory(zipPath, extractRoot);

            // The first folder in a depth-first walk that directly contains the executable becomes
            // the copy source.
            string? source = FindExecutableFolder(extractRoot);
            if (source == null)
            {
                throw new InvalidOperationException("The downloaded privacy engine is incomplete.");
            }

            // Keep the state file we are about to write; clear everything
            // else (previous engine files) so upgrades are clean. This runs
            // only once the new engine is extracted and found.
            if (Directory.Exists(_runtimeRoot))
            {
                foreach (string entry in Directory.EnumerateFileSystemEntries(_runtimeRoot))
                {
                    if (entry.Equals(_stateFile, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (Directory.Exists(entry))
                    {
                        Directory.Delete(entry, recursive: true);
                    }
                    else
                    {
                        File.Delete(entry);
                    }
                }
            }

            // Copy everything next to the executable directly into the
            // runtime folder root so GetExecutablePath() can find it.
            foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                // Keeps the layout below the executable folder, so source\x\y.dll lands at
                // root\x\y.dll. Files outside that folder in the archive are not copied.
                string relative = Path.GetRelativePath(source, file);
                string target = Path.Combine(_runtimeRoot, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target, overwrite: true);
            }
        }
        finally
        {
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }

            if (Directory.Exists(extractRoot))
            {
                Directory.Delete(extractRoot, recursive: true);
            }
        }
    }

    /// <summary>
    /// Returns the containing folder rather than the file. Unlike FindExecutable, an exception from
    /// GetDirectories propagates.
    /// </summary>
    private static string? FindExecutableFolder(string root)
    {
        string direct = Path.Combine(root, "sing-box.exe");
        if (File.Exists(direct))
        {
            return root;
        }

        foreach (string directory in Directory.GetDirectories(root))
        {
            string? found = FindExecutableFolder(directory);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Any enumeration failure, such as denied access, reads as "not installed".
    /// </summary>
    private static string? FindExecutable(string root)
    {
        try
        {
            return Directory.EnumerateFiles(root, "sing-box.exe", SearchOption.AllDirectories)
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Corrupt JSON yields null, just like a missing file, so the tags never match and the next
    /// reachable release lookup forces a reinstall.
    /// </summary>
    private InstalledState? ReadState()
    {
        if (!File.Exists(_stateFile))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<InstalledState>(File.ReadAllText(_stateFile));
        }
        catch
        {
            return null;
        }
    }

    private void WriteState(InstalledState state)
    {
        // Replaces the whole file on every write.
        File.WriteAllText(_stateFile, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
    }

    private sealed record ReleaseInfo(string Tag, string DownloadUrl);

    /// <summary>
    /// Passed to the bundled seeding call as a check that GetExecutablePath finds an executable.
    /// </summary>
    private bool HasUsableExecutable() => GetExecutablePath() != null;

    /// <summary>
    /// Maps only the two release fields used here. Other JSON properties are ignored by the
    /// serializer's defaults.
    /// </summary>
    private sealed class GitHubRelease
    {
        [JsonPropertyName("tag_name")]
        public string? TagName { get; set; }

        [JsonPropertyName("assets")]
        public System.Collections.Generic.List<GitHubAsset>? Assets { get; set; }
    }

    private sealed class GitHubAsset
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("browser_download_url")]
        public string? BrowserDownloadUrl { get; set; }
    }

    /// <summary>
    /// Has no naming attributes, so it is stored with its C# property names.
    /// </summary>
    private sealed class InstalledState
    {
        public string? Tag { get; set; } = "";
        public DateTime InstalledUtc { get; set; }
    }
}
