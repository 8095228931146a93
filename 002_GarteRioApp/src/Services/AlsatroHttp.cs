/*
 * Builds HttpClients that bypass any proxy and open TCP connections through a custom callback. The
 * callback resolves the host, and OrderAddresses puts the IPv4 addresses before the IPv6 ones. The
 * callback then tries each address with a five-second limit until one connects. For hosts ending
 * in a configured suffix, a fixed address joins the IPv4 group, so a connection can still be made
 * when DNS fails or returns other addresses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using GarteRio.Text;

namespace GarteRio.App.Services;

public static class AlsatroHttp
{
    private static readonly IPAddress AlsatroIpv4 = IPAddress.Parse(StringTable.hsp());

    public static HttpMessageHandler CreateDirectHandler()
    {
        return new SocketsHttpHandler
        {
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(30),
            ConnectCallback = ConnectDirectAsync
        };
    }

    public static HttpClient CreateDirect(TimeSpan timeout)
    {
        return new HttpClient(CreateDirectHandler()) { Timeout = timeout };
    }

    internal static IEnumerable<IPAddress> OrderAddresses(string host, IEnumerable<IPAddress> addresses)
    {
        var resolved = addresses.ToList();
        var ipv4 = resolved.Where(address => address.AddressFamily == AddressFamily.InterNetwork).ToList();
        // Example: for a matching host, resolved [v6 A, v4 B] gives [B, fixed, A]; if DNS failed,
        // the result is just [fixed].
        if (host.EndsWith(StringTable.hns(), StringComparison.OrdinalIgnoreCase) && !ipv4.Contains(AlsatroIpv4))
        {
            ipv4.Add(AlsatroIpv4);
        }

        ipv4.AddRange(resolved.Where(address => address.AddressFamily == AddressFamily.InterNetworkV6));
        return ipv4;
    }

    private static async ValueTask<Stream> ConnectDirectAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        var host = context.DnsEndPoint.Host;
        IPAddress[] addresses;
        try { addresses = await Dns.GetHostAddressesAsync(host, cancellationToken); }
        catch (SocketException) { addresses = Array.Empty<IPAddress>(); }
        Exception? lastError = null;
        foreach (var address in OrderAddresses(host, addresses))
        {
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                using var connectCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                connectCancellation.CancelAfter(TimeSpan.FromSeconds(5));
                await socket.ConnectAsync(address, context.DnsEndPoint.Port, connectCancellation.Token);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (Exception error) when (!cancellationToken.IsCancellationRequested)
            {
                socket.Dispose();
                lastError = error;
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }
        // Reached when every candidate failed or none existed; in the second case the inner
        // exception is null.
        throw new HttpRequestException(
            StringTable.kbl() + host,
            lastError);
    }
}
