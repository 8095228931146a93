/*
 * Parses a share link into a TrojanParsedLink. It returns false with an empty result when the text
 * is blank, is not an absolute URI, has a different scheme, or lacks user info or host.
 */
using GarteRio.App.Models;
using GarteRio.Text;
using JsonSourceGeneration;

namespace GarteRio.App.Services;

public static class TrojanShareLinkParser
{
    public static bool TryParse(string? shareLink, out TrojanParsedLink parsed)
    {
        // Assigned up front, so callers receive a non-null object even when parsing fails.
        parsed = new TrojanParsedLink();
        if (string.IsNullOrWhiteSpace(shareLink) ||
            !Uri.TryCreate(shareLink.Trim(), UriKind.Absolute, out var uri) ||
            !uri.Scheme.Equals(StringTable.iwr(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(uri.UserInfo) || string.IsNullOrWhiteSpace(uri.Host))
        {
            return false;
        }

        var query = QueryStringHelper.ParseQuery(uri.Query);
        // Password and name are percent-decoded, and the name comes from the fragment without its
        // leading '#'. Without an explicit port, Uri reports -1 for this scheme, so Port becomes
        // 443. SNI takes the first value found under two query keys.
        parsed = new TrojanParsedLink
        {
            Password = Uri.UnescapeDataString(uri.UserInfo),
            Host = uri.Host,
            Port = uri.Port > 0 ? uri.Port : 443,
            Name = Uri.UnescapeDataString(uri.Fragment.TrimStart('#')),
            Sni = QueryStringHelper.GetFirstValue(
                query,
                new[] { StringTable.iss(), StringTable.ist() }),
            Insecure = QueryStringHelper.IsTrueValue(
                query,
                new[] { StringTable.isv(), StringTable.isu() }),
            Alpn = QueryStringHelper.GetFirstValue(
                query,
                new[] { StringTable.jgy() }),
            Fingerprint = QueryStringHelper.GetFirstValue(
                query,
                new[] { StringTable.jil() }),
        };
        return true;
    }
}
