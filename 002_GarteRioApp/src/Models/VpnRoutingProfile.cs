namespace GarteRio.App.Models;

/// <summary>
/// VPN routing profile. Controls which destinations are routed through VLESS tunnel
/// and which pass through direct (bypass VPN).
/// </summary>
public enum VpnRoutingProfile
{
    /// <summary>
    /// Everything is routed through the VPN tunnel, except private/local networks
    /// and optional user-defined exclusions.
    /// </summary>
    GlobalProxy,

    /// <summary>
    /// Only traffic to an explicit Russia-services allowlist is routed via VPN;
    /// everything else goes direct.
    /// </summary>
    RussiaServices
}
