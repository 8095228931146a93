/*
 * Keeps a per-user copy of the hev-socks5-tunnel runtime (the executable plus msys-2.0.dll),
 * trying three sources in turn. EnsureReadyAsync first calls BundledRuntimeSeed.TrySeed with
 * IsRuntimeReady as its check. If the runtime is still incomplete, it copies every file from the
 * Program Files bundle folder. Only if that also leaves it incomplete does it ask the GitHub
 * releases API for the latest win64 zip, then download and extract it and copy the folder holding
 * the executable. GetExecutablePath returns a path only once the file exists, so callers should
 * await EnsureReadyAsync first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace GarteRio.App.Services
{
    public sealed class HevSocks5TunnelRuntimeService
    {
        /// <summary>The tunnel's process name: hev-socks5-tunnel.exe without .exe.</summary>
        public const string EngineTag = "hev-socks5-tunnel";

        /// <summary>
        /// Static, so every instance shares one client; it serves both the release metadata request
        /// and the archive download.
        /// </summary>
        private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromMinutes(10) };
        /// <summary>
        /// The second source: every file beside this executable is copied, not only the executable
        /// itself.
        /// </summary>
        private static readonly string BundledExecutablePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            ProductBranding.ProductName,
            "Tools",
            "tun2socks",
            EngineTag + ".exe");

        private readonly string _runtimeRoot;

        public HevSocks5TunnelRuntimeService()
        {
            // The folder and bundle component keep the name the installer seeds (Tools\tun2socks).
            _runtimeRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                ProductBranding.AppName,
                "Tools",
                "tun2socks");
            // Created up front so the copies in EnsureReadyAsync can write into it without
            // checking for the folder first.
            Directory.CreateDirectory(_runtimeRoot);
        }

        public string RuntimeRoot => _runtimeRoot;

        public string? GetExecutablePath()
        {
            // Null until a file with exactly this name sits directly in the runtime root.
            var executablePath = Path.Combine(_runtimeRoot, EngineTag + ".exe");
            return File.Exists(executablePath) ? executablePath : null;
        }

        private string MsysDllPath => Path.Combine(_runtimeRoot, "msys-2.0.dll");

        private bool IsRuntimeReady()
        {
            // Both files are required, so an executable alone (for example after a partial copy)
            // counts as not ready and the next source is tried.
            return GetExecutablePath() != null && File.Exists(MsysDllPath);
        }

        public async Task EnsureReadyAsync(IProgress<string>? progress, CancellationToken cancellationToken)
        {
            // The seed's own result is not used; readiness is checked again on the next line to
            // decide whether to go on.
            BundledRuntimeSeed.TrySeed("tun2socks", _runtimeRoot, IsRuntimeReady, false);
            if (IsRuntimeReady())
            {
                return;
            }

            if (File.Exists(BundledExecutablePath))
            {
                var bundledDirectory = Path.GetDirectoryName(BundledExecutablePath);
                foreach (var sourceFile in Directory.EnumerateFiles(bundledDirectory!))
                {
                    // Overwrites same-named files, so files from an earlier incomplete runtime are
                    // replaced rather than kept.
                    File.Copy(sourceFile, Path.Combine(_runtimeRoot, Path.GetFileName(sourceFile)), true);
                }

                progress?.Report("Bundled hev-socks5-tunnel runtime copied from source tree.");
                // If the bundle lacked the DLL, control falls through to the download path.
                if (IsRuntimeReady())
                {
                    return;
                }
            }

            progress?.Report("Resolving latest hev-socks5-tunnel release...");
            var downloadUrl = await GetLatestReleaseAssetUrlAsync(cancellationToken);
            // Separate GUIDs give the archive and the extraction folder unique names on each call,
            // so concurrent or earlier runs do not clash.
            var tempArchivePath = Path.Combine(Path.GetTempPath(), $"{ProductBranding.ServiceName}-tun2socks-{Guid.NewGuid():N}.zip");
            var tempExtractPath = Path.Combine(Path.GetTempPath(), $"{ProductBranding.ServiceName}-tun2socks-{Guid.NewGuid():N}");

            try
            {
                await using (var remote = await HttpClient.GetStreamAsync(downloadUrl, cancellationToken))
                await using (var file = File.Create(tempArchivePath))
                {
                    await remote.CopyToAsync(file, cancellationToken);
                }

                Directory.CreateDirectory(tempExtractPath);
                ZipFile.ExtractToDirectory(tempArchivePath, tempExtractPath);

                // Prefers the exact executable name anywhere in the archive tree, then any .exe
                // whose name starts with the engine tag. The whole folder holding the match is
                // copied so its DLLs come along.
                var extractedExecutable = Directory.EnumerateFiles(tempExtractPath, EngineTag + ".exe", SearchOption.AllDirectories).FirstOrDefault()
                    ?? Directory.EnumerateFiles(tempExtractPath, EngineTag + "*.exe", SearchOption.AllDirectories).FirstOrDefault()
                    ?? throw new InvalidOperationException("The extracted hev-socks5-tunnel release does not contain an expected Windows executable.");
                var extractedDirectory = Path.GetDirectoryName(extractedExecutable)!;
                foreach (var sourceFile in Directory.EnumerateFiles(extractedDirectory))
                {
                    File.Copy(sourceFile, Path.Combine(_runtimeRoot, Path.GetFileName(sourceFile)), true);
                }
            }
            finally
            {
                // Runs whether the download, extraction or copy succeeded or threw, including on
                // cancellation, so no temp archive or folder is left behind.
                if (File.Exists(tempArchivePath))
                {
                    File.Delete(tempArchivePath);
                }

                if (Directory.Exists(tempExtractPath))
                {
                    Directory.Delete(tempExtractPath, true);
                }
            }
        }

        private static async Task<string> GetLatestReleaseAssetUrlAsync(CancellationToken cancellationToken)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://api.github.com/repos/heiher/hev-socks5-tunnel/releases/latest");
            // The GitHub API refuses requests that carry no User-Agent header.
            request.Headers.UserAgent.ParseAdd($"{ProductBranding.ServiceName}/1.0");

            using var response = await HttpClient.SendAsync(request, cancellationToken);
            response.EnsureSuccessStatusCode();
            var metadata = await response.Content.ReadFromJsonAsync<ReleaseInfo>(cancellationToken: cancellationToken)
                ?? throw new InvalidOperationException("Could not retrieve the latest hev-socks5-tunnel release metadata.");

            // The asset name is compared case-insensitively, and archives for other platforms in
            // the release are ignored.
            var asset = metadata.Assets?.FirstOrDefault(static item =>
                            string.Equals(item.Name, "hev-socks5-tunnel-win64.zip", StringComparison.OrdinalIgnoreCase));
            if (asset?.BrowserDownloadUrl == null)
            {
                throw new InvalidOperationException("The latest hev-socks5-tunnel release does not contain a Windows amd64 archive.");
            }

            return asset.BrowserDownloadUrl;
        }

        /// <summary>
        /// Only the asset list is mapped, so the other fields of the release JSON are skipped
        /// during deserialization.
        /// </summary>
        private sealed class ReleaseInfo
        {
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
    }
}
