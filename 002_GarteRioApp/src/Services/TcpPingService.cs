using System.Diagnostics;
using System.Net.Sockets;
using GarteRio.Text;

namespace GarteRio.App.Services;

/// <summary>
/// Server latency as the time to open a TCP connection, in the text a server row shows.
/// </summary>
public static class TcpPingService
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Milliseconds plus the unit on success. A failed connect reads as unreachable only when the
    /// server speaks TCP (serverSpeaksTcp, set by the caller for TCP transports); for other
    /// transports a closed TCP port says nothing, so the row keeps the no-data text.
    /// </summary>
    public static async Task<string> PingDisplayAsync(string host, int port, bool serverSpeaksTcp)
    {
        using var client = new TcpClient();
        using var cts = new CancellationTokenSource(Timeout);
        var watch = Stopwatch.StartNew();
        try
        {
            await client.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
            return $"{Math.Max(1, watch.ElapsedMilliseconds)}{StringTable.jsu()}";
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            return serverSpeaksTcp ? StringTable.hdi() : StringTable.gws();
        }
    }
}
