/*
 * Holds, in Tr.DiagLog, the Russian log lines and names the proxy diagnostics use. It has fixed
 * headings and prefixes that end in a separator, so the caller appends the variable part. A few
 * format methods insert a port, status or registry value. It also has the registry value names,
 * the process names and the trace URLs. ComponentHostCubeCurrent and HttpLocalSocksUrl are built
 * on LocalConfiguration.NetworkLocalIpAddress and still need the port.
 */
using GarteRio.App.Models;

namespace GarteRio.App.Services;

public static class Tr
{
    /// <summary>
    /// Texts and names of the proxy diagnostics (ProxyDiagnosticsService).
    /// </summary>
    public static class DiagLog
    {
        /// <summary>The log category WindowsSystemProxyService also writes under.</summary>
        public const string ProxyCategory = "Proxy";

        public const string DiagSessionStart = "=== Диагностика прокси ===";
        public const string SessionLogFooter = "=== Диагностика прокси завершена ===";

        /// <summary>Process name (GetProcessesByName, no .exe) and the channel of sing-box output.</summary>
        public const string ProcSingBox = "sing-box";

        /// <summary>
        /// Label shown in the log for the bypass process; the name used to look the process up is
        /// ProcAlsatroBypassName.
        /// </summary>
        public const string ProcAlsatroBypass = "Обход DPI (winws)";

        /// <summary>Process name of the DPI bypass engine, winws.exe.</summary>
        public const string ProcAlsatroBypassName = "winws";

        /// <summary>
        /// Interpolation prints the booleans as True or False, so SettingsLog(true, false, 2080)
        /// gives "…прокси включён — True, ядро запущено — False, локальный порт — 2080".
        /// </summary>
        public static string SettingsLog(bool proxyEnabled, bool proxyRunning, int localPort)
            => $"Настройки: прокси включён — {proxyEnabled}, ядро запущено — {proxyRunning}, локальный порт — {localPort}";

        public static string ClashApiOk(int port) => $"Локальный порт {port} принимает подключения.";

        public static string ClashApiFail(int port) => $"Локальный порт {port} не принимает подключения.";

        public const string ToggleOnCoreNotRunning = "Прокси включён, но ядро не запущено.";
        /// <summary>
        /// LogsSingBoxBlock opens a bracket that LogsSingBoxTick closes, and the caller's text goes
        /// between them: Block + "50" + Tick reads "--- Последние строки журнала sing-box (50)
        /// ---".
        /// </summary>
        public const string LogsSingBoxBlock = "--- Последние строки журнала sing-box (";
        public const string LogsSingBoxTick = ") ---";
        public const string LogsSingBoxReadFail = "Не удалось прочитать журнал sing-box";
        /// <summary>
        /// Followed by the port and then ComponentHostCubeClosing, so port 2080 reads "Локальный
        /// прокси: &lt;address&gt;:2080.".
        /// </summary>
        public const string ComponentHostCubeCurrent = "Локальный прокси: " + LocalConfiguration.NetworkLocalIpAddress + ":";
        public const string ComponentHostCubeClosing = ".";
        public const string SysProxyRegistryNothing = "Раздел Internet Settings в реестре не найден.";

        /// <summary>Value names under Internet Settings, as WindowsSystemProxyService writes them.</summary>
        public const string RegistryProxyEnable = "ProxyEnable";
        public const string RegistryProxyServer = "ProxyServer";
        public const string RegistryProxyOverride = "ProxyOverride";

        /// <summary>
        /// A property, so each read calls AppText.Get again instead of fixing the dash at compile
        /// time.
        /// </summary>
        public static string DiagDash => AppText.Get("ServicePlaceholderDash");

        public static string RegSnapshotLine(object? enabled, string server)
            => $"Системный прокси: {RegistryProxyEnable}={enabled ?? DiagDash}, {RegistryProxyServer}={server}";

        public const string RegBypassLine = "Исключения прокси: ";
        public const string RegMemoryAlsatroYes = "Системный прокси включён приложением.";
        public const string RegMemoryAlsatroNo = "Системный прокси приложением не включался.";
        public const string RegReadFail = "Не удалось прочитать системный прокси из реестра";
        /// <summary>
        /// ProcLinePrefix, then the process name, then one of the next two texts, build a line such
        /// as "Процесс winws: запущен, PID 4242" or "Процесс winws: не запущен".
        /// </summary>
        public const string ProcLinePrefix = "Процесс ";
        public const string ProcNotRunningTickPrefix = ": не запущен";
        public const string ProcRunningTickMid = ": запущен, PID ";

        /// <summary>Absolute URL: the diagnostics client has no base address.</summary>
        public const string CloudflareTraceUrl = "https://www.cloudflare.com/cdn-cgi/trace";

        /// <summary>
        /// The direct and proxied trace prefixes end in a newline, so the response body starts on a
        /// line of its own.
        /// </summary>
        public const string CdnTraceDirectPrefix = "Трассировка напрямую:\n";
        public const string CdnTraceDirectFail = "Трассировка напрямую не удалась: ";

        /// <summary>Proxy URL without the port, for the local mixed (HTTP and SOCKS) inbound.</summary>
        public const string HttpLocalSocksUrl = "http://" + LocalConfiguration.NetworkLocalIpAddress + ":";

        public const string TracesViaClash = "Трассировка через локальный прокси:\n";
        public const string TracesViaClashFail = "Трассировка через локальный прокси не удалась: ";

        /// <summary>
        /// The status prints before the body although it is the last argument:
        /// ReqViaSingBoxTrace(2080, "ok", 200) gives "Запрос через локальный порт 2080: HTTP 200"
        /// with "ok" on the next line.
        /// </summary>
        public static string ReqViaSingBoxTrace(int port, string body, int statusCode)
            => $"Запрос через локальный порт {port}: HTTP {statusCode}\n{body}";

        public const string SingBoxJournalFail = "Запрос через sing-box не удался: ";
    }
}
