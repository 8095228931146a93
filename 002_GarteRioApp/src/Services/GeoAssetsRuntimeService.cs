/*
 * Makes sure geoip.dat and geosite.dat exist in a per-user application-data folder, trying three
 * sources in order: a bundled seed, the Program Files install folder, and then a download. The
 * seed only fills in files that are missing. The install-folder copy and the download write over
 * both files. Status text goes to the optional progress reporter, and download failures or
 * cancellation reach the caller.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GarteRio.App.Services;

namespace GarteRio.App.Services;

/// <summary>Keeps GeoIP/GeoSite assets outside Program Files.</summary>
public sealed class GeoAssetsRuntimeService
{
    /// <summary>
    /// Static, so all instances share one client and its ten-minute timeout.
    /// </summary>
    private static readonly HttpClient DownloadClient = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly string PackageGeoDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "GarteRio", "runtime", "components", "geo");
    private readonly string _userGeoDir;

    public GeoAssetsRuntimeService()
    {
        _userGeoDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarteRio", "runtime", "geo");
        // The constructor creates the folder, so later copies and downloads can write into it
        // without checking first.
        Directory.CreateDirectory(_userGeoDir);
    }

    public string GeoDirectory => _userGeoDir;

    public async Task EnsureReadyAsync(IProgress<string>? progress, CancellationToken cancellationToken)
    {
        string geoIpPath = Path.Combine(_userGeoDir, "geoip.dat");
        string geoSitePath = Path.Combine(_userGeoDir, "geosite.dat");

        string? bundled = BundledRuntimeSeed.GetComponentBundlePath("geo");
        if (bundled != null)
        {
            try
            {
                // Each file is copied from the seed only when it is absent, so an existing user
                // copy is never replaced. Any copy error is swallowed and the later sources are
                // still tried.
                if (!File.Exists(geoIpPath) && File.Exists(Path.Combine(bundled, "geoip.dat"))) File.Copy(Path.Combine(bundled, "geoip.dat"), geoIpPath);
                if (!File.Exists(geoSitePath) && File.Exists(Path.Combine(bundled, "geosite.dat"))) File.Copy(Path.Combine(bundled, "geosite.dat"), geoSitePath);
            }
            catch { /* seed copia; segue com fallback */ }
        }

        // Returns only when both files are present. If just one exists, the next steps rewrite
        // both.
        if (File.Exists(geoIpPath) && File.Exists(geoSitePath)) return;

        if (CopyFromInstallDir(geoIpPath, geoSitePath))
        {
            progress?.Report("Base de sites/países local pronta.");
            return;
        }

        progress?.Report("Baixando base de sites/países…");
        // The downloads run one after the other. If the first throws, the second is not attempted
        // and geoip.dat may already be new while geosite.dat is old or missing.
        await DownloadAsync("https://github.com/Loyalsoldier/v2ray-rules-dat/releases/latest/download/geoip.dat", geoIpPath, cancellationToken);
        await DownloadAsync("https://github.com/Loyalsoldier/v2ray-rules-dat/releases/latest/download/geosite.dat", geoSitePath, cancellationToken);
    }

    private static bool CopyFromInstallDir(string geoIpDestination, string geoSiteDestination)
    {
        try
        {
            string geoIpSource = Path.Combine(PackageGeoDir, "geoip.dat");
            string geoSiteSource = Path.Combine(PackageGeoDir, "geosite.dat");
            // Both source files must exist so the pair is copied together. Any exception during
            // the copy gives false, and the caller then downloads.
            if (!File.Exists(geoIpSource) || !File.Exists(geoSiteSource)) return false;
            File.Copy(geoIpSource, geoIpDestination, true);
            File.Copy(geoSiteSource, geoSiteDestination, true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Failures and cancellation propagate to the caller; the file is written beside the
    /// destination and moved there only when complete, so a partly written file never stands there.
    /// </summary>
    private static async Task DownloadAsync(string url, string destination, CancellationToken cancellationToken)
    {
        // The .part name is the same on every run, so File.Create truncates any leftover from an
        // interrupted earlier download.
        string partial = destination + ".part";
        await using (Stream source = await DownloadClient.GetStreamAsync(url, cancellationToken))
        await using (FileStream output = File.Create(partial))
        {
            await source.CopyToAsync(output, cancellationToken);
        }

        File.Move(partial, destination, overwrite: true);
    }
}
