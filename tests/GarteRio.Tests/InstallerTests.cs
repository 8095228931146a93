/*
 * Checks the installer three ways: the version it reports, the app zip embedded in the built
 * installer assembly, and a full install into a temp folder. The install test writes its own
 * payload zip beside the test binaries and redirects the config home so the app-data folder lands
 * inside the temp root. It then checks that each bundle was copied out of the payload into the
 * folder its service reads.
 */
using System.IO.Compression;
using System.Reflection;
using GarteRio.Installer;
using Xunit;

namespace GarteRio.Tests;

/// <summary>
/// The collection is named after the test class, so the Collection attribute below can refer to it
/// with the same nameof.
/// </summary>
[CollectionDefinition(nameof(InstallerTests), DisableParallelization = true)]
public class InstallerTestsCollection
{
}

// The install test points %APPDATA% (XDG_CONFIG_HOME) at a temp folder for the whole process,
// so these tests run alone.
[Collection(nameof(InstallerTests))]
public class InstallerTests
{
    [Fact]
    public void ProductVersionDropsBuildMetadata()
    {
        // This assembly's informational version is 1.4.2+installer-test (the test project sets it).
        Assert.Equal("1.4.2", InstallerEngine.GetProductVersion());
    }

    [Fact]
    public void InstallerBuildEmbedsTheAppAsItsPayload()
    {
        // The test project records the installer assembly's path as metadata under
        // "InstallerAssembly"; Single throws if that entry is missing or appears twice.
        string setup = typeof(InstallerTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "InstallerAssembly").Value!;
        // LoadFile only accepts an absolute path, hence GetFullPath on the stored value.
        Assembly installer = Assembly.LoadFile(Path.GetFullPath(setup));
        // Matching only the end of the name allows any prefix before app-payload.zip, but exactly
        // one resource must match.
        string resource = installer.GetManifestResourceNames()
            .Single(n => n.EndsWith("app-payload.zip", StringComparison.OrdinalIgnoreCase));

        using var zip = new ZipArchive(installer.GetManifestResourceStream(resource)!, ZipArchiveMode.Read);
        Assert.Contains(zip.Entries, e => e.FullName == "GarteRio.exe");
        Assert.Contains(zip.Entries, e => e.FullName == "GarteRio.dll");
    }

    [Fact]
    public async Task InstallUnpacksThePayloadAndSeedsRuntimeBundlesWhereTheAppLooks()
    {
        // A fresh GUID folder keeps runs apart, and config and target both sit under it, so one
        // recursive delete in finally removes everything.
        string root = Path.Combine(Path.GetTempPath(), $"garterio-installer-test-{Guid.NewGuid():N}");
        string config = Path.Combine(root, "config");
        string target = Path.Combine(root, "Programs", "GarteRio");
        // With no payload resource in this assembly, InstallerEngine falls back to app-payload.zip beside it.
        string payload = Path.Combine(AppContext.BaseDirectory, "app-payload.zip");
        // The previous value, possibly null, is put back in finally; setting null removes the
        // variable.
        string? oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Directory.CreateDirectory(config);
        try
        {
            // Each entry's content is its own path, so the later read of GarteRio.exe proves the
            // file came from this payload.
            using (var zip = ZipFile.Open(payload, ZipArchiveMode.Create))
            {
                foreach (string entry in new[]
                         {
                             "GarteRio.exe", "Assets/runtime/zapret-discord-youtube/bin/winws.exe",
                             "Assets/runtime/xray/xray.exe", "Assets/runtime/tg-ws-proxy-rs/tg-ws-proxy.exe",
                             "Assets/runtime/tun2socks/tun2socks-windows-amd64.exe",
                             "Assets/runtime/vless-engine/sing-box.exe", "Assets/runtime/wintun/amd64/wintun.dll",
                             "Assets/runtime/geo/geoip.dat"
                         })
                {
                    using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
                    writer.Write(entry);
                }
            }

            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarteRio");
            // On Linux, .NET takes ApplicationData from XDG_CONFIG_HOME, so this confirms the
            // redirect took effect before the install runs.
            Assert.StartsWith(config, appData);

            // Everything up to the uninstall entry runs here; the registry (HKCU) is Windows-only,
            // so RegisterUninstall fails at the end on Linux.
            await Record.ExceptionAsync(() => new InstallerEngine().InstallAsync(target, true, null, null, CancellationToken.None));

            Assert.Equal("GarteRio.exe", File.ReadAllText(Path.Combine(target, "GarteRio.exe")));
            Assert.True(File.Exists(Path.Combine(target, "uninstall.cmd")));
            // Each bundle lands in the folder its runtime service reads (RuntimeRoot), wintun beside the TUN cores.
            Assert.True(File.Exists(Path.Combine(appData, "runtime", "zapret", "bin", "winws.exe")));
            Assert.True(File.Exists(Path.Combine(appData, "engines", "xray", "xray.exe")));
            Assert.True(File.Exists(Path.Combine(appData, "runtimes", "tg-ws-proxy-rs", "tg-ws-proxy.exe")));
            // wintun.dll is expected in two folders, tun2socks and vless-engine, though the
            // payload holds it only once, under wintun/amd64.
            Assert.True(File.Exists(Path.Combine(appData, "Tools", "tun2socks", "wintun.dll")));
            Assert.True(File.Exists(Path.Combine(appData, "runtime", "vless-engine", "wintun.dll")));
            Assert.True(File.Exists(Path.Combine(appData, "runtime", "geo", "geoip.dat")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
            // The payload sits in the base directory rather than the temp root, so it needs its
            // own delete.
            File.Delete(payload);
            Directory.Delete(root, recursive: true);
        }
    }
}
