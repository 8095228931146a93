/*
 * Runs one Xray engine child process per session and reports whether it came up. StartAsync makes
 * sure the runtime is ready and stops any tracked process. It then kills stray copies of the same
 * executable that may hold the port, writes the config into a session folder and starts the
 * engine. Its output is piped into a per-session log and the app session log. Start succeeds only
 * once the port is listening and the process is still alive after a short delay. Any failure stops
 * the process and puts the log tail into the exception message.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using GarteRio.App.Common;
using JsonSourceGeneration;

namespace GarteRio.App.Services;

/// <summary>
/// Owns at most one engine process at a time; syncRoot guards only the xrayProcess field and the
/// log appends, so StartAsync and StopAsync calls are not serialized against each other.
/// </summary>
public sealed class XrayCoreProcessService : IAsyncDisposable
{
    /// <summary>The engine's process name: xray.exe without .exe.</summary>
    public const string EngineTag = "xray";

    /// <summary>
    /// StartAsync awaits EnsureReadyAsync before asking this service for the executable path, and
    /// treats a null path as not ready.
    /// </summary>
    private readonly XrayEngineRuntimeService xrayEngineRuntime = new();
    private readonly object syncRoot = new();
    /// <summary>
    /// Set only after Start returns true and cleared only by StopAsync.
    /// </summary>
    private Process? xrayProcess;
    /// <summary>
    /// StopAsync does not clear this, so LogFilePath still points at the last session's log after a
    /// stop.
    /// </summary>
    private string? logFilePath;

    public bool IsRunning
    {
        get
        {
            lock (syncRoot)
            {
                // A process that exited on its own still sits in the field but reports false here.
                return xrayProcess is not null && !xrayProcess.HasExited;
            }
        }
    }

    public string? LogFilePath => logFilePath;

    public async Task StartAsync(
        string configJson,
        string geoAssetsDirectory,
        string sessionFolderName,
        int waitListenPort,
        IProgress<string>? progress,
        CancellationToken cancellationToken = default)
    {
        AppSessionLog logSession = AppSessionLog.Instance;
        await xrayEngineRuntime.EnsureReadyAsync(progress, cancellationToken);

        string? executablePath = xrayEngineRuntime.GetExecutablePath();
        if (executablePath is null)
        {
            throw new InvalidOperationException("Xray runtime is not ready.");
        }

        // Stopping first means the stale-port check below only meets processes this instance no
        // longer tracks.
        await StopAsync();

        // Если Xray уже слушает порт (остался хвост после kill или внешний процесс) — второй поток сокета не поднимет.
        await KillStaleProcessesAsync(waitListenPort, executablePath);

        // The same folder is reused when the same session name is passed again, and config.json is
        // overwritten each time.
        string sessionDirectory = Path.Combine(xrayEngineRuntime.RuntimeRoot, sessionFolderName);
        Directory.CreateDirectory(sessionDirectory);

        string configPath = Path.Combine(sessionDirectory, "config.json");
        await File.WriteAllTextAsync(configPath, configJson, cancellationToken);

        logFilePath = Path.Combine(sessionDirectory, "xray.log");
        // Removing the previous log makes a failure tail show only this run's output.
        if (File.Exists(logFilePath))
        {
            File.Delete(logFilePath);
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = executablePath,
            Arguments = $"run -c \"{configPath}\"",
            WorkingDirectory = sessionDirectory,
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true
        };

        // A blank directory leaves the variable unset instead of passing an empty path.
        if (!string.IsNullOrWhiteSpace(geoAssetsDirectory))
        {
            startInfo.Environment["XRAY_LOCATION_ASSET"] = geoAssetsDirectory;
        }

        var childProcess = new Process
        {
            StartInfo = startInfo,
            EnableRaisingEvents = true
        };

        // One handler serves both streams, so stderr and stdout lines interleave in the same log.
        childProcess.ErrorDataReceived += OnProcessOutputData;
        childProcess.OutputDataReceived += OnProcessOutputData;

        logSession.Info(SessionLogChannels.Xray, "Запускаем xray.exe…");

        if (!childProcess.Start())
        {
            throw new InvalidOperationException("Не удалось запустить Xray.");
        }

        // Output events fire only after these calls, and reading at once keeps the child from
        // blocking on full pipes.
        childProcess.BeginErrorReadLine();
        childProcess.BeginOutputReadLine();

        lock (syncRoot)
        {
            xrayProcess = childProcess;
        }

        try
        {
            // Waits up to 10_000 ms. Any exception, cancellation included, lands in the catch and
            // comes back as InvalidOperationException.
            await TelegramSocks5ProxyService.WaitUntilListeningAsync(
                waitListenPort,
                10_000,
                cancellationToken);
        }
        catch
        {
            string xrayTail = ReadLogTail(logFilePath);
            await StopAsync();
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(xrayTail)
                    ? "Xray не начал слушать порт за отведённое время."
                    : "Лог Xray: " + xrayTail);
        }

        // A listening port alone is not taken as proof of a stable start; the delay lets an
        // immediate exit be caught.
        await Task.Delay(400, cancellationToken);
        if (childProcess.HasExited)
        {
            // Waits for the redirected output to be drained into the log before its tail is read.
            childProcess.WaitForExit();
            string xrayTail = ReadLogTail(logFilePath);
            await StopAsync();
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(xrayTail)
                    ? "Xray завершился сразу после запуска."
                    : "Лог Xray: " + xrayTail);
        }

        logSession.Info(
            SessionLogChannels.Xray,
            $"Xray слушает порт {waitListenPort}");
    }

    /// <summary>
    /// Only listeners on a loopback address or the IPv4 any address count. One bound to a specific
    /// LAN address or the IPv6 any address does not.
    /// </summary>
    private static bool IsPortListening(int port)
    {
        return IPGlobalProperties.GetIPGlobalProperties()
            .GetActiveTcpListeners()
            .Any(endPoint => endPoint.Port == port
                && (IPAddress.IsLoopback(endPoint.Address) || endPoint.Address.Equals(IPAddress.Any)));
    }

    /// <summary>
    /// Runs only when the port is busy. It kills every process with the engine's name whose module
    /// path matches executablePath case-insensitively, whether or not it owns the port.
    /// </summary>
    private static async Task KillStaleProcessesAsync(int port, string executablePath)
    {
        if (!IsPortListening(port))
        {
            return;
        }

        foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executablePath)))
        {
            using (process)
            {
                try
                {
                    // Reading MainModule can throw for some processes, and the empty catch then
                    // skips that process.
                    if (!string.Equals(process.MainModule?.FileName, executablePath, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    AppSessionLog.Instance.Warn(
                        SessionLogChannels.Xray,
                        $"Порт {port} занят старым Xray (PID {process.Id}), завершаем.");
                    process.Kill();
                    await process.WaitForExitAsync();
                }
                catch
                {
                }
            }
        }

        // Polls for about one second at most. For example, if the port frees after 250 ms, the
        // loop ends after three delays.
        for (int attempt = 0; attempt < 10 && IsPortListening(port); attempt++)
        {
            await Task.Delay(100);
        }

        if (IsPortListening(port))
        {
            throw new InvalidOperationException(
                $"Порт {port} по-прежнему занят другим процессом. Закройте программу, которая его использует, или выберите другой порт.");
        }
    }

    /// <summary>
    /// Swapping the field out under the lock means concurrent calls kill a given process at most
    /// once. The kill itself runs outside the lock.
    /// </summary>
    public Task StopAsync()
    {
        Process? processToStop;

        lock (syncRoot)
        {
            processToStop = xrayProcess;
            xrayProcess = null;
        }

        if (processToStop is null)
        {
            return Task.CompletedTask;
        }

        AppSessionLog.Instance.Info(SessionLogChannels.Xray, "Останавливаем xray.exe…");
        return ProcessKiller.KillProcessTreeAsync(processToStop, 0);
    }

    /// <summary>
    /// Invoked on thread-pool threads, once per output line.
    /// </summary>
    private void OnProcessOutputData(object? sender, DataReceivedEventArgs eventArgs)
    {
        AppendLogLine(eventArgs.Data);
    }

    private void AppendLogLine(string? line)
    {
        // Null data marks the end of a stream and is dropped together with blank lines.
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        try
        {
            if (logFilePath is not null)
            {
                // Both output streams append here; the lock keeps them from opening the file at once.
                lock (syncRoot)
                {
                    File.AppendAllText(logFilePath, line + Environment.NewLine);
                }
            }

            // Forwarded even when no log file path is set. Errors are swallowed so logging never
            // throws on the event thread.
            AppSessionLog.Instance.AppendExternal(SessionLogChannels.Xray, line);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the last maxChars characters, trimmed. A 1000-character log yields characters
    /// 600–999, and a missing or unreadable file yields "".
    /// </summary>
    private static string ReadLogTail(string? path, int maxChars = 400)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return "";
        }

        try
        {
            string all = File.ReadAllText(path);
            return all.Length <= maxChars
                ? all.Trim()
                : all[^maxChars..].Trim();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Stopping the tracked process is the only cleanup done here.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }
}
