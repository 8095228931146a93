using System.Text;
using System.Text.Json;
using GarteRio.App.Models;

namespace GarteRio.App.Services;

/// <summary>vmess:// (v2rayN) base64 JSON parsing.</summary>
public static class VmessShareLinkParser
{
    public static bool TryParse(string shareLink, out VmessParsedLink parsed)
    {
        // Set before any check, so a false result still leaves a non-null object.
        parsed = new VmessParsedLink();
        if (string.IsNullOrWhiteSpace(shareLink))
            return false;

        var trimmed = shareLink.Trim();
        if (!trimmed.StartsWith("vmess://", StringComparison.OrdinalIgnoreCase))
            return false;

        var b64 = trimmed["vmess://".Length..];
        if (string.IsNullOrWhiteSpace(b64))
            return false;

        try
        {
            // The same alphabet mapping and padding as subscription decoding: an 11-character
            // payload gets one '='.
            var normalized = b64.Replace('-', '+').Replace('_', '/');
            var padding = normalized.Length % 4;
            if (padding > 0)
                normalized = normalized.PadRight(normalized.Length + (4 - padding), '=');

            var json = Encoding.UTF8.GetString(Convert.FromBase64String(normalized));
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var host = GetString(root, "add", "Add");
            var uuid = GetString(root, "id", "Id");
            if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(uuid))
                return false;

            // Port may be a JSON number or a numeric string; when it is missing or not numeric,
            // the fallback is 443.
            var port = GetInt(root, "port", 443);
            // If no network key is present, the VLESS default transport constant is used.
            var net = GetString(root, "net", "Net", "network") ?? AppConstants.VlessDefaultTransport;
            var tls = GetString(root, "tls", "Tls");

            // Tls is true only for "tls" or "reality" in any case; a missing or empty value gives
            // false.
            parsed = new VmessParsedLink
            {
                Uuid = uuid,
                Host = host,
                Port = port,
                Name = GetString(root, "ps", "Ps", "remarks") ?? string.Empty,
                Network = net,
                Path = GetString(root, "path", "Path"),
                HostHeader = GetString(root, "host", "Host"),
                Tls = string.Equals(tls, "tls", StringComparison.OrdinalIgnoreCase)
                      || string.Equals(tls, "reality", StringComparison.OrdinalIgnoreCase),
                Sni = GetString(root, "sni", "Sni", "host"),
                AlterId = GetInt(root, "aid", 0),
            };
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns on the first key that exists, even when its value is null or an object, in which
    /// case null comes back without trying later names. Numbers come back as raw text, so a port of
    /// 443 reads as "443".
    /// </summary>
    private static string? GetString(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (element.TryGetProperty(name, out var prop))
            {
                return prop.ValueKind switch
                {
                    JsonValueKind.String => prop.GetString(),
                    JsonValueKind.Number => prop.GetRawText(),
                    _ => null,
                };
            }
        }

        return null;
    }

    private static int GetInt(JsonElement element, string name, int fallback)
    {
        if (!element.TryGetProperty(name, out var prop))
            return fallback;

        return prop.ValueKind switch
        {
            JsonValueKind.Number => prop.GetInt32(),
            JsonValueKind.String when int.TryParse(prop.GetString(), out var value) => value,
            _ => fallback,
        };
    }
}
