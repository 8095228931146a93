using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;

namespace GarteRio.App.Services;

/// <summary>Fetches and parses subscription bodies (multiple vless:// lines).</summary>
public static class VlessSubscriptionService
{
    private const string ApiBaseDefault = "https://panel.example:8000";

    private static HttpClient CreateHttpClient()
    {
        // A 45-second timeout and fixed User-Agent and Accept headers apply to every request on
        // the shared client.
        var http = new HttpClient(AlsatroHttp.CreateDirectHandler())
        {
            Timeout = TimeSpan.FromSeconds(45),
        };
        http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "GarteRio/1.0");
        http.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "text/plain, */*");
        return http;
    }

    public static string? NormalizeSubscriptionUrl(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return null;

        var trimmed = input.Trim();
        // Absolute URLs with other schemes are not accepted here; they fall through to the `sub/`
        // check and end as null.
        if (IsHttpUrl(trimmed))
            return trimmed;

        // Host-relative path: /sub/BASE64 or sub/BASE64
        if (trimmed.StartsWith("/sub/", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("sub/", StringComparison.OrdinalIgnoreCase))
        {
            // For example, "sub/abc" becomes "/sub/abc" and is appended to the base with any
            // trailing slash removed.
            var path = trimmed.StartsWith('/') ? trimmed : "/" + trimmed;
            return ApiBaseDefault.TrimEnd('/') + path;
        }

        return null;
    }

    public static bool IsSubscriptionUrl(string? input)
    {
        return NormalizeSubscriptionUrl(input) is not null;
    }

    private static bool IsHttpUrl(string trimmed)
    {
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var probe))
            return false;
        return probe.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
               probe.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
    }

    private static void AddDeviceHeaders(HttpRequestMessage request)
    {
        // The same device identifier is sent under two header names.
        var hwid = DeviceHwidService.GetOrCreate();
        request.Headers.TryAddWithoutValidation("x-device-id", hwid);
        request.Headers.TryAddWithoutValidation("x-hwid", hwid);
        request.Headers.TryAddWithoutValidation("x-device-os", DevicePlatform.Os);
        request.Headers.TryAddWithoutValidation("x-ver-os", DevicePlatform.OsMajor.ToString());
        request.Headers.TryAddWithoutValidation("x-device-model", DevicePlatform.Model);
    }

    /// <summary>
    /// A match stops at whitespace, angle brackets, a double quote or a backtick, so links embedded
    /// in HTML or quoted text are cut at those characters.
    /// </summary>
    private static readonly Regex VlessLineRegex = new(
        @"vless://[^\s<>""\u0060]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// One static client is reused by every fetch instead of creating a client per call.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();

    public static async Task<IReadOnlyList<string>> FetchVlessUrisAsync(
        string subscriptionUrl,
        CancellationToken cancellationToken = default)
    {
        var normalized = NormalizeSubscriptionUrl(subscriptionUrl)
            ?? throw new InvalidOperationException("Invalid subscription URL.");

        using var request = new HttpRequestMessage(HttpMethod.Get, normalized);
        AddDeviceHeaders(request);

        using var response = await Http.SendAsync(request, cancellationToken);
        // A non-success status throws HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();

        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        return ParseSubscriptionBody(body);
    }

    public static IReadOnlyList<string> ParseSubscriptionBody(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return Array.Empty<string>();

        var normalized = TryDecodeBase64Body(body.Trim());
        var results = new List<string>();
        foreach (var line in normalized.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0)
                continue;

            foreach (Match match in VlessLineRegex.Matches(trimmed))
            {
                var uri = match.Value.Trim();
                // Duplicates are compared ordinally and only the first occurrence is kept; the
                // check scans the list, so cost grows with the square of the link count.
                if (!results.Contains(uri, StringComparer.Ordinal))
                    results.Add(uri);
            }
        }

        return results;
    }

    private static string TryDecodeBase64Body(string body)
    {
        var current = body;
        // There are at most three decode passes. The loop stops early once the validator finds
        // proxy links, or when a pass fails. Text encoded twice needs two passes. If nothing is
        // found after three passes, the last decoded text is returned, and then the regex decides.
        for (var depth = 0; depth < 3; depth++)
        {
            if (ProxyUriValidator.BodyContainsProxyLinks(current))
                return current;

            var decoded = TryDecodeSingleBase64Pass(current);
            if (decoded is null)
                break;
            current = decoded;
        }

        return current;
    }

    private static string? TryDecodeSingleBase64Pass(string trimmed)
    {
        try
        {
            var compact = Regex.Replace(trimmed, @"\s+", string.Empty);
            // Compacted input shorter than 8 characters is treated as not base64.
            if (compact.Length < 8)
                return null;

            // The URL-safe alphabet is mapped to the standard one and the text is padded to a
            // multiple of 4; a length of 10 gives remainder 2, so two '=' are added.
            var normalized = compact.Replace('-', '+').Replace('_', '/');
            var padding = normalized.Length % 4;
            if (padding > 0)
                normalized = normalized.PadRight(normalized.Length + (4 - padding), '=');

            var bytes = Convert.FromBase64String(normalized);
            // Invalid base64 throws FormatException, which is caught and turned into null; invalid
            // UTF-8 bytes are replaced rather than thrown.
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return null;
        }
    }
}
