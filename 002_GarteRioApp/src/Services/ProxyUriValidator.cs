namespace GarteRio.App.Services;

public static class ProxyUriValidator
{
    /// <summary>
    /// Both "hy2" and "hysteria2" are accepted here. The parser maps hy2 onto hysteria2, so both
    /// must stay in step.
    /// </summary>
    public static readonly string[] SupportedSchemes =
    [
        "vless",
        "vmess",
        "ss",
        "hysteria2",
        "hysteria",
        "trojan",
        "hy2"
    ];

    public static bool IsSupportedShareLink(string? uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
            return false;

        // The input is trimmed before parsing, so surrounding whitespace does not reject a link.
        // A padded vmess link ("==" in its base64) is no valid URI; its own parser reads it.
        if (!Uri.TryCreate(uri.Trim(), UriKind.Absolute, out var parsed))
            return VmessShareLinkParser.TryParse(uri, out _);

        return SupportedSchemes.Contains(parsed.Scheme, StringComparer.OrdinalIgnoreCase);
    }

    public static bool IsValidProxyInput(string? input) =>
        IsSupportedShareLink(input) || VlessSubscriptionService.IsSubscriptionUrl(input);

    public static bool BodyContainsProxyLinks(string? body) =>
        SupportedSchemes.Any(scheme =>
            body?.Contains(scheme + "://", StringComparison.OrdinalIgnoreCase) == true);
}
