/*
 * Sets up and tears down Windows routes for a tunnel session by running route.exe. ApplyAsync
 * resolves the server host to IPv4 addresses, routes each one through the detected upstream
 * gateway, waits for the tunnel link, and then adds two half-default routes through TunGateway.
 * Revert removes those routes. The lock-guarded _applied flag and server IP list are shared state,
 * so only one apply cycle is active at a time, and Revert must follow ApplyAsync to undo it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using GarteRio.Text;

namespace GarteRio.App.Services;

public sealed class TunRouteManager
{
    private readonly object _gate = new();
    /// <summary>
    /// Holds the server IPs routed by the current cycle; Revert reads this list to delete each
    /// matching /32 route.
    /// </summary>
    private readonly List<string> _serverHostIps = [];
    private string? _upstreamGw;
    private bool _applied;

    /// <summary>
    /// Next hop of the tunnel adapter, its own address (ipv4 in HevSocks5TunnelConfigBuilder); both
    /// half-default routes point here.
    /// </summary>
    private const string TunGateway = "10.70.0.2";
    /// <summary>
    /// Route metric passed with every route that ApplyAsync adds.
    /// </summary>
    private const int Metric = 3;

    public async Task ApplyAsync(string serverHost, IProgress<string>? progress, CancellationToken ct = default)
    {
        // Resolution runs before the lock. A failed lookup gives an empty list, so no host routes
        // are added, but the cycle still goes on.
        var resolved = await ResolveARecordsAsync(serverHost, ct);
        var gw = DetectUpstreamGateway();
        // Without an IPv4 upstream gateway nothing is changed and _applied stays false, so a later
        // call can retry.
        if (gw is null)
        {
            AppSessionLog.Instance.Warn(StringTable.TunRouteSectionName(), StringTable.Get("str_0220"));
            return;
        }

        string[] targets;
        lock (_gate)
        {
            // A second call while a cycle is applied returns here without adding any routes.
            if (_applied) return;
            _upstreamGw = gw;
            _serverHostIps.Clear();
            _serverHostIps.AddRange(resolved.Select(ip => ip.ToString()));
            _applied = true;
            // The array snapshot lets route.exe run outside the lock.
            targets = _serverHostIps.ToArray();
        }

        // Server addresses are routed through the physical gateway first, so traffic to the server
        // keeps leaving that way once the half-default routes exist.
        foreach (var ip in targets)
            RunRoute(StringTable.Get("str_0221") + ip + StringTable.Get("str_0222") + gw + StringTable.Get("str_0223") + Metric);

        // Polls for at most about 5 seconds (20 checks, 250 ms apart) and continues even on
        // timeout. Cancellation throws out of ApplyAsync, leaving the host routes in place and
        // _applied true, so Revert can still clean up.
        await WaitForTunnelLinkAsync(ct);

        // A Revert during the wait has already cleared the state, so the catch-all routes are added
        // under the lock only while this cycle is still applied; Revert then removes them.
        lock (_gate)
        {
            if (!_applied) return;
            RunRoute($"{StringTable.Get("str_0027")}{TunGateway}{StringTable.Get("str_0223")}{Metric}");
            RunRoute($"{StringTable.Get("str_0224")}{TunGateway}{StringTable.Get("str_0223")}{Metric}");
        }
        progress?.Report(StringTable.Get("str_0225"));
        AppSessionLog.Instance.Info(StringTable.TunRouteSectionName(), StringTable.Get("str_0226") + string.Join(", ", targets) + StringTable.Get("str_0227") + gw + StringTable.Get("str_0228") + TunGateway + StringTable.Get("str_0081"));
    }

    public void Revert()
    {
        string[] targets;
        lock (_gate)
        {
            if (!_applied) return;
            targets = _serverHostIps.ToArray();
            _serverHostIps.Clear();
            _applied = false;
        }

        // Removal runs outside the lock from the snapshot. Exit codes are not checked and start
        // failures are only logged, so Revert always reaches the end.
        RunRoute(StringTable.Get("str_0071") + "0.0.0.0/1");
        RunRoute(StringTable.Get("str_0071") + "128.0.0.0/1");
        foreach (var ip in targets)
            RunRoute(StringTable.Get("str_0071") + ip + "/32");
    }

    private static async Task<List<IPAddress>> ResolveARecordsAsync(string host, CancellationToken ct)
    {
        // An IP literal is used as it is, even when it is IPv6.
        if (IPAddress.TryParse(host, out var literal))
            return [literal];

        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host, ct);
            var v4 = addresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList();
            return v4.Count > 0 ? v4 : [];
        }
        catch
        {
            // Any lookup error, cancellation included, yields an empty list instead of throwing.
            return [];
        }
    }

    private static string? DetectUpstreamGateway()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && !n.Name.Contains(StringTable.Get("str_0229"), StringComparison.OrdinalIgnoreCase))
            .SelectMany(n => n.GetIPProperties().GatewayAddresses)
            .Select(g => g.Address)
            .Where(a => a != null
                        && a.AddressFamily == AddressFamily.InterNetwork
                        && !a.Equals(IPAddress.Any)
                        && !a.ToString().StartsWith(StringTable.Get("str_0148")))
            .Select(a => a.ToString())
            .FirstOrDefault();
    }

    private static async Task WaitForTunnelLinkAsync(CancellationToken ct)
    {
        for (var attempt = 0; attempt < 20; attempt++)
        {
            if (IsTunnelLinkUp()) return;
            await Task.Delay(250, ct);
        }
    }

    private static bool IsTunnelLinkUp()
    {
        // The link counts as up when any up adapter has a unicast address starting with the same
        // table prefix that DetectUpstreamGateway excludes.
        return NetworkInterface.GetAllNetworkInterfaces()
            .Any(n => n.OperationalStatus == OperationalStatus.Up
                      && n.GetIPProperties().UnicastAddresses
                          .Any(a => a.Address.ToString().StartsWith(StringTable.Get("str_0148"))));
    }

    private static void RunRoute(string args) => RunRoute("route.exe", args);

    private static void RunRoute(string exe, string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                Arguments = args,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // Waits up to 5 seconds per command, and the process exit code is never read.
            p?.WaitForExit(5_000);
        }
        catch (Exception ex)
        {
            AppSessionLog.Instance.Warn(StringTable.TunRouteSectionName(), exe + StringTable.Get("str_0234") + args + StringTable.Get("str_0235") + ex.Message);
        }
    }
}
