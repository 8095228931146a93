/*
 * Starts and stops an external tunnel executable that runs from a YAML config written into a
 * working folder under the runtime root. StartAsync prepares the runtime and driver files, stops
 * any earlier session, writes the config and clears the old log. Without administrator rights it
 * hands the launch to HostManager; otherwise it starts the process itself with redirected output
 * and checks that it survives a short grace period. Both paths record state under _processGate.
 * IsRunning reads that state and StopAsync takes and clears it, so a repeated StopAsync simply
 * finds nothing to stop.
 */
using System.Diagnostics;
using System.IO;
using GarteRio.App.Helpers;
using JsonSourceGeneration;

namespace GarteRio.App.Services;

public sealed class HevSocks5TunnelService : IAsyncDisposable
{
    /// <summary>
    /// Supplies the runtime root and the executable path; StartAsync calls EnsureReadyAsync before
    /// GetExecutablePath.
    /// </summary>
    private readonly HevSocks5TunnelRuntimeService _runtimeService = new();
    /// <summary>
    /// Guards _process and _hiddenProcessRegistered, and also serialises log-file appends coming
    /// from the two output-stream handlers.
    /// </summary>
    private readonly object _processGate = new();
    private Process? _process;
    /// <summary>
    /// Marks a session launched through HostManager; there is no Process object in that mode, so
    /// IsRunning relies on this flag alone.
    /// </summary>
    private bool _hiddenProcessRegistered;
    /// <summary>
    /// Set on each start, and still pointing at the last run's log after StopAsync.
    /// </summary>
    private string? _logFilePath;

    public bool IsRunning
    {
        get
        {
            lock (_processGate)
            {
                // Either mode counts as running; a launched process counts only while HasExited is
                // false.
                return _hiddenProcessRegistered || _process is { HasExited: false };
            }
        }
    }

    public string? LogFilePath => _logFilePath;

    public async Task StartAsync(string yamlConfig, IProgress<string>? progress, CancellationToken cancellationToken = default)
    {
        var log = AppSessionLog.Instance;

        // Preparation runs before StopAsync, so a failure here throws with any current session
        // still in place.
        await _runtimeService.EnsureReadyAsync(progress, cancellationToken);

        await WintunRuntimeService.EnsureInstalledAsync(_runtimeService.RuntimeRoot, progress, cancellationToken);

        var executablePath = _runtimeService.GetExecutablePath();
        if (executablePath is null)
        {
            throw new InvalidOperationException("Не удалось найти hev-socks5-tunnel.exe.");
        }

        // Stops the previous session before tun.yaml is overwritten and its log deleted, since the
        // old process may still use both.
        await StopAsync();

        var workingDirectory = Path.Combine(_runtimeService.RuntimeRoot, AppBranding.TunnelWorkingFolderName);
        Directory.CreateDirectory(workingDirectory);

        var configPath = Path.Combine(workingDirectory, "tun.yaml");
        await File.WriteAllTextAsync(configPath, yamlConfig, cancellationToken);
        _logFilePath = Path.Combine(workingDirectory, "hev-tun.log");
        // Deleting the old log ensures that a tail read after a failed start holds only this run's
        // output.
        if (File.Exists(_logFilePath))
        {
            File.Delete(_logFilePath);
        }

        // Without administrator rights the launch goes through HostManager and returns no Process
        // handle, so there is no output capture and no exit check; only the flag records the
        // session.
        if (!DpiHiddenLauncher.IsRunningAsAdministrator())
        {
            log.Info(AppBranding.TunnelLogTag, "Режим TUN без регистрации в диспетчере задач Windows (Pririria уже с правами администратора, WF по-прежнему с UAC).");
            progress?.Report("Запуск TUN-модуля…");

            await HostManager.StartEngineAsync(
                executablePath,
                workingDirectory,
                [configPath],
                cancellationToken);

            lock (_processGate)
            {
                _hiddenProcessRegistered = true;
            }

            log.Info(AppBranding.TunnelLogTag, "Низкоуровневый модуль АтлевсHUB зарегистрирован во внутреннем мониторе ветки.");
            progress?.Report("Системный модуль ветки запущен.");
            return;
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = executablePath,
            Arguments = $"\"{configPath}\"",
            WorkingDirectory = workingDirectory,
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true
        };

        var process = new Process
        {
            StartInfo = startInfo,
            EnableRaisingEvents = true
        };

        // Both streams feed AppendProcessLogLine, which writes each line to hev-tun.log and to the
        // session log.
        process.ErrorDataReceived += (_, args) => AppendProcessLogLine(args.Data);
        process.OutputDataReceived += (_, args) => AppendProcessLogLine(args.Data);

        log.Info(AppBranding.TunnelLogTag, "Starting hev-socks5-tunnel.exe");

        if (!process.Start())
        {
            throw new InvalidOperationException("Системный модуль ветки не был запущен.");
        }

        // Asynchronous reading can only begin after Start; it keeps the redirected pipes drained
        // so they do not fill up.
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();

        lock (_processGate)
        {
            _process = process;
        }

        // A process still alive after 1.5 seconds counts as started. If cancellation throws here,
        // the process stays in _process, and a later StopAsync still kills it.
        await Task.Delay(1500, cancellationToken);

        if (process.HasExited)
        {
            // The tail is read once the redirected output is drained, and before StopAsync so the
            // log file still holds this run's output.
            process.WaitForExit();
            var logTail = ReadLogTail(_logFilePath);
            await StopAsync();
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(logTail)
                ? "Модуль ветки сразу завершился с ошибкой. Проверьте наличие зависимостей и права администратора."
                : $"Модуль ветки завершился с ошибкой: {logTail}");
        }

