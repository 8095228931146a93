using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using GarteRio.App.Models;
using GarteRio.App.Services;
using GarteRio.Text;
using Xunit;
using static GarteRio.Tests.VpnLinksTests;

namespace GarteRio.Tests;

[CollectionDefinition(nameof(VpnRuntimeTests), DisableParallelization = true)]
public class VpnRuntimeTestsCollection
{
}

/// <summary>
/// The cores, the Telegram bridge, TUN routes, cleanup and diagnostics. The cores are stubs/FakeCore, copied in
/// under each core's name where the installer seeds it. These tests share the app-data folder, the settings file,
/// the session log and fixed local ports, so they run alone.
/// </summary>
[Collection(nameof(VpnRuntimeTests))]
public class VpnRuntimeTests
{
    /// <summary>
    /// The runtime services ask GitHub for the latest release before using the copy they have. Here every
    /// request but a loopback one goes to a closed loopback port, so it fails at once, as offline.
    /// </summary>
    static VpnRuntimeTests() => HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:9", true);

    private static string AppData =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarteRio");

    private static string InstallCore(string folder, string exeName)
    {
        var path = Path.Combine(AppData, folder, exeName);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "FakeCore", "fakecore.py"), path, overwrite: true);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    private static bool Accepts(int port)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private static async Task<bool> Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 50 && !condition(); i++)
            await Task.Delay(100);
        return condition();
    }

    private static string XrayConfig(int port)
    {
        Assert.True(VlessShareLinkParser.TryParse($"vless://{Uuid}@127.0.0.1:8443?security=none#t", out var link));
        return XrayVlessConfigBuilder.Build(link, port, XrayVlessConfigBuilder.LocalInboundKind.Mixed);
    }

    private static readonly string VmessLink =
        Vmess($$"""{"add":"127.0.0.1","port":"8443","id":"{{Uuid}}","net":"ws","path":"/ws","tls":"tls"}""");

    [Fact]
    public async Task XrayStartsOnItsInboundPortAndStops()
    {
        InstallCore(Path.Combine("engines", "xray"), "xray.exe");
        var port = VpnLinksTests.FreePort();
        await using var xray = new XrayCoreProcessService();

        await xray.StartAsync(XrayConfig(port), Path.Combine(AppData, "runtime", "geo"), "session", port, null);

        Assert.True(xray.IsRunning);
        Assert.True(Accepts(port));
        Assert.True(await Eventually(() => File.ReadAllText(xray.LogFilePath!).Contains($"127.0.0.1:{port}")));
        await xray.StopAsync();
        Assert.False(xray.IsRunning);
        Assert.True(await Eventually(() => !Accepts(port)));
    }

    [Fact]
    public async Task XrayLeavesAnotherProgramOnItsPortAndFails()
    {
        InstallCore(Path.Combine("engines", "xray"), "xray.exe");
        var other = new TcpListener(IPAddress.Loopback, 0);
        other.Start();
        var port = ((IPEndPoint)other.LocalEndpoint).Port;
        await using var xray = new XrayCoreProcessService();

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            xray.StartAsync(XrayConfig(port), "", "session", port, null));

        Assert.False(xray.IsRunning);
        Assert.True(Accepts(port));
        other.Stop();
    }

    [Fact]
    public async Task GeoDataIsReadyWithTheFilesTheInstallerSeeds()
    {
        // InstallerEngine.SeedRuntimeBundles puts geoip.dat and geosite.dat here; Xray loads both from it.
        var geo = Path.Combine(AppData, "runtime", "geo");
        Directory.CreateDirectory(geo);
        File.WriteAllText(Path.Combine(geo, "geoip.dat"), "geoip");
        File.WriteAllText(Path.Combine(geo, "geosite.dat"), "geosite");
        var service = new GeoAssetsRuntimeService();

        await service.EnsureReadyAsync(null, CancellationToken.None);

        Assert.Equal(geo, service.GeoDirectory);
        Assert.Equal(["geoip.dat", "geosite.dat"], Directory.GetFiles(geo).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task SingBoxMixedProxyServesANonVlessLinkOnTheLocalPort()
    {
        var exe = InstallCore(Path.Combine("runtime", "vless-engine"), "sing-box.exe");
        await using var proxy = new VlessProxyService();

        await proxy.StartAsync(VmessLink, VpnRoutingProfile.GlobalProxy, null);

        Assert.True(proxy.IsRunning);
        Assert.True(Accepts(VlessProxyService.LocalMixedPort));
        var config = Path.Combine(Path.GetDirectoryName(exe)!, AppConstants.V2RayRuntimeFolderName, AppConstants.SingBoxConfigFileName);
        Assert.Contains(Uuid, File.ReadAllText(config));
        await proxy.StopAsync();
        Assert.False(proxy.IsRunning);
        Assert.True(await Eventually(() => !Accepts(VlessProxyService.LocalMixedPort)));
    }

    [Fact]
    public async Task SingBoxTunRunsTheTunConfigAndStops()
    {
        var exe = InstallCore(Path.Combine("runtime", "vless-engine"), "sing-box.exe");
        // The installer puts wintun.dll beside sing-box; the driver can't be had here, only its file is in place.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(exe)!, XrayLauncher.WintunFileName), "");
        var config = SingBoxConfigBuilder.BuildTunClientConfig(VmessLink, 9000, VpnRoutingProfile.GlobalProxy);
        await using var tun = new SingBoxTunService();

        await tun.StartAsync(config, null);

        Assert.True(tun.IsRunning);
        Assert.Equal(config, File.ReadAllText(Path.Combine(Path.GetDirectoryName(exe)!, ".singbox", "config.json")));
        await tun.StopAsync();
        Assert.False(tun.IsRunning);
    }

    [Fact]
    public async Task TunnelRuntimeIsReadyWithTheHevSocks5TunnelItDrives()
    {
        // The Windows release of hev-socks5-tunnel: the exe and its msys-2.0.dll, seeded where the installer puts it.
        var dir = Path.Combine(AppData, "Tools", "tun2socks");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "hev-socks5-tunnel.exe"), "");
        File.WriteAllText(Path.Combine(dir, "msys-2.0.dll"), "");
        var runtime = new HevSocks5TunnelRuntimeService();

        await runtime.EnsureReadyAsync(null, CancellationToken.None);

        Assert.Equal(Path.Combine(dir, "hev-socks5-tunnel.exe"), runtime.GetExecutablePath());
    }

    [Fact]
    public async Task TunRoutesAreRemovedWithTheDeleteVerb()
    {
        // Routes are added only on a machine with a default gateway. route.exe isn't on Linux: each call is logged
        // with its arguments.
        var routes = new TunRouteManager();
        await routes.ApplyAsync("127.0.0.1", null);
        routes.Revert();

        var log = AppSessionLog.Instance.GetText();
        Assert.Contains(StringTable.Get("str_0221") + "127.0.0.1", log);
        foreach (var half in new[] { "0.0.0.0/1", "128.0.0.0/1" })
            Assert.Contains(StringTable.Get("str_0234") + StringTable.Get("str_0071") + half + StringTable.Get("str_0235"), log);
    }

    [Fact]
    public void RestoringTheSystemProxyPutsTheProxyEnvironmentBack()
    {
        var before = Environment.GetEnvironmentVariable("HTTP_PROXY");
        // What EnableMixedProxy does once the registry (Windows-only) holds the proxy.
        EnvironmentProxyService.Apply("127.0.0.1", 10808);
        Assert.Equal("http://127.0.0.1:10808", Environment.GetEnvironmentVariable("HTTP_PROXY"));

        WindowsSystemProxyService.Restore();

        Assert.Equal(before, Environment.GetEnvironmentVariable("HTTP_PROXY"));
    }

    [Fact]
    public async Task TelegramBridgeServesOnLoopbackAndStops()
    {
        InstallCore(Path.Combine("runtimes", "tg-ws-proxy-rs"), "tg-ws-proxy.exe");
        var settings = new AppSettings { TelegramMtprotoPort = VpnLinksTests.FreePort() };
        await using var bridge = new TelegramWsBridgeService();

        await bridge.StartAsync(settings, new AppSettingsStore(), null);

        Assert.True(bridge.IsRunning);
        Assert.True(Accepts(bridge.Port));
        var saved = await new AppSettingsStore().LoadAsync();
        Assert.Equal((bridge.Port, bridge.Secret), (saved.TelegramMtprotoPort, saved.TelegramMtprotoSecret));
        await bridge.StopAsync();
        Assert.False(bridge.IsRunning);
        Assert.True(await Eventually(() => !Accepts(bridge.Port)));
    }

    [Fact]
    public async Task NetworkRepairLeavesARequestTheCallerCancelled()
    {
        using var cts = new CancellationTokenSource();
        var calls = 0;
        await Assert.ThrowsAsync<TaskCanceledException>(() => NetworkConnectivityGuard.ExecuteWithNetworkRepairAsync(async ct =>
        {
            calls++;
            cts.Cancel();
            await Task.Delay(Timeout.Infinite, ct);
            return 0;
        }, cts.Token));
        Assert.Equal(1, calls);
    }

    [Fact]
    public void CleanupOnShutdownStopsOnlyTheCoresUnderTheAppFolder()
    {
        // Ownership goes by the executable's path, and a script's executable is its interpreter: a copy of sleep
        // stands in for a leftover xray.exe here, named without .exe as Windows names the process.
        string Copy(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.Copy("/bin/sleep", path, overwrite: true);
            return path;
        }

        using var owned = Process.Start(Copy(Path.Combine(AppData, "engines", "xray", "xray")), "60")!;
        using var foreign = Process.Start(Copy(Path.Combine(Directory.CreateTempSubdirectory().FullName, "xray")), "60")!;
        try
        {
            Assert.True(VpnRuntimeCleanup.IsOwnedProcessRunning());
            // What exit and --cleanup-network run; the proxy repair before it stops at the registry here.
            NetworkCleanupService.RestoreOnShutdown();

            Assert.True(owned.WaitForExit(5000));
            Assert.False(foreign.HasExited);
            Assert.False(VpnRuntimeCleanup.IsOwnedProcessRunning());
        }
        finally
        {
            owned.Kill();
            foreign.Kill();
        }
    }

    [Fact]
    public async Task DiagnosticsReportTheLocalPortAndTheEngineLogTail()
    {
        var core = new TcpListener(IPAddress.Loopback, 0);
        core.Start();
        var port = ((IPEndPoint)core.LocalEndpoint).Port;
        // Requests through the port are closed unanswered, as by a core that can't reach its server.
        _ = Task.Run(async () =>
        {
            while (true)
                (await core.AcceptTcpClientAsync()).Dispose();
        });
        var marker = Guid.NewGuid().ToString("N");
        var engineLog = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sing-box.log");
        File.WriteAllLines(engineLog, Enumerable.Range(1, 50).Select(i => $"{marker} line {i}."));

        await ProxyDiagnosticsService.RunFullAsync(true, true, port, engineLog);
        core.Stop();

        var log = AppSessionLog.Instance.GetText();
        Assert.Contains(Tr.DiagLog.ClashApiOk(port), log);
        Assert.Contains($"{marker} line 50.", log);
        Assert.DoesNotContain($"{marker} line 10.", log);
    }
}
