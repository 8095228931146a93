namespace GarteRio.App.Services;

public static class NetworkToolPaths
{
    /// <summary>The TUN adapter name, the same the hev-socks5-tunnel config gives its adapter.</summary>
    public const string VpnTunInterfaceName = "GarteRioTun";
}
