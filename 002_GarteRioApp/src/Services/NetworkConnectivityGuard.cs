using System.Net.Http;

namespace GarteRio.App.Services;

/// <summary>After failed manual-proxy attempts, clear WinINET / service proxy so HTTPS works again.</summary>
public static class NetworkConnectivityGuard
{
    public static void RepairLocalNetworkStack()
    {
        try
        {
            WindowsSystemProxyService.RestoreOnStartup();
            WindowsSystemProxyService.Restore();
        }
        catch (Exception ex)
        {
            AppSessionLog.Instance.Exception("network-repair", ex, "after manual proxy attempts");
        }
    }

    /// <summary>
    /// TaskCanceledException also covers HttpClient timeouts, so a cancellation counts as repairable
    /// too; ExecuteWithNetworkRepairAsync leaves out the caller's own.
    /// </summary>
    public static bool IsRepairableNetworkFault(Exception ex)
        => ex is HttpRequestException or TaskCanceledException;

    public static async Task<bool> CanReachApiAsync(string baseUrl, CancellationToken ct = default)
    {
        try
        {
            using var http = AlsatroHttp.CreateDirect(TimeSpan.FromSeconds(12));
            using var response = await http.GetAsync(baseUrl.TrimEnd('/') + AlsatroApi.PublicDnsConfigPath, ct);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            // Any failure, including cancellation, is reported as unreachable rather than thrown.
            return false;
        }
    }

    /// <summary>
    /// Retries exactly once after a repair. A second network fault, a cancellation by the caller's
    /// token or any other exception reaches the caller.
    /// </summary>
    public static async Task<T> ExecuteWithNetworkRepairAsync<T>(
        Func<CancellationToken, Task<T>> action,
        CancellationToken ct = default)
    {
        try
        {
            return await action(ct);
        }
        catch (Exception ex) when (IsRepairableNetworkFault(ex) && !ct.IsCancellationRequested)
        {
            // Proxy settings are reset before the retry, so the retry can reach the network
            // directly.
            RepairLocalNetworkStack();
            return await action(ct);
        }
    }
}
