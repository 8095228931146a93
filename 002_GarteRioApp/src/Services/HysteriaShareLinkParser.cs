using GarteRio.App.Models;
using JsonSourceGeneration;

namespace GarteRio.App.Services;

public static class HysteriaShareLinkParser
{
    public static bool TryParse(string shareLink, out HysteriaParsedLink parsed)
    {
        parsed = new HysteriaParsedLink();
        if (string.IsNullOrWhiteSpace(shareLink))
        {
            return false;
        }

        if (!Uri.TryCreate(shareLink.Trim(), UriKind.Absolute, out var uri)
            || !uri.Scheme.Equals("hysteria", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(uri.Host))
        {
            return false;
        }

        var query = QueryStringHelper.ParseQuery(uri.Query);
        parsed = new HysteriaParsedLink
        {
            Auth = QueryStringHelper.GetFirstValue(query, "auth") ?? Uri.UnescapeDataString(uri.UserInfo),
            Host = uri.Host,
            Port = uri.Port > 0 ? uri.Port : 443,
            Name = Uri.UnescapeDataString(uri.Fragment.TrimStart('#')),
            Protocol = QueryStringHelper.GetFirstValue(query, "protocol"),
            // obfs names the mode (xplus); the password the engine needs is obfsParam.
            Obfs = QueryStringHelper.GetFirstValue(query, "obfsParam"),
            Sni = QueryStringHelper.GetFirstValue(query, "peer", "sni"),
            Insecure = QueryStringHelper.IsTrueValue(query, "insecure", "allow_insecure"),
            UpMbps = QueryStringHelper.GetFirstValue(query, "upmbps", "up"),
            DownMbps = QueryStringHelper.GetFirstValue(query, "downmbps", "down")
        };

        // A link without auth is rejected even though parsed is already filled.
        return !string.IsNullOrWhiteSpace(parsed.Auth);
    }
}
