using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using GarteRio.App.Models;
using JsonSourceGeneration;

namespace GarteRio.App.Services;

/// <summary>vless:// share link parsing.</summary>
public static class VlessShareLinkParser
{
    public static bool TryParse(string shareLink, out VlessParsedLink parsed)
    {
        // Set before any check, so callers get a non-null object even when the result is false.
        parsed = new VlessParsedLink();
        if (string.IsNullOrWhiteSpace(shareLink))
            return false;

        if (!Uri.TryCreate(shareLink.Trim(), UriKind.Absolute, out var uri))
            return false;
        if (!uri.Scheme.Equals("vless", StringComparison.OrdinalIgnoreCase))
            return false;

        var uuid = uri.UserInfo;
        if (string.IsNullOrWhiteSpace(uuid) || string.IsNullOrWhiteSpace(uri.Host))
            return false;

        var query = QueryStringHelper.ParseQuery(uri.Query);
        parsed = new VlessParsedLink
        {
            Uuid = uuid,
            Host = uri.Host,
            Port = uri.Port > 0 ? uri.Port : 443,
            Name = Uri.UnescapeDataString(uri.Fragment.TrimStart('#')),
            Transport = QueryStringHelper.GetFirstValue(query, "type") ?? AppConstants.VlessDefaultTransport,
            Security = QueryStringHelper.GetFirstValue(query, "security") ?? AppConstants.VlessDefaultSecurity,
            Flow = QueryStringHelper.GetFirstValue(query, "flow"),
            Sni = QueryStringHelper.GetFirstValue(query, "sni", "host"),
            Fingerprint = QueryStringHelper.GetFirstValue(query, "fp") ?? AppConstants.VlessDefaultFingerprint,
            PublicKey = QueryStringHelper.GetFirstValue(query, "pbk"),
            ShortId = QueryStringHelper.GetFirstValue(query, "sid"),
            Path = QueryStringHelper.GetFirstValue(query, "path"),
            HostHeader = QueryStringHelper.GetFirstValue(query, "host"),
            Alpn = QueryStringHelper.GetFirstValue(query, "alpn"),
            Mode = QueryStringHelper.GetFirstValue(query, "mode"),
            Extra = QueryStringHelper.GetFirstValue(query, "extra"),
        };
        return true;
    }
}
