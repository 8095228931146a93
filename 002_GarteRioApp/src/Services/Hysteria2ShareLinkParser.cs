using GarteRio.App.Models;
using JsonSourceGeneration;

namespace GarteRio.App.Services;

public static class Hysteria2ShareLinkParser
{
    public static bool TryParse(string shareLink, out Hysteria2ParsedLink parsed)
    {
        // parsed is given a fresh object before any check, so callers never receive null on
        // failure.
        parsed = new Hysteria2ParsedLink();
        if (string.IsNullOrWhiteSpace(shareLink))
        {
            return false;
        }

        if (!Uri.TryCreate(shareLink.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        var scheme = uri.Scheme.ToLowerInvariant();
        if (scheme is not ("hysteria2" or "hy2"))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(uri.Host))
        {
            return false;
        }

        var query = QueryStringHelper.ParseQuery(uri.Query);
        var obfsPass = QueryStringHelper.GetFirstValue(query, "obfs-password", "obfs_password");
        var obfsType = QueryStringHelper.GetFirstValue(query, "obfs");
        if (string.IsNullOrWhiteSpace(obfsType) && !string.IsNullOrWhiteSpace(obfsPass))
        {
            obfsType = "salamander";
        }

        // User info is unescaped, so "p%40ss" becomes "p@ss"; when it is blank, the auth or
        // password query keys are tried.
        var password = Uri.UnescapeDataString(uri.UserInfo);
        if (string.IsNullOrWhiteSpace(password))
        {
            password = QueryStringHelper.GetFirstValue(query, "auth", "password") ?? string.Empty;
        }

        parsed = new Hysteria2ParsedLink
        {
            Password = password,
            Host = uri.Host,
            Port = uri.Port > 0 ? uri.Port : 443,
            Name = Uri.UnescapeDataString(uri.Fragment.TrimStart('#')),
            Sni = QueryStringHelper.GetFirstValue(query, "sni", "peer"),
            Insecure = QueryStringHelper.IsTrueValue(query, "insecure", "allow_insecure"),
            ObfsType = string.IsNullOrWhiteSpace(obfsType) ? null : obfsType,
            ObfsPassword = obfsPass,
            PortHopping = QueryStringHelper.GetFirstValue(query, "mport"),
            HopInterval = QueryStringHelper.GetFirstValue(query, "hopInterval", "hop_interval"),
            PinSha256 = QueryStringHelper.GetFirstValue(query, "pinSHA256", "pinsha256"),
            UpMbps = ParsePositiveInt(QueryStringHelper.GetFirstValue(query, "upmbps", "up")),
            DownMbps = ParsePositiveInt(QueryStringHelper.GetFirstValue(query, "downmbps", "down"))
        };

        return !string.IsNullOrWhiteSpace(parsed.Password);
    }

    /// <summary>
    /// Non-numeric, zero or negative input gives null, so "up=0" leaves UpMbps unset.
    /// </summary>
    private static int? ParsePositiveInt(string? raw)
        => int.TryParse(raw, out var v) && v > 0 ? v : null;
}
