/*
 * Starts and stops a local VPN or proxy session from a share link by choosing among several
 * engines. A vless link goes through Xray-core, either alone on the mixed port or behind a TUN
 * front end. Other links go to the system-proxy pipeline or straight to a sing-box TUN. Every
 * start first stops all engines and reverts routes, so only the newly chosen engines stay running.
 */
using GarteRio.App.Models;
using System;

namespace GarteRio.App.Services;

public sealed class VpnProxyService : IAsyncDisposable
{
    // Mixed inbound: HTTP+SOCKS on one port.
    public const int LocalPort = 10808;
    // Separate SOCKS-only port for the TUN pipeline.
    public const int XraySocksPort = 10901;

    private readonly VlessProxyService _systemProxyPipeline = new();
    private readonly XrayCoreProcessService _xray = new();
    private readonly HevSocks5TunnelService _tunnel = new();
    private readonly GeoAssetsRuntimeService _geo = new();
    private readonly SingBoxTunService _singBoxTun = new();
    private readonly TunRouteManager _tunRoutes = new();

    /// <summary>
    /// Warms the geo assets and the system-proxy pipeline ahead of a start; each failure is
    /// swallowed separately, so a failed geo step does not skip the second one.
    /// </summary>
    public async Task PreWarmAsync(CancellationToken cancellationToken = default)
    {
        try { await _geo.EnsureReadyAsync(null, cancellationToken); } catch { /* non-fatal */ }
        try { await _systemProxyPipeline.PreWarmAsync(null, cancellationToken); } catch { /* non-fatal */ }
    }

    public async Task StartAsync(
        string shareLink,
        VpnMode mode,
        VpnRoutingProfile routingProfile,
        IProgress<string>? progress,
        CancellationToken cancellationToken = default,
        VpnAppFilter? appFilter = null)
    {
        // Always stop alt pipeline first — previous session may have left it running.
        await StopAsync();

        // Only an absolute URI with scheme vless, in any case, takes the Xray route; everything
        // else, including unparsable text, falls through to the other engines.
        if (IsValidVless(shareLink))
        {
            await StartAsyncCore(shareLink, mode, routingProfile, progress, cancellationToken, appFilter);
            return;
        }

        if (mode == VpnMode.SystemProxy)
        {
            await _systemProxyPipeline.StartAsync(shareLink, routingProfile, progress, cancellationToken);
            return;
        }

        // Non-vless links in TUN mode become a sing-box config directly, with no Xray in between.
        var singBoxConfig = SingBoxConfigBuilder.BuildTunClientConfig(shareLink, 9000, routingProfile, appFilter);
        await _singBoxTun.StartAsync(singBoxConfig, progress, cancellationToken);
    }

    public Task StartAsync(
        string shareLink,
        IProgress<string>? progress,
        CancellationToken cancellationToken = default)
    {
        return StartAsync(shareLink, VpnMode.Tun, VpnRoutingProfile.RussiaServices, progress, cancellationToken, null);
    }

    public Task StopAsync()
    {
        // Routes are reverted synchronously first, then all four engines are stopped concurrently,
        // whether or not each is running.
        _tunRoutes.Revert();
        return Task.WhenAll(_tunnel.StopAsync(), _xray.StopAsync(), _singBoxTun.StopAsync(), _systemProxyPipeline.StopAsync());
    }

    public bool IsRunning =>
        _tunnel.IsRunning || _xray.IsRunning || _singBoxTun.IsRunning || _systemProxyPipeline.IsRunning;

    /// <summary>
    /// Picks the first running engine in the order tunnel, Xray, sing-box; in plain TUN mode both
    /// the tunnel and Xray run, so the tunnel's log wins. With nothing running it falls back to the
    /// system-proxy pipeline's path.
    /// </summary>
    public string LogFilePath =>
        _tunnel.IsRunning ? _tunnel.LogFilePath :
        _xray.IsRunning ? _xray.LogFilePath :
        _singBoxTun.IsRunning ? _singBoxTun.LogFilePath :
        _systemProxyPipeline.LogFilePath;

