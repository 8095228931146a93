using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace GarteRio.App.Services;

/// <summary>
/// Port helpers for the local listeners the app starts: the Xray and sing-box inbounds and the
/// Telegram bridge.
/// </summary>
public static class TelegramSocks5ProxyService
{
    /// <summary>
    /// Waits until something listens on the port (on loopback or on every address). Throws
    /// TimeoutException after timeoutMs and OperationCanceledException when cancelled; the callers
    /// turn both into their own error.
    /// </summary>
    public static async Task WaitUntilListeningAsync(int port, int timeoutMs, CancellationToken ct)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        while (!IsListening(port))
        {
            if (Environment.TickCount64 >= deadline)
                throw new TimeoutException($"Порт {port} не открылся за {timeoutMs} мс.");
            await Task.Delay(100, ct);
        }
    }

    /// <summary>
    /// The preferred port when nothing listens on it, else the first such fallback; when all are
    /// taken, a free port the system picks.
    /// </summary>
    public static int FindFreePort(int preferred, int[] fallbacks)
    {
        foreach (var port in fallbacks.Prepend(preferred))
        {
            if (!IsListening(port))
                return port;
        }

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var free = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return free;
    }

    private static bool IsListening(int port) =>
        IPGlobalProperties.GetIPGlobalProperties()
            .GetActiveTcpListeners()
            .Any(endPoint => endPoint.Port == port
                && (IPAddress.IsLoopback(endPoint.Address)
                    || endPoint.Address.Equals(IPAddress.Any)
                    || endPoint.Address.Equals(IPAddress.IPv6Any)));
}
