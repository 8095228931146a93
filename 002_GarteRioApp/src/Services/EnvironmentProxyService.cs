using Microsoft.Win32;

namespace GarteRio.App.Services;

/// <summary>
/// Mirrors the system proxy into this process's environment (HTTP_PROXY, HTTPS_PROXY, ALL_PROXY),
/// which the programs the app starts inherit.
/// </summary>
public static class EnvironmentProxyService
{
    private static readonly string[] Names = ["HTTP_PROXY", "HTTPS_PROXY", "ALL_PROXY"];
    private static readonly object Gate = new();
    private static Dictionary<string, string?>? _saved;

    public static void Apply(string host, int port)
    {
        lock (Gate)
        {
            // The values from before the first Apply are kept, so Restore returns to them.
            _saved ??= Names.ToDictionary(name => name, Environment.GetEnvironmentVariable);
            Environment.SetEnvironmentVariable("HTTP_PROXY", $"http://{host}:{port}");
            Environment.SetEnvironmentVariable("HTTPS_PROXY", $"http://{host}:{port}");
            Environment.SetEnvironmentVariable("ALL_PROXY", $"socks5://{host}:{port}");
        }
    }

    public static void Restore()
    {
        lock (Gate)
        {
            if (_saved is null)
                return;
            foreach (var (name, value) in _saved)
                Environment.SetEnvironmentVariable(name, value);
            _saved = null;
        }
    }

    /// <summary>
    /// Mirrors the proxy Windows has on now: ProxyServer is "host:port", or per scheme
    /// "http=host:port;https=...;socks=...", of which the http entry is taken.
    /// </summary>
    public static void StartSystemProxyMirror()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(WindowsSystemProxyService.RegistryInternetSettingsKeyPathForDiagnostics);
            if (key?.GetValue("ProxyEnable") is not int enabled || enabled == 0)
                return;

            var entry = (key.GetValue("ProxyServer") as string ?? "").Split(';')
                .Select(e => e.Trim())
                .Select(e => e.StartsWith("http=", StringComparison.OrdinalIgnoreCase) ? e[5..] : e)
                .FirstOrDefault(e => e.Length > 0 && !e.Contains('='));
            if (entry is not null
                && Uri.TryCreate(entry.Contains("://") ? entry : "http://" + entry, UriKind.Absolute, out var uri))
            {
                Apply(uri.Host, uri.Port);
            }
        }
        catch
        {
            // No registry to read (or no access): nothing to mirror.
        }
    }
}
