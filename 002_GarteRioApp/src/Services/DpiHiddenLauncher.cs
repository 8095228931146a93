using System.Diagnostics;
using System.Security.Principal;
using JsonSourceGeneration;

namespace GarteRio.App.Services;

/// <summary>
/// Запуск и остановка winws.exe по аргументам профиля .bat (сам .bat не выполняется): напрямую, когда
/// приложение запущено с правами администратора, иначе через службу-помощник (HostManager).
/// </summary>
public static class DpiHiddenLauncher
{
    private const string WinwsProcessName = Tr.DiagLog.ProcAlsatroBypassName;
    private const string LogCategory = "DpiEngine";

    private static readonly object Gate = new();
    private static Process? _process;
    private static (string Exe, string BinDir, string[] Args)? _hostLaunch;

    public static bool IsRunningAsAdministrator()
    {
        if (!OperatingSystem.IsWindows())
            return false;
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Without the rights and without the host there is no other way: winws is started directly and
    /// Windows refuses it if it must.
    /// </summary>
    private static bool UseHost() => !IsRunningAsAdministrator() && HostManager.IsHostInstalled();

    /// <summary>Opens the channel to the host when starts will go through it.</summary>
    public static async Task EnsureElevatedSessionAsync(CancellationToken cancellationToken)
    {
        if (UseHost())
            await HostManager.EnsureConnectedAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The same, but a failure is only logged: the start goes on and reports its own error.</summary>
    public static async Task TryEnsureElevatedSessionAsync(CancellationToken cancellationToken)
    {
        try
        {
            await EnsureElevatedSessionAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppSessionLog.Instance.Warn(LogCategory, "Служба-помощник недоступна: " + ex.Message);
        }
    }

    public static void StartBat(string engineRoot, string batFileName) =>
        StartBatAsync(engineRoot, batFileName, CancellationToken.None).GetAwaiter().GetResult();

    public static async Task StartBatAsync(string engineRoot, string batFileName, CancellationToken cancellationToken)
    {
        var args = DpiBatProfileParser.ParseWinwsArgs(engineRoot, batFileName);
        var binDir = Path.Combine(engineRoot, "bin");
        var exe = Path.Combine(binDir, "winws.exe");

        if (UseHost())
        {
            await HostManager.StartEngineAsync(exe, binDir, args, cancellationToken).ConfigureAwait(false);
            lock (Gate)
                _hostLaunch = (exe, binDir, args.ToArray());
            return;
        }

        var startInfo = new ProcessStartInfo(exe)
        {
            WorkingDirectory = binDir,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);

        var process = Process.Start(startInfo)
                      ?? throw new InvalidOperationException("Не удалось запустить " + exe);
        lock (Gate)
            _process = process;
    }

    /// <summary>
    /// Completes once winws runs. Throws when our own process has already exited or the time is up.
    /// </summary>
    public static async Task WaitForWinwsAsync(int timeoutMs, CancellationToken cancellationToken)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        while (true)
        {
            Process? own;
            lock (Gate)
                own = _process;
            if (own is { HasExited: true })
                throw new InvalidOperationException($"winws завершился с кодом {own.ExitCode}");
            if (IsEngineRunning())
                return;
            if (Environment.TickCount64 >= deadline)
                throw new TimeoutException($"winws не запустился за {timeoutMs} мс");
            await Task.Delay(200, cancellationToken).ConfigureAwait(false);
        }
    }

    public static bool IsEngineRunning()
    {
        lock (Gate)
        {
            if (_process is { HasExited: false })
                return true;
        }

        var others = Process.GetProcessesByName(WinwsProcessName);
        foreach (var p in others)
            p.Dispose();
        return others.Length > 0;
    }

    public static void StopAll() => StopAllAsync(CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Stops our own winws, the one the host started, and any other left running. Never throws.
    /// </summary>
    public static async Task StopAllAsync(CancellationToken cancellationToken)
    {
        Process? own;
        (string Exe, string BinDir, string[] Args)? hostLaunch;
        lock (Gate)
        {
            own = _process;
            hostLaunch = _hostLaunch;
            _process = null;
            _hostLaunch = null;
        }

        await ProcessKiller.KillProcessTreeAsync(own).ConfigureAwait(false);

        if (hostLaunch is { } launch)
        {
            try
            {
                await HostManager.StopEngineAsync(launch.Exe, launch.BinDir, launch.Args, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppSessionLog.Instance.Warn(LogCategory, "Служба-помощник не остановила winws: " + ex.Message);
            }
        }

        foreach (var process in Process.GetProcessesByName(WinwsProcessName))
            await ProcessKiller.KillProcessTreeAsync(process).ConfigureAwait(false);
    }

    /// <summary>
    /// Frees winws.exe and the WinDivert files so the runtime folder can be replaced.
    /// </summary>
    public static void ReleaseWinDivertLocks()
    {
        StopAll();
        StopWinDivertDriver();
    }

    /// <summary>Stops WinDivert driver services left over from an earlier run before a start.</summary>
    public static void StopWinDivertServices(string engineRoot) => StopWinDivertDriver();

    /// <summary>
    /// Enables TCP timestamps, which the bundle's profiles rely on (its service.bat does the same
    /// before a start). Output is discarded and a failure is ignored.
    /// </summary>
    public static void EnableTcpTimestamps() =>
        RunQuietly("netsh", "interface", "tcp", "set", "global", "timestamps=enabled");

    private static void StopWinDivertDriver()
    {
        // winws installs the driver as the service WinDivert (WinDivert14 for older builds).
        foreach (var service in new[] { "WinDivert", "WinDivert14" })
            RunQuietly("sc", "stop", service);
    }

    private static void RunQuietly(string fileName, params string[] args)
    {
        if (!OperatingSystem.IsWindows())
            return;
        try
        {
            var startInfo = new ProcessStartInfo(fileName)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var arg in args)
                startInfo.ArgumentList.Add(arg);
            using var process = Process.Start(startInfo);
            if (process is null)
                return;
            process.StandardOutput.ReadToEnd();
            process.StandardError.ReadToEnd();
            process.WaitForExit(10000);
        }
        catch
        {
            // Best effort: the start reports its own error if the system is not ready.
        }
    }
}
