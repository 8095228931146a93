/*
 * Runs one proxy diagnostic pass and writes every result into the shared session log. RunFullAsync
 * is the only entry point and calls the private helpers in a fixed order: registry snapshot,
 * process checks, settings, port probe, the proxied trace, the sing-box log tail, and finally the
 * direct and proxied trace requests. Each helper catches its own exceptions, cancellation
 * included, and logs them, so a failing check does not stop the ones after it. The only shared
 * state is the static DirectHttp client and AppSessionLog.Instance.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using GarteRio.App.Models;
using Microsoft.Win32;

namespace GarteRio.App.Services;

/// <summary>
/// Диагностика прокси: системный прокси, процессы, Clash API, сетевые проверки.
/// </summary>
public static class ProxyDiagnosticsService
{
    /// <summary>
    /// Shared client for the direct trace request: no proxy, not even the system one, 12-second
    /// timeout, created once and reused across runs instead of being built per call.
    /// </summary>
    private static readonly HttpClient DirectHttp = new(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(12) };

    public static async Task RunFullAsync(
        bool proxyEnabled,
        bool proxyRunning,
        int localPort,
        string? singBoxLogPath,
        CancellationToken cancellationToken = default)
    {
        // Every step below writes into this one log instance, so the order of the calls is the
        // order of the lines in the session log.
        var log = AppSessionLog.Instance;
        log.Info(Tr.DiagLog.ProxyCategory, Tr.DiagLog.DiagSessionStart);
        ReadSystemProxyFromRegistry(log);
        LogRunningProcess(Tr.DiagLog.ProcSingBox, log);
        // The second check passes a separate process name because its friendly label differs from
        // the executable name that gets looked up.
        LogRunningProcess(Tr.DiagLog.ProcAlsatroBypass, log, Tr.DiagLog.ProcAlsatroBypassName);

        log.Info(Tr.DiagLog.ProxyCategory, Tr.DiagLog.SettingsLog(proxyEnabled, proxyRunning, localPort));

        // The port probe and the proxied request only run when the core is reported running. When
        // the proxy is only switched on, a warning is logged instead.
        if (proxyRunning)
        {
            // A successful TCP connect only shows that something listens on the loopback port. The
            // boolean result just picks which of the two messages is logged.
            var portOpen = await CanConnectAsync("127.0.0.1", localPort, cancellationToken);
            log.Info(
                Tr.DiagLog.ProxyCategory,
                portOpen
                    ? Tr.DiagLog.ClashApiOk(localPort)
                    : Tr.DiagLog.ClashApiFail(localPort));
            await TryWriteSingBoxJournalAsync(localPort, log, cancellationToken);
        }
        else if (proxyEnabled)
        {
            log.Warn(Tr.DiagLog.ProxyCategory, Tr.DiagLog.ToggleOnCoreNotRunning);
        }

        // The log tail is skipped silently when no path is given or the file does not exist, so a
        // missing log adds no line.
        if (!string.IsNullOrEmpty(singBoxLogPath) && File.Exists(singBoxLogPath))
        {
            log.Info(Tr.DiagLog.ProxyCategory, Tr.DiagLog.LogsSingBoxBlock + singBoxLogPath + Tr.DiagLog.LogsSingBoxTick);
            try
            {
                var tail = await ReadLastLinesAsync(singBoxLogPath, 40, cancellationToken);
                log.AppendExternal(Tr.DiagLog.ProcSingBox, tail);
            }
            catch (Exception ex)
            {
                log.Exception(Tr.DiagLog.ProxyCategory, ex, Tr.DiagLog.LogsSingBoxReadFail);
            }
        }

        // With proxyRunning true, the trace URL is requested through the local port twice: once in
        // TryWriteSingBoxJournalAsync and once inside this call. The two results are logged under
        // different messages.
        await TryCloudflareTraceAsync(
                proxyRunning,
                localPort,
                log,
                cancellationToken);

        log.Info(Tr.DiagLog.ProxyCategory, Tr.DiagLog.ComponentHostCubeCurrent + localPort.ToString() + Tr.DiagLog.ComponentHostCubeClosing);
        log.Info(Tr.DiagLog.ProxyCategory, Tr.DiagLog.SessionLogFooter);
    }

    private static void ReadSystemProxyFromRegistry(AppSessionLog log)
    {
        try
        {
            // OpenSubKey without a writable flag opens the key read-only. It returns null when the
            // key is absent, which leads to the warning branch.
            using var key = Registry.CurrentUser.OpenSubKey(WindowsSystemProxyService.RegistryInternetSettingsKeyPathForDiagnostics);
            if (key == null)
            {
                log.Warn(Tr.DiagLog.ProxyCategory, Tr.DiagLog.SysProxyRegistryNothing);
                return;
            }

            // ProxyEnable is passed on as the raw registry object, possibly null. A missing or
            // non-string ProxyServer becomes the dash placeholder.
            var enabled = key.GetValue(Tr.DiagLog.RegistryProxyEnable);
            var server = key.GetValue(Tr.DiagLog.RegistryProxyServer) as string ?? Tr.DiagLog.DiagDash;
            // When ProxyOverride is missing, the app's own default override list is logged in its
            // place, so this line may not reflect the registry.
            var bypass = key.GetValue(Tr.DiagLog.RegistryProxyOverride) as string ?? LocalAppNetworkBypass.WindowsProxyOverride;

            log.Info(Tr.DiagLog.ProxyCategory, Tr.DiagLog.RegSnapshotLine(enabled, server));
            if (!string.IsNullOrWhiteSpace(bypass))
            {
                log.Info(Tr.DiagLog.ProxyCategory, Tr.DiagLog.RegBypassLine + bypass);
            }

            // This reports the app's in-memory flag, not the registry, so the two can disagree.
            log.Info(
                Tr.DiagLog.ProxyCategory,
                WindowsSystemProxyService.IsEnabledByApp
                    ? Tr.DiagLog.RegMemoryAlsatroYes
                    : Tr.DiagLog.RegMemoryAlsatroNo);
        }
        catch (Exception ex)
        {
            log.Exception(Tr.DiagLog.ProxyCategory, ex, Tr.DiagLog.RegReadFail);
        }
    }

    private static void LogRunningProcess(string friendlyName, AppSessionLog log, string? processName = null)
    {
        try
        {
            // When processName is null, the friendly label doubles as the process name to look up.
            var name = processName ?? friendlyName;
            var procs = Process.GetProcessesByName(name);
            if (procs.Length == 0)
            {
                log.Info(Tr.DiagLog.ProxyCategory, Tr.DiagLog.ProcLinePrefix + friendlyName + Tr.DiagLog.ProcNotRunningTickPrefix);
                return;
            }

            foreach (var p in procs)
            {
                log.Info(Tr.DiagLog.ProxyCategory, Tr.DiagLog.ProcLinePrefix + friendlyName + Tr.DiagLog.ProcRunningTickMid + p.Id);
                // Each Process object is disposed right after its Id is logged.
                p.Dispose();
            }
        }
        catch (Exception ex)
        {
            log.Exception(Tr.DiagLog.ProxyCategory, ex, Tr.DiagLog.ProcLinePrefix + friendlyName);
        }
    }

    private static async Task<bool> CanConnectAsync(string host, int port, CancellationToken cancellationToken)
    {
        try
        {
            using var client = new System.Net.Sockets.TcpClient();
            await client.ConnectAsync(host, port, cancellationToken);
            return true;
        }
        catch
        {
            // Any failure, including a refused connection or cancellation, is reported as false
            // rather than thrown.
            return false;
        }
    }

    private static async Task<string> ReadLastLinesAsync(string path, int lineCount, CancellationToken cancellationToken)
    {
        var tail = new Queue<string>();
        await foreach (var line in File.ReadLinesAsync(path, cancellationToken))
        {
            tail.Enqueue(line);
            while (tail.Count > lineCount)
            {
                tail.Dequeue();
            }
        }

        return string.Join(Environment.NewLine, tail);
    }

    private static async Task TryCloudflareTraceAsync(
        bool viaProxy,
        int port,
        AppSessionLog log,
        CancellationToken cancellationToken)
    {
        try
        {
            // The status code is not checked, so an error page body is logged as if it were trace
            // output.
            using var resp = await DirectHttp.GetAsync(Tr.DiagLog.CloudflareTraceUrl, cancellationToken);
            var body = (await resp.Content.ReadAsStringAsync(cancellationToken)).Trim();
            log.Info(Tr.DiagLog.ProxyCategory, Tr.DiagLog.CdnTraceDirectPrefix + body);
        }
        catch (Exception ex)
        {
            log.Warn(Tr.DiagLog.ProxyCategory, Tr.DiagLog.CdnTraceDirectFail + ex.Message);
        }

        // The second, proxied request only runs when the caller reports the core as running.
        if (!viaProxy)
        {
            return;
        }

        try
        {
            // The handler and client are built per call because the proxy address depends on the
            // port. The port number is appended to the configured URL prefix, and both objects are
            // disposed when the method ends.
            using var handler = new HttpClientHandler
            {
                Proxy = new System.Net.WebProxy(Tr.DiagLog.HttpLocalSocksUrl + port),
                UseProxy = true,
            };
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
            using var resp = await http.GetAsync(
                    Tr.DiagLog.CloudflareTraceUrl,
                    cancellationToken);
            var body = (await resp.Content.ReadAsStringAsync(cancellationToken)).Trim();
            log.Info(
                Tr.DiagLog.ProxyCategory,
                Tr.DiagLog.TracesViaClash + body);
        }
        catch (Exception ex)
        {
            log.Error(Tr.DiagLog.ProxyCategory, Tr.DiagLog.TracesViaClashFail + ex.Message);
        }
    }

    /// <summary>Запрос трассировки через локальный прокси (<see cref="HttpClientHandler"/> + локальный порт).</summary>
    private static async Task TryWriteSingBoxJournalAsync(
        int port,
        AppSessionLog log,
        CancellationToken cancellationToken)
    {
        try
        {
            using var handler = new HttpClientHandler
            {
                Proxy = new System.Net.WebProxy(Tr.DiagLog.HttpLocalSocksUrl + port),
                UseProxy = true,
            };
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
            using var resp = await http.GetAsync(Tr.DiagLog.CloudflareTraceUrl, cancellationToken);
            var body = (await resp.Content.ReadAsStringAsync(cancellationToken)).Trim();
            // Unlike the other trace lines, this message also records the HTTP status code
            // alongside the port and the trimmed body.
            log.Info(Tr.DiagLog.ProxyCategory, Tr.DiagLog.ReqViaSingBoxTrace(port, body, (int)resp.StatusCode));
        }
        catch (Exception ex)
        {
            log.Error(Tr.DiagLog.ProxyCategory, Tr.DiagLog.SingBoxJournalFail + ex.Message);
        }
    }
}
