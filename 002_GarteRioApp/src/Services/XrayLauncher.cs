namespace GarteRio.App.Services;

/// <summary>Names of the files the TUN cores load beside their executable.</summary>
public static class XrayLauncher
{
    /// <summary>The Wintun driver library that sing-box and hev-socks5-tunnel load for the TUN adapter.</summary>
    public const string WintunFileName = "wintun.dll";
}
