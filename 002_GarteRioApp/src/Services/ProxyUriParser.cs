/*
 * Turns stored proxy profiles into display items for the profile list. ToDisplayItem parses the
 * share link as a URI, uses ApplyFromUri to fill the protocol, host, port and tag fields for each
 * scheme, and then uses ApplyDisplayName to set the name and country fields from the link's
 * fragment. Links that do not parse only get a name, taken from the stored profile name. Both
 * public ResolveDisplayName overloads follow the same order: the URI fragment first, then the raw
 * link.
 */
using GarteRio.App.Models;
using JsonSourceGeneration;

namespace GarteRio.App.Services;

public static class ProxyUriParser
{
    public static ProxyProfileItem ToDisplayItem(VlessProfile profile)
    {
        var item = new ProxyProfileItem
        {
            Id = profile.Id,
            Uri = profile.Uri,
            IsActive = profile.IsActive
        };

        // A link that is not an absolute URI feeds only the stored profile name into the display.
        // Protocol, host, port and tags keep their defaults. A padded vmess link is no valid URI
        // either, but the vmess case reads the link itself, so its bare scheme stands in.
        if (!Uri.TryCreate(profile.Uri, UriKind.Absolute, out var uri)
            && !(VmessShareLinkParser.TryParse(profile.Uri, out _) && Uri.TryCreate("vmess:", UriKind.Absolute, out uri)))
        {
            // Normalize returns a possibly null country code, so the code is stored as "" while
            // the null is passed on to the flag and country-name helpers.
            var (code, name) = ProfileDisplayNameHelper.Normalize(profile.Name);
            item.CountryCode = code ?? "";
            item.CountryName = CountryFlagHelper.GetCountryDisplayName(code);
            item.FlagEmoji = CountryFlagHelper.ToFlagEmoji(code);
            item.Name = name;
            return item;
        }

        // ApplyFromUri must run before ApplyDisplayName; the display step sets only name, country
        // and subtitle, so it does not overwrite the protocol fields.
        ApplyFromUri(item, profile.Uri, uri);
        ApplyDisplayName(item, profile.Uri, uri);
        return item;
    }

    /// <summary>
    /// Only an absolute URI is read for its fragment. Any other link falls back to the stored
    /// profile name.
    /// </summary>
    public static (string? CountryCode, string DisplayName) ResolveDisplayName(VlessProfile profile)
    {
        if (Uri.TryCreate(profile.Uri, UriKind.Absolute, out var uri))
            return ResolveDisplayName(profile.Uri, uri);
        return ProfileDisplayNameHelper.Normalize(profile.Name);
    }

    public static (string? CountryCode, string DisplayName) ResolveDisplayName(string uriString, Uri uri)
    {
        // The fragment is unescaped before it is normalized, so a percent-encoded label such as
        // "%20" becomes a space.
        var fragment = uri.Fragment.TrimStart('#');
        return ProfileDisplayNameHelper.Normalize(!string.IsNullOrWhiteSpace(fragment)
            ? Uri.UnescapeDataString(fragment)
            : uriString);
    }

    private static void ApplyDisplayName(ProxyProfileItem item, string uriString, Uri? uri)
    {
        // With no fragment, the whole link string is normalized as the name.
        var (code, name) = uri != null ? ResolveDisplayName(uriString, uri) : ProfileDisplayNameHelper.Normalize(uriString);
        item.CountryCode = code ?? "";
        item.CountryName = CountryFlagHelper.GetCountryDisplayName(code);
        item.FlagEmoji = CountryFlagHelper.ToFlagEmoji(code);
        item.Name = name;
        item.Subtitle = "";
    }

