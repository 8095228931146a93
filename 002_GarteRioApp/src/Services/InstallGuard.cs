/*
 * Keeps the installed copy of the app as the only one running. The install path is read once from
 * the per-user uninstall registry key. A copy running from elsewhere can relaunch the installed
 * executable and exit. The installed copy kills other processes with the watched names, resyncs
 * the per-user autostart value, and can poll every 5 seconds for foreign copies. Everything is
 * skipped in a dev build, detected from environment variables or a build-output path. Static
 * values are computed once at type initialisation, so later registry changes are not seen.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using GarteRio.App.Helpers;

namespace GarteRio.App.Services;

/// <summary>
/// Защита от запуска копии исполняемого файла не из каталога установки: перенаправление на установленную копию
/// и периодическая остановка сторонних копий процесса.
/// </summary>
public static class InstallGuard
{
    /// <summary>
    /// Forms the name of the uninstall registry subkey that FindInstalledExe reads.
    /// </summary>
    public const string AppId = "8F4C2A91-6D3E-4B5F-9C1A-2E7D8F0B4A63";

    /// <summary>
    /// Both the current and the legacy process names are scanned by KillForeignCopies.
    /// </summary>
    private static readonly string[] WatchedProcessNames = { AppBranding.AutostartValueName, AppBranding.LegacyAutostartAlias };
    /// <summary>
    /// Falls back to the main executable name in the base directory when ProcessPath is null.
    /// </summary>
    private static readonly string CachedCurrentExe = Environment.ProcessPath
        ?? Path.Combine(AppContext.BaseDirectory, AppBranding.MainExeName);
    private static readonly bool CachedIsDevBuild = DetectDevBuild();
    /// <summary>Полный путь исполняемого файла установки из реестра.</summary>
    private static readonly string? CachedInstalledExe = FindInstalledExe();

    public static string? CurrentExe => CachedCurrentExe;
    public static bool IsDevBuild => CachedIsDevBuild;
    public static string? InstalledExe => CachedInstalledExe;

    /// <summary>true, если сейчас работает копия из каталога установки или установка не найдена.</summary>
    public static bool IsInstalledCopy =>
        InstalledExe is null || SamePath(CurrentExe, InstalledExe);

    /// <summary>Перезапускает загрузчик из реестра. true — вызывающий код обязан выйти.</summary>
    public static bool RedirectToInstalled(string[] args)
    {
        // Returns false so the caller continues in dev builds, when nothing is installed, when
        // this already is the installed copy, or when the launch fails.
        if (IsDevBuild || InstalledExe is null || SamePath(CurrentExe, InstalledExe))
        {
            return false;
        }

        try
        {
            var startInfo = new ProcessStartInfo(InstalledExe)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(InstalledExe)
            };
            // Forwards the original command-line arguments to the installed copy.
            foreach (var arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }

            Process.Start(startInfo);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Убивает отслеживаемые процессы, запущенные не из каталога установки (кроме текущего). Возвращает число убитых.</summary>
    public static int KillForeignCopies()
    {
        // Runs only from the installed copy, so a foreign copy never kills the installed one.
        if (IsDevBuild || !IsInstalledCopy)
        {
            return 0;
        }

        var killed = 0;
        var selfPid = Environment.ProcessId;
        foreach (var name in WatchedProcessNames)
        {
            foreach (var proc in Process.GetProcessesByName(name))
            {
                try
                {
                    if (proc.Id == selfPid)
                    {
                        continue;
                    }

                    var path = TryGetPath(proc);
                    // A process whose path cannot be read, one running this same executable, and
                    // dev-build outputs are all left alone.
                    if (path is null || SamePath(path, CurrentExe) || IsDevPath(path))
                    {
                        continue; // не смогли проверить — не трогаем чужие процессы
                    }

                    // Kills the process tree, then waits up to 3 seconds; the count rises even if
                    // that wait times out.
                    proc.Kill(entireProcessTree: true);
                    proc.WaitForExit(3000);
                    killed++;
                    AppSessionLog.Instance.Info(AppBranding.LauncherLogTag, $"Остановлена сторонняя копия: {path}");
                }
                catch
                {
                    // процесс уже завершился или нет доступа, пропускаем
                }
                finally
                {
                    // Runs for every process returned by GetProcessesByName, including skipped
                    // ones, because continue still passes through finally.
                    proc.Dispose();
                }
            }
        }

        return killed;
    }

    /// <summary>Выравнивает автозапуск с текущей установкой (например, после переноса папки).</summary>
    public static void FixAutostartPath()
    {
        if (IsDevBuild || !IsInstalledCopy)
        {
            return;
        }

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(AppBranding.AutostartKeyPath, writable: true);
            var current = key?.GetValue(AppBranding.AutostartValueName) as string;
            // Only an existing value is rewritten, so autostart is never switched on here; a value
            // already containing the current path is left unchanged.
            if (current is not null && !current.Contains(CurrentExe, StringComparison.OrdinalIgnoreCase))
            {
                // key is non-null here because current was read from it.
                key!.SetValue(AppBranding.AutostartValueName, $"\"{CurrentExe}\" {AutostartLaunchHelper.AutostartArgument}");
                AppSessionLog.Instance.Info(AppBranding.LauncherLogTag, "Автозапуск синхронизирован с текущей установкой.");
            }

            // замена устаревшей записи
            key?.DeleteValue(AppBranding.LegacyAutostartAlias, false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Holds the timer reference so the timer stays alive for the life of the process.
    /// </summary>
    private static System.Threading.Timer? _watchdogTimer;

    /// <summary>
    /// Запускает периодическую проверку: если найдена и остановлена сторонняя копия процесса,
    /// вызывается переданное действие показа окна.
    /// </summary>
    public static void StartWatchdog(Action showWindow)
    {
        if (IsDevBuild || !IsInstalledCopy)
        {
            return;
        }

        // The static lambda receives showWindow through state. The first check runs after 5
        // seconds and then every 5 seconds on a thread-pool thread. Exceptions are swallowed so
        // the timer keeps firing.
        _watchdogTimer = new System.Threading.Timer(static state =>
        {
            try
            {
                if (KillForeignCopies() > 0)
                {
                    ((Action)state!).Invoke();
                }
            }
            catch
            {
            }
        }, showWindow, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    private static string? FindInstalledExe()
    {
        try
        {
            // Returns null when the key or the InstallLocation value is missing, when the
            // executable is not present in that folder, or when any registry error occurs.
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppId);
            if (key?.GetValue("InstallLocation") is string dir && !string.IsNullOrWhiteSpace(dir))
            {
                var candidate = Path.Combine(dir, AppBranding.MainExeName);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }
        catch
        {
        }

        return null;
    }

    private static bool DetectDevBuild()
    {
        // Any non-empty value of either variable marks a dev build.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT"))
            || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")))
        {
            return true;
        }

        return IsDevPath(Environment.ProcessPath ?? AppContext.BaseDirectory);
    }

    private static bool IsDevPath(string path)
    {
        // Slashes are normalised, then the path is matched as a substring against the bin folders
        // of three projects.
        var normalized = path.Replace('/', '\\');
        return normalized.Contains(@"\GarteRio.App\bin\", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains(@"\GarteRio-setup\bin\", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains(@"\GarteRio-launcher\bin\", StringComparison.OrdinalIgnoreCase);
    }

    private static string? TryGetPath(Process process)
    {
        try
        {
            // Reading MainModule can throw, for example without access to the process; null is
            // returned then.
            return process.MainModule?.FileName;
        }
        catch
        {
            return null;
        }
    }

    private static bool SamePath(string a, string b)
    {
        try
        {
            // Compares full paths case-insensitively, ignoring a trailing backslash, so
            // "C:\App\x.exe" equals "c:\app\.\X.EXE"; a path that cannot be normalised falls back
            // to a plain comparison.
            return string.Equals(
                Path.GetFullPath(a).TrimEnd('\\'),
                Path.GetFullPath(b).TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
