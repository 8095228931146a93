/*
 * Switches the current user's WinINET proxy settings in HKCU to a local SOCKS5 or mixed
 * SOCKS5/HTTP endpoint, and puts the earlier settings back afterwards. Before its first registry
 * write, Enable saves the existing ProxyEnable, AutoDetect, ProxyServer and ProxyOverride values
 * to a JSON snapshot under roaming AppData. Restore writes those values back and deletes the file,
 * so a leftover snapshot marks a session that was never restored, even across a crash. After each
 * change, RefreshWinInetProxy and RefreshWinHttpProxyUi notify WinINET and open windows.
 * IsEnabledByApp is process-wide state that Enable sets only after reading the values back, and
 * that Restore clears.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

namespace GarteRio.App.Services;

/// <summary>
/// Sets the system SOCKS5 proxy (WinINET / Windows proxy settings).
/// </summary>
public static class WindowsSystemProxyService
{
    /// <summary>
    /// Every read and write opens this key under Registry.CurrentUser, so only the current user's
    /// proxy settings change.
    /// </summary>
    private const string RegPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    public const string RegistryInternetSettingsKeyPathForDiagnostics = RegPath;
    /// <summary>
    /// These option codes and message arguments are used only by RefreshWinInetProxy.
    /// </summary>
    private const int InternetOptionSettingsChanged = 39;
    private const int InternetOptionRefresh = 37;
    private const uint HwndBroadcast = 0xffff;
    private const uint WmSettingChange = 0x001A;
    private const uint SmtoAbortIfHung = 0x0002;

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

    [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, string lParam, uint fuFlags, uint uTimeout, out IntPtr lpdwResult);

    /// <summary>
    /// Static and in memory only, so it is false again after a restart; Restore then falls back on
    /// the snapshot file or the registry check to decide whether there is anything to undo.
    /// </summary>
    public static bool IsEnabledByApp { get; private set; }

    /// <summary>
    /// Moves the blocking registry and process work of Restore onto the thread pool.
    /// </summary>
    public static Task RestoreAsync() => Task.Run(Restore);

    /// <summary>
    /// Startup safety net for crashes or Windows power loss. If an app snapshot exists, restore the exact pre-app
    /// proxy state. Otherwise only clear proxy values that clearly point to GarteRio's loopback endpoints, so we
    /// do not erase an unrelated user proxy configuration.
    /// </summary>
    public static void RestoreOnStartup()
    {
        // The environment-level proxy is restored first, whatever the registry checks below find.
        EnvironmentProxyService.Restore();

        if (File.Exists(SnapshotPath))
        {
            // A leftover snapshot means an earlier session never restored; Restore writes the
            // saved values back and deletes the file.
            Restore();
            return;
        }

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegPath, true);
            if (key is null)
                return;

            var currentServer = key.GetValue("ProxyServer") as string ?? "";
            var proxyEnable = ReadInt(key, "ProxyEnable") != 0;
            if (proxyEnable && IsLocalProxyAddress(currentServer))
            {
                key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                key.DeleteValue("ProxyServer", false);
                RefreshWinInetProxy();
            }
            else if (!proxyEnable && IsLocalProxyAddress(currentServer))
            {
                key.DeleteValue("ProxyServer", false);
                RefreshWinInetProxy();
            }

            RefreshWinHttpProxyUi();
        }
        catch
        {
            // Startup cleanup is best-effort.
        }
    }

    public static void EnableSocksProxy(string host, int port) => Enable(host, port, false);
    public static void EnableMixedProxy(string host, int port) => Enable(host, port, true);

    private static void Enable(string host, int port, bool mixed)
    {
        // Runs before any write so the snapshot holds the settings from before the change; a
        // second Enable without a Restore in between keeps the existing file, so the snapshot is
        // never overwritten with this app's own values.
        SaveSnapshotIfMissing();

        using var key = Registry.CurrentUser.OpenSubKey(RegPath, true)
                        ?? throw new InvalidOperationException("Не удалось открыть параметры proxy Windows.");

        key.SetValue("AutoDetect", 1, RegistryValueKind.DWord);
        key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
        key.SetValue("ProxyServer", mixed
            ? $"socks=socks5://{host}:{port};http=http://{host}:{port};https=http://{host}:{port}"
            : $"socks=socks5://{host}:{port}", RegistryValueKind.String);
        key.SetValue("ProxyOverride", LocalAppNetworkBypass.WindowsProxyOverride, RegistryValueKind.String);
        key.SetValue("AutoDetect", 0, RegistryValueKind.DWord);

        RefreshWinInetProxy();
        RefreshWinHttpProxyUi();

        // Reads back through a new handle after the refresh. If ProxyEnable is 0 or ProxyServer
        // lacks host:port, IsEnabledByApp stays false and an exception is thrown; the snapshot
        // file stays in place for a later Restore.
        using var readKey = Registry.CurrentUser.OpenSubKey(RegPath);
        var proxyEnable = readKey is not null && ReadInt(readKey, "ProxyEnable") != 0;
        var server = readKey?.GetValue("ProxyServer") as string ?? "";
        if (!proxyEnable || !server.Contains($"{host}:{port}", StringComparison.OrdinalIgnoreCase))
        {
            IsEnabledByApp = false;
            throw new InvalidOperationException(
                $"Не удалось установить proxy Windows ({host}:{port})." + " Проверьте параметры proxy Windows.");
        }

        IsEnabledByApp = true;
        // Environment proxy settings are applied only in mixed mode.
        if (mixed)
            EnvironmentProxyService.Apply(host, port);

        AppSessionLog.Instance.Info("Proxy", $"Системный {(mixed ? "mixed" : "SOCKS5")} proxy ON: {host}:{port}");
    }

    public static void Restore()
    {
        EnvironmentProxyService.Restore();

        // Returns before any refresh or log entry when this process did not enable the proxy, no
        // snapshot exists, and the registry shows no enabled local proxy.
        if (!IsEnabledByApp && !File.Exists(SnapshotPath) && !IsAppLocalProxyConfigured())
            return;

        try
        {
            if (File.Exists(SnapshotPath))
            {
                // If the key cannot be opened or the JSON deserializes to null, no values are
                // written, but the snapshot is still deleted below.
                var snapshot = JsonSerializer.Deserialize<ProxySnapshot>(File.ReadAllText(SnapshotPath));
                using var key = Registry.CurrentUser.OpenSubKey(RegPath, true);
                if (key is not null && snapshot is not null)
                {
                    key.SetValue("ProxyEnable", snapshot.ProxyEnable ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue("AutoDetect", snapshot.AutoDetect ? 1 : 0, RegistryValueKind.DWord);
                    // Null in the snapshot means the value did not exist before, so it is deleted
                    // rather than written as an empty string.
                    if (snapshot.ProxyServer is not null)
                        key.SetValue("ProxyServer", snapshot.ProxyServer, RegistryValueKind.String);
                    else
                        key.DeleteValue("ProxyServer", false);

                    if (snapshot.ProxyOverride is not null)
                        key.SetValue("ProxyOverride", snapshot.ProxyOverride, RegistryValueKind.String);
                    else
                        key.DeleteValue("ProxyOverride", false);
                }

                File.Delete(SnapshotPath);
                return;
            }

            // Без снимка только выключаем ProxyEnable, ProxyServer остаётся как есть.
            using var appKey = Registry.CurrentUser.OpenSubKey(RegPath, true);
            if (appKey is null)
                return;
            appKey.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
        }
        finally
        {
            // Runs on every exit from the try, including the early returns and exceptions, so
            // WinINET is notified and IsEnabledByApp is cleared.
            RefreshWinInetProxy();
            RefreshWinHttpProxyUi();
            IsEnabledByApp = false;
            AppSessionLog.Instance.Info("Proxy", "Системный proxy восстановлен.");
        }
    }

    /// <summary>True, если в HKCU всё ещё указан наш локальный прокси с ProxyEnable=1.</summary>
    private static bool IsAppLocalProxyConfigured()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegPath);
            if (key is null)
                return false;

            var enable = ReadInt(key, "ProxyEnable");
            if (enable == 0)
                return false;

            var server = key.GetValue("ProxyServer") as string ?? "";
            return IsLocalProxyAddress(server);
        }
        catch
        {
            // Any registry error counts as "not configured", so Restore then returns early.
            return false;
        }
    }

    internal static bool IsLocalProxyAddress(string server)
    {
        return server.StartsWith("socks=socks5://127.0.0.1:", StringComparison.OrdinalIgnoreCase)
            || server.StartsWith("127.0.0.1:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Missing string values are stored as null, so Restore can delete them instead of writing
    /// empty strings. If the key cannot be opened, no snapshot is saved.
    /// </summary>
    private static void SaveSnapshotIfMissing()
    {
        if (File.Exists(SnapshotPath))
            return;

        using var key = Registry.CurrentUser.OpenSubKey(RegPath);
        if (key is null)
            return;

        var snapshot = new ProxySnapshot
        {
            ProxyEnable = ReadInt(key, "ProxyEnable") != 0,
            AutoDetect = ReadInt(key, "AutoDetect") != 0,
            ProxyServer = key.GetValue("ProxyServer") as string,
            ProxyOverride = key.GetValue("ProxyOverride") as string
        };

        // Creates the app's AppData folder on first use.
        Directory.CreateDirectory(Path.GetDirectoryName(SnapshotPath)!);
        File.WriteAllText(SnapshotPath, JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// DWORD values come back as int. A binary value of at least four bytes is read from its first
    /// four bytes in machine byte order. Anything else, including a missing value, counts as 0.
    /// </summary>
    private static int ReadInt(RegistryKey key, string name)
    {
        return key.GetValue(name) switch
        {
            int value => value,
            byte[] bytes when bytes.Length >= 4 => BitConverter.ToInt32(bytes, 0),
            _ => 0
        };
    }

    /// <summary>Notify WinINET and top-level windows that proxy settings changed.</summary>
    private static void RefreshWinInetProxy()
    {
        // Settings-changed followed by refresh makes WinINET reload the registry values.
        InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0);
        InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);

        // Broadcasts WM_SETTINGCHANGE twice, once naming the key path and once naming ProxyEnable.
        // Abort-if-hung and a 50 ms timeout keep an unresponsive window from stalling the call for
        // long.
        SendMessageTimeout(
            new IntPtr(HwndBroadcast),
            WmSettingChange,
            IntPtr.Zero,
            "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings",
            SmtoAbortIfHung,
            50,
            out _);

        SendMessageTimeout(
            new IntPtr(HwndBroadcast),
            WmSettingChange,
            IntPtr.Zero,
            "ProxyEnable",
            SmtoAbortIfHung,
            50,
            out _);
    }

    private static void RefreshWinHttpProxyUi()
    {
        try
        {
            // Any start failure is swallowed, so the applet launch can never make Enable or
            // Restore fail.
            Process.Start(new ProcessStartInfo
            {
                FileName = "inetcpl.cpl",
                Arguments = ",4",
                CreateNoWindow = true,
                UseShellExecute = false
            });
        }
        catch
        {
            // Best effort only.
        }
    }

    /// <summary>
    /// Enable, Restore and RestoreOnStartup all test for the presence of this file.
    /// </summary>
    private static readonly string SnapshotPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        AlsatroBranding.FolderName,
        "windows-proxy-snapshot.json");

    /// <summary>
    /// Nullable strings let the snapshot tell a registry value that was absent from one that was
    /// empty.
    /// </summary>
    private sealed class ProxySnapshot
    {
        public bool ProxyEnable { get; set; }
        public bool AutoDetect { get; set; }
        public string? ProxyServer { get; set; }
        public string? ProxyOverride { get; set; }
    }
}