        log.Info(AppBranding.TunnelLogTag, "hev-socks5-tunnel is still running");
        progress?.Report("Системный модуль ветки запущен.");
    }

    public async Task StopAsync()
    {
        // The fields are taken and cleared under the lock and acted on outside it, so two
        // concurrent stops never both handle the same session and no await holds the lock.
        Process? process;
        bool hiddenRegistered;
        lock (_processGate)
        {
            process = _process;
            _process = null;
            hiddenRegistered = _hiddenProcessRegistered;
            _hiddenProcessRegistered = false;
        }

        if (hiddenRegistered)
        {
            AppSessionLog.Instance.Info(AppBranding.TunnelLogTag, "Stopping hidden hev-socks5-tunnel session");
            try
            {
                // Errors are swallowed so the process branch below still runs;
                // CancellationToken.None keeps the close from being cut short.
                await HostManager.CloseSessionAsync(CancellationToken.None);
            }
            catch
            {
            }
        }

        if (process is null)
        {
            return;
        }

        AppSessionLog.Instance.Info(AppBranding.TunnelLogTag, "Stopping hev-socks5-tunnel.exe");
        await ProcessKiller.KillProcessTreeAsync(process, 0);
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }

    private void AppendProcessLogLine(string? line)
    {
        // Skips null and blank lines, including the null Data that marks the end of a stream.
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        try
        {
            // Failures are swallowed, so an output callback never throws on the reader thread.
            if (_logFilePath is not null)
            {
                // Both output streams append here; the lock keeps them from opening the file at once.
                lock (_processGate)
                {
                    File.AppendAllText(_logFilePath, line + Environment.NewLine);
                }
            }
            AppSessionLog.Instance.AppendExternal(AppBranding.TunnelLogTag, line);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the last maxChars characters, trimmed: a 1,000-character log yields characters 600
    /// to 999. Returns an empty string when the path is empty or the file is missing or unreadable.
    /// </summary>
    private static string ReadLogTail(string? path, int maxChars = 400)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return string.Empty;
        }

        try
        {
            var content = File.ReadAllText(path);
            return content.Length <= maxChars
                ? content.Trim()
                : content[^maxChars..].Trim();
        }
        catch
        {
            return string.Empty;
        }
    }
}
