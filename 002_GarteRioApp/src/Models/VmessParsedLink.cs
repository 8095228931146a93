/*
 * Defines plain data types: a per-app filter for the VPN, a check target, and the fields read from
 * a VMess link, whose defaults are port 443 and network "tcp".
 */
using System.Collections.Generic;

namespace GarteRio.App.Models;

public sealed record VpnAppFilter(VpnAppFilterMode Mode, IReadOnlyList<string> Apps)
{
    public VpnAppFilterMode Mode { get; init; } = Mode;

    public IReadOnlyList<string> Apps { get; init; } = Apps;

    public static VpnAppFilter None { get; } = new(VpnAppFilterMode.All, System.Array.Empty<string>());

    /// <summary>
    /// The filter is active only when the mode is not All and at least one app is listed; any other
    /// mode with an empty list acts like None.
    /// </summary>
    public bool IsActive => Mode != VpnAppFilterMode.All && Apps.Count > 0;
}

/// <summary>Единица проверки: имя, URL и хост для ping.</summary>
public sealed class ZapretTarget
{
    public required string Name { get; init; }

    public string? Url { get; init; }

    public string? PingHost { get; init; }
}

public sealed class VmessParsedLink
{
    public string Uuid { get; init; } = "";

    public string Host { get; init; } = "";

    public int Port { get; init; } = 443;

    public string Name { get; init; } = "";

    public string Network { get; init; } = "tcp";

    public string? Path { get; init; }

    public string? HostHeader { get; init; }

    public bool Tls { get; init; }

    public string? Sni { get; init; }

    public int AlterId { get; init; }
}
