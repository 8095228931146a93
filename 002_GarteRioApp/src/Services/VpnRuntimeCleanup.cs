/*
 * Finds and kills leftover tunnel, Xray and sing-box processes, but only those whose executable
 * lives under the app's roaming data folder. Processes are found by engine tag, checked by path
 * prefix, then killed with their whole tree. The sync and async entry points share one core that
 * runs on the thread pool.
 */
using System.Diagnostics;
using System.IO;

namespace GarteRio.App.Services;

public static class VpnRuntimeCleanup
{
    /// <summary>
    /// The app's data folder, which holds every core it installs: runtime\vless-engine,
    /// engines\xray, Tools\tun2socks, runtimes\tg-ws-proxy-rs (the folders the installer seeds).
    /// </summary>
    private static readonly string RuntimeRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        AlsatroAppPaths.RootFolderName);

    /// <summary>
    /// The engine tags double as process names for GetProcessesByName.
    /// </summary>
    private static readonly string[] ProcessNames =
    [
        HevSocks5TunnelRuntimeService.EngineTag,
        XrayCoreProcessService.EngineTag,
        SingBoxTunService.EngineTag
    ];

    /// <summary>
    /// Returns at the first owned match; the using block disposes each Process object, including
    /// the one that triggers the early return.
    /// </summary>
    public static bool IsOwnedProcessRunning()
    {
        foreach (var name in ProcessNames)
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                using (process)
                {
                    if (IsOwnedProcess(process))
                        return true;
                }
            }
        }

        return false;
    }

    public static void StopOwnedProcesses()
    {
        // Blocks the caller until the core finishes on a pool thread.
        Task.Run(StopOwnedProcessesCore).GetAwaiter().GetResult();
    }

    public static Task StopOwnedProcessesAsync()
    {
        return Task.Run(StopOwnedProcessesCore);
    }

    private static void StopOwnedProcessesCore()
    {
        int stopped = 0;

        foreach (var name in ProcessNames)
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                try
                {
                    // Only executables under this app's data folder are killed; same-named
                    // programs elsewhere are left running.
                    if (!IsOwnedProcess(process))
                        continue;

                    // Kill takes the child tree too; a process that had already exited is still
                    // counted, and any failure only skips that process.
                    if (!process.HasExited)
                        process.Kill(entireProcessTree: true);

                    stopped++;
                }
                catch
                {
                    // Continue with remaining GarteRio/HUBA VPN backends.
                }
                finally
                {
                    process.Dispose();
                }
            }
        }

        if (stopped > 0)
        {
            AppSessionLog.Instance.Info(
                AppSessionLog.TagVpn,
                $"Остановлены VPN-процессы GarteRio/HUBA: {stopped}");
        }
    }

    private static bool IsOwnedProcess(Process process)
    {
        try
        {
            // Reading MainModule can throw for processes that cannot be inspected; the catch turns
            // that into not owned.
            var path = process.MainModule?.FileName;
            if (string.IsNullOrWhiteSpace(path))
                return false;

            var fullPath = Path.GetFullPath(path);
            var runtimeRoot = Path.GetFullPath(RuntimeRoot);
            // Both paths are normalized, then compared as a case-insensitive prefix.
            return fullPath.StartsWith(runtimeRoot, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