    public string EngineTag =>
        _tunnel.IsRunning ? HevSocks5TunnelRuntimeService.EngineTag :
        _xray.IsRunning ? XrayCoreProcessService.EngineTag :
        _singBoxTun.IsRunning ? SingBoxTunService.EngineTag :
        VlessProxyService.EngineTag;

    private async Task StartAsyncCore(
        string shareLink,
        VpnMode mode,
        VpnRoutingProfile routingProfile,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        VpnAppFilter? appFilter = null)
    {
        // The parser can reject a link that passed the scheme check, which ends the start with an
        // exception after StopAsync has already run.
        if (!VlessShareLinkParser.TryParse(shareLink, out var parsed))
            throw new InvalidOperationException(
                "Ссылка должна быть в формате vless: или trojan:. " +
                "С нестандартными портами используйте «Разобрать и исправить», не системный прокси.");

        progress?.Report("Подготовка компонентов (Xray-core)…");
        // Geo assets must be ready first, because their folder is handed to the Xray process.
        await _geo.EnsureReadyAsync(progress, cancellationToken);

        var geoDir = _geo.GeoDirectory;

        if (mode == VpnMode.SystemProxy)
        {
            // System-proxy mode needs only Xray, listening on the mixed HTTP+SOCKS port.
            var systemXrayConfig = XrayVlessConfigBuilder.Build(
                parsed,
                LocalPort,
                XrayVlessConfigBuilder.LocalInboundKind.Mixed,
                true,
                routingProfile);
            progress?.Report("Запуск Xray-core прокси (VLESS + Reality)…");
            await _xray.StartAsync(systemXrayConfig, geoDir, "COM_CONFIG_FAILED", LocalPort, progress, cancellationToken);
            progress?.Report($"Прокси готов: 127.0.0.1:{LocalPort}");
            return;
        }

        // For TUN modes Xray exposes a SOCKS-only inbound on XraySocksPort, the port the TUN
        // engine below is configured to forward into.
        var xrayConfig = XrayVlessConfigBuilder.Build(
            parsed,
            XraySocksPort,
            XrayVlessConfigBuilder.LocalInboundKind.Socks,
            true,
            routingProfile);
        progress?.Report("Запуск Xray-core прокси (VLESS + Reality)…");
        await _xray.StartAsync(xrayConfig, geoDir, "COM_CONFIG_FAILED", XraySocksPort, progress, cancellationToken);
        progress?.Report("Xray backend готов.");

        // An active per-app filter switches the front end to sing-box reading Xray's SOCKS port,
        // with xray.exe passed to the config builder alongside the filter.
        if (appFilter != null && appFilter.IsActive)
        {
            AppSessionLog.Instance.Info(AppSessionLog.TagVpn,
                $"Per-app filter: {appFilter.Mode}, {appFilter.Apps.Count} app(s): {string.Join(", ", appFilter.Apps)}");

            var singBoxConfig = SingBoxConfigBuilder.BuildTunClientConfigViaLocalSocks(
                "127.0.0.1", XraySocksPort, 9000, routingProfile, appFilter,
                ["xray.exe"]);
            await _singBoxTun.StartAsync(singBoxConfig, progress, cancellationToken);
            return;
        }

        // Without a filter the hev tunnel carries traffic to Xray, and routes for the server host
        // are applied only after the tunnel is up; StopAsync reverts them.
        var tunnelConfig = HevSocks5TunnelConfigBuilder.Build(XraySocksPort, "127.0.0.1", 9000);
        await _tunnel.StartAsync(tunnelConfig, progress, cancellationToken);
        await _tunRoutes.ApplyAsync(parsed.Host, progress, cancellationToken);
    }

    private static bool IsValidVless(string link)
    {
        return Uri.TryCreate(link.Trim(), UriKind.Absolute, out var uri)
               && uri.Scheme.Equals("vless", StringComparison.OrdinalIgnoreCase);
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }
}
