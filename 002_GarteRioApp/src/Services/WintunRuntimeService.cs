/*
 * Makes sure wintun.dll exists in a given directory before it is needed, trying local sources
 * before the network. EnsureInstalledAsync returns at once if the file is already present.
 * Otherwise it copies from the bundle root given by BundledRuntimeSeed, then lets
 * TryCopyBundledWintun check three layouts under the application base directory, and only then has
 * DownloadAndExtractAsync fetch the release zip from each URL in turn. Every path picks amd64 or
 * x86 by the bitness of the operating system, and a local copy denied by access rights surfaces as
 * InvalidOperationException.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;

namespace GarteRio.App.Services;

/// <summary>
/// Download-on-first-use для wintun.dll. Ставит драйвер в целевой каталог, только когда
/// он реально нужен для запуска.
/// </summary>
public static class WintunRuntimeService
{
    /// <summary>
    /// Tried in order; the second URL is used only when the first throws one of the errors the
    /// catch in EnsureInstalledAsync filters on.
    /// </summary>
    private static readonly string[] DownloadUrls =
    {
        "https://www.wintun.net/builds/wintun-0.14.1.zip",
        "https://builds.wintun.dev/builds/wintun-0.14.1.zip"
    };
    /// <summary>
    /// Shared by all downloads. A request that runs past 90 seconds ends with
    /// TaskCanceledException, which the loop treats as an unavailable source.
    /// </summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(90) };

    /// <summary>
    /// Если wintun.dll уже лежит в целевом каталоге — ничего не делает. Иначе — копия из локального
    /// prereq-каталога, затем из пакета приложения и в последнюю очередь скачивание.
    /// </summary>
    public static async Task EnsureInstalledAsync(string targetDirectory, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        // Created first so the later File.Copy calls have a target directory.
        Directory.CreateDirectory(targetDirectory);
        var destination = Path.Combine(targetDirectory, XrayLauncher.WintunFileName);
        if (File.Exists(destination))
            return;

        var arch = Environment.Is64BitOperatingSystem ? "amd64" : "x86";
        var bundleRoot = BundledRuntimeSeed.GetBundleRoot();
        // With no bundle root the path is relative (on a 64-bit OS, wintun\amd64\ followed by the
        // file name) and resolves against the current directory.
        var bundleCandidate = Path.Combine(bundleRoot ?? "", "wintun", arch, XrayLauncher.WintunFileName);
        if (File.Exists(bundleCandidate))
        {
            try
            {
                // An IOException here propagates, unlike in TryCopyBundledWintun, which moves on
                // to its next candidate.
                File.Copy(bundleCandidate, destination, overwrite: true);
                AppSessionLog.Instance.Info("Runtime", $"wintun.dll скопирован из локального prereq-каталога: {destination}");
                return;
            }
            catch (UnauthorizedAccessException)
            {
                throw new InvalidOperationException(LocalizedText.AccessRights);
            }
        }

        if (TryCopyBundledWintun(destination))
        {
            AppSessionLog.Instance.Info("Runtime", $"wintun.dll скопирован из пакета приложения: {destination}");
            return;
        }

        progress?.Report("Скачивание wintun.dll (~500 КБ)…");

        Exception? lastError = null;
        foreach (var url in DownloadUrls)
        {
            try
            {
                await DownloadAndExtractAsync(url, destination, cancellationToken);
                AppSessionLog.Instance.Info("Runtime", $"wintun.dll установлен: {destination} из {url}");
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidDataException or InvalidOperationException
                                       && !cancellationToken.IsCancellationRequested)
            {
                lastError = ex;
                AppSessionLog.Instance.Info("Runtime", $"Источник wintun.dll {url} недоступен: {ex.Message}");
            }
        }

        // Reached only after every URL has failed; the inner exception is the last source's error.
        throw new InvalidOperationException("Не удалось скачать wintun.dll (источник недоступен)", lastError);
    }

    private static bool TryCopyBundledWintun(string destination)
    {
        var wintunArch = Environment.Is64BitOperatingSystem ? "amd64" : "x86";
        // Checked in this order: the runtime folder under assets, the runtime folder, then the
        // base directory itself.
        var applicationCandidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, RuntimePaths.AssetsFolderName, RuntimePaths.RuntimeSubFolderName, "wintun", wintunArch, XrayLauncher.WintunFileName),
            Path.Combine(AppContext.BaseDirectory, RuntimePaths.RuntimeSubFolderName, "wintun", wintunArch, XrayLauncher.WintunFileName),
            Path.Combine(AppContext.BaseDirectory, XrayLauncher.WintunFileName)
        };

        foreach (var candidate in applicationCandidates)
        {
            if (!File.Exists(candidate))
                continue;

            try
            {
                File.Copy(candidate, destination, overwrite: true);
                return true;
            }
            catch (IOException)
            {
                // Try the next bundled layout, then fall back to downloading from the official source.
            }
            catch (UnauthorizedAccessException)
            {
                throw new InvalidOperationException(LocalizedText.AccessRights);
            }
        }

        return false;
    }

    private static async Task DownloadAndExtractAsync(string url, string destination, CancellationToken cancellationToken)
    {
        // GUID-based names keep concurrent runs and leftover temp files from colliding.
        var tempZip = Path.Combine(Path.GetTempPath(), $"wintun-{Guid.NewGuid():D}.zip");
        var tempExtract = Path.Combine(Path.GetTempPath(), $"wintun-extract-{Guid.NewGuid():D}");

        try
        {
            // The scoped block closes the zip file before ExtractToDirectory opens it.
            await using (var source = await HttpClient.GetStreamAsync(url, cancellationToken))
            await using (var target = File.Create(tempZip))
            {
                await source.CopyToAsync(target, cancellationToken);
            }

            Directory.CreateDirectory(tempExtract);
            ZipFile.ExtractToDirectory(tempZip, tempExtract);

            var wintunArch = Environment.Is64BitOperatingSystem ? "amd64" : "x86";
            var sourceDll = Path.Combine(tempExtract, "wintun", "bin", wintunArch, XrayLauncher.WintunFileName);
            // When the wintun/bin/<arch> layout is missing, falls back to the first file with that
            // name anywhere in the extracted tree.
            if (!File.Exists(sourceDll))
                sourceDll = Directory.EnumerateFiles(tempExtract, XrayLauncher.WintunFileName, SearchOption.AllDirectories).FirstOrDefault() ?? "";

            if (string.IsNullOrWhiteSpace(sourceDll) || !File.Exists(sourceDll))
                throw new InvalidOperationException("В архиве wintun нет ожидаемого wintun.dll.");

            File.Copy(sourceDll, destination, overwrite: true);
        }
        finally
        {
            // Temp files are removed whether the copy succeeded or threw.
            if (File.Exists(tempZip)) File.Delete(tempZip);
            if (Directory.Exists(tempExtract)) Directory.Delete(tempExtract, recursive: true);
        }
    }
}
