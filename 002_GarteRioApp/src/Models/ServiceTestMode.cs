namespace GarteRio.App.Models;

/// <summary>
/// Standard is the zero value, so an unset test mode runs the fast probes.
/// </summary>
public enum ServiceTestMode
{
    /// <summary>Platform-oriented allowlist probes (fast).</summary>
    Standard,

    /// <summary>
    /// DPI / network behavior vs public checker hosts — slow when global proxy or VPN is on
    /// because traffic is not “local”.
    /// </summary>
    DpiCheckers
}
