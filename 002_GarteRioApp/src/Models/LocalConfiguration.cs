using GarteRio.App.Services;

namespace GarteRio.App.Models;

/// <summary>
/// Defaults of the models; the link defaults are the parsers' (AppConstants).
/// </summary>
public static class LocalConfiguration
{
    public const string NetworkDefaultProtocolVless = AppConstants.VlessDefaultTransport;
    public const string NetworkDefaultProtocolVlessSecurity = AppConstants.VlessDefaultSecurity;

    /// <summary>The address the local proxies listen on.</summary>
    public const string NetworkLocalIpAddress = "127.0.0.1";
}
