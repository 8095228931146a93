/*
 * Renders a YAML config for a TUN interface named GarteRioTun with fixed IPv4 and IPv6 addresses,
 * pointing at a SOCKS5 proxy given by host and port.
 */
namespace GarteRio.App.Services;

public static class HevSocks5TunnelConfigBuilder
{
    public static string Build(int socksPort, string socksHost = "127.0.0.1", int mtu = 9000)
    {
        return $@"tunnel:
  name: GarteRioTun
  mtu: {mtu}
  multi-queue: false
  ipv4: 10.70.0.2
  ipv6: fd12:3405:6709::2

socks5:
  port: {socksPort}
  address: {socksHost}
  udp: udp

misc:
  log-level: info
";
    }
}
