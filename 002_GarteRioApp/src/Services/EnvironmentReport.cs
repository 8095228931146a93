using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GarteRio.App.Services;

/// <summary>
/// Сведения о рабочем окружении: заголовок журнала сессии и поиск программ, мешающих VPN и обходу DPI.
/// </summary>
public static class EnvironmentReport
{
    private const string Category = "Session";

    /// <summary>
    /// Процессы других VPN-, прокси- и DPI-программ, которые занимают TUN-адаптер, WinDivert или системный прокси.
    /// </summary>
    private static readonly string[] ConflictingProcessNames =
    [
        "goodbyedpi", "v2rayN", "nekoray", "Hiddify", "clash-verge", "AmneziaVPN", "openvpn", "wireguard"
    ];

    /// <summary>Имена запущенных конфликтующих программ; пустой список, если их нет.</summary>
    public static List<string> DetectConflicts()
    {
        var found = new List<string>();
        foreach (var name in ConflictingProcessNames)
        {
            try
            {
                var processes = Process.GetProcessesByName(name);
                if (processes.Length > 0)
                    found.Add(name);
                foreach (var process in processes)
                    process.Dispose();
            }
            catch
            {
                // список процессов недоступен — считаем, что конфликта нет
            }
        }

        return found;
    }

    public static void WriteSessionHeader(string mode, string filter, string skin)
    {
        var log = AppSessionLog.Instance;
        var version = typeof(EnvironmentReport).Assembly.GetName().Version?.ToString(3);
        log.Info(Category, $"GarteRio {version}; {RuntimeInformation.OSDescription}; .NET {Environment.Version}");
        log.Info(Category, $"Режим VPN: {mode}; фильтр приложений: {filter}; оформление: {skin}");
        var conflicts = DetectConflicts();
        log.Info(Category, conflicts.Count == 0
            ? "Конфликтующие программы не найдены."
            : "Конфликтующие программы: " + string.Join(", ", conflicts));
    }
}
