namespace GarteRio.App.Services;

/// <summary>
/// The account API's base address: the setting when it holds an absolute http(s) URL, else the
/// built-in default. Plain http is accepted so a local server (http://127.0.0.1:port) can be used.
/// </summary>
public static class ApiDefaults
{
    public const string BaseUrl = "https://api.example";

    public static string ResolveBaseUrl(string? raw)
    {
        var value = raw?.Trim();
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            ? value!.TrimEnd('/')
            : BaseUrl;
    }

    /// <summary>
    /// Only an absolute https link is handed to the browser as a payment page.
    /// </summary>
    public static bool TryGetSafePaymentUrl(string? url, out string safeUrl)
    {
        safeUrl = string.Empty;
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return false;
        safeUrl = uri.AbsoluteUri;
        return true;
    }
}

public static class AlsatroEndpoints
{
    public const string ConfigFileDescription = "settings.json (AlsatroApiBaseUrl)";
}

public static class AlsatroAudit
{
    public const string UserAgent = "GarteRio/1.0";
}

public static class AlsatroApi
{
    /// <summary>Public path that answers without sign-in; any success means the API is reachable.</summary>
    public const string PublicDnsConfigPath = "/hub/public/dns-config";
}