    /// <summary>
    /// The "hy2" scheme is folded into "hysteria2" before the switch, so both schemes share one
    /// branch and the same upper-cased protocol tag.
    /// </summary>
    private static void ApplyFromUri(ProxyProfileItem item, string uriString, Uri uri)
    {
        var scheme = uri.Scheme.ToLowerInvariant();
        if (scheme == "hy2")
            scheme = "hysteria2";

        item.ProtocolTag = scheme.ToUpperInvariant();

        switch (scheme)
        {
            case "hysteria2":
                item.Host = uri.Host;
                // Uri.Port is -1 for an unknown scheme with no explicit port, so any non-positive
                // value falls back to 443.
                item.Port = uri.Port > 0 ? uri.Port : 443;
                item.TransportTag = "H2";
                var query = QueryStringHelper.ParseQuery(uri.Query);
                // Any "type" value, or a "path" or "host" value, picks the first tag; otherwise
                // the tag is "TLS".
                var hasHint = !string.IsNullOrWhiteSpace(QueryStringHelper.GetFirstValue(query, ["type"]))
                    || !string.IsNullOrWhiteSpace(QueryStringHelper.GetFirstValue(query, ["path", "host"]));
                item.SecurityTag = hasHint ? "ХАБ" : "TLS";
                item.ProtocolEndpointLine = "Hysteria2";
                item.FlowIcon = "NONE";
                break;

            case "trojan":
                item.Host = uri.Host;
                item.Port = uri.Port > 0 ? uri.Port : 443;
                var trojanQuery = QueryStringHelper.ParseQuery(uri.Query);
                item.TransportTag = (QueryStringHelper.GetFirstValue(trojanQuery, ["type"]) ?? "TCP").ToUpperInvariant();
                item.SecurityTag = "TLS";
                item.ProtocolEndpointLine = $"Trojan · {item.TransportTag.ToLowerInvariant()}";
                item.FlowIcon = "NONE";
                break;

            // This branch applies only when the vmess payload decodes. Otherwise a vmess link
            // falls to the default branch and is read as a plain URI.
            case "vmess" when VmessShareLinkParser.TryParse(uriString, out var vmess):
                item.Host = vmess.Host;
                item.Port = vmess.Port;
                item.TransportTag = vmess.Network.ToUpperInvariant();
                item.SecurityTag = vmess.Tls ? "TLS" : "NONE";
                item.ProtocolEndpointLine = $"VMess · {vmess.Network.ToLowerInvariant()}";
                item.FlowIcon = "NONE";
                break;

            case "ss":
                item.Host = uri.Host;
                item.Port = uri.Port > 0 ? uri.Port : 443;
                item.TransportTag = "TCP";
                item.SecurityTag = "TLS";
                item.ProtocolEndpointLine = "Shadowsocks";
                item.FlowIcon = "NONE";
                break;

            default:
                item.Host = uri.Host;
                item.Port = uri.Port > 0 ? uri.Port : 443;
                var defaultTransport = ExtractQueryParam(uri, "type") ?? "TCP";
                var defaultSecurity = ExtractQueryParam(uri, "security") ?? "NONE";
                item.TransportTag = defaultTransport.ToUpperInvariant();
                item.SecurityTag = defaultSecurity.Equals("NONE", StringComparison.OrdinalIgnoreCase)
                    ? "NONE"
                    : defaultSecurity.ToUpperInvariant();
                item.ProtocolEndpointLine = $"{scheme}" + " · " + defaultTransport.ToLowerInvariant();
                item.FlowIcon = FlowIconLabel(ExtractQueryParam(uri, "flow"));
                break;
        }

        // DetailsLine is derived from the tags each branch set, so it must come after the switch.
        item.DetailsLine = CombineTransportTls(item.TransportTag, item.SecurityTag);
    }

    /// <summary>
    /// Keys match case-insensitively and the first match wins. A key without "=" yields "", and a
    /// missing key yields null, which lets callers apply their "??" defaults.
    /// </summary>
    private static string? ExtractQueryParam(Uri uri, string key)
    {
        var query = uri.Query.TrimStart('?');
        if (string.IsNullOrEmpty(query))
            return null;

        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // The limit of 2 keeps any further "=" inside the value, so "a=b=c" yields "b=c" for
            // key "a".
            var parts = pair.Split('=', 2);
            if (parts.Length == 0)
                continue;
            if (!parts[0].Equals(key, StringComparison.OrdinalIgnoreCase))
                continue;
            if (parts.Length == 1)
                return "";
            return Uri.UnescapeDataString(parts[1]);
        }

        return null;
    }

    /// <summary>
    /// Any flow that contains "xtls", in any case, shows the icon; an empty or other flow shows
    /// "NONE".
    /// </summary>
    private static string FlowIconLabel(string? flow)
    {
        if (string.IsNullOrWhiteSpace(flow) || !flow.Contains("xtls", StringComparison.OrdinalIgnoreCase))
            return "NONE";
        return "⚡";
    }

    /// <summary>
    /// A security tag of "NONE" is dropped, so "TCP" with "NONE" gives "TCP", while "WS" with "TLS"
    /// gives "WS · TLS".
    /// </summary>
    private static string CombineTransportTls(string transport, string tls)
    {
        if (tls.Equals("NONE", StringComparison.OrdinalIgnoreCase))
            return transport;
        return transport + " · " + tls;
    }
}
