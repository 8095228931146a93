/*
 * Runs a sing-box child process that serves a local SOCKS5/HTTP proxy on a fixed loopback port,
 * and reports whether it is running. StartAsync checks the link, makes sure the engine is
 * installed and stops any earlier process. It then writes a fresh config and starts the executable
 * with its stderr copied into a per-run log file. Finally it waits for the port to accept
 * connections, and on failure it stops the process and throws with the log tail. The `_gate` lock
 * guards only `_process`, which StartAsync sets and StopAsync takes away; StopAsync swaps it to
 * null under the lock and kills the process tree outside it.
 */
using System.Diagnostics;
using System.IO;
using GarteRio.App.Models;
using JsonSourceGeneration;

namespace GarteRio.App.Services;

/// <summary>
/// Local sing-box client exposing a mixed SOCKS5/HTTP proxy on 127.0.0.1:10808.
/// </summary>
public sealed class VlessProxyService : IAsyncDisposable
{
    /// <summary>
    /// The same port goes into the generated config and into the readiness probe, so the proxy is
    /// checked on the port it was told to bind.
    /// </summary>
    public const int LocalMixedPort = 10808;

    /// <summary>The same sing-box.exe as the TUN service runs.</summary>
    public const string EngineTag = SingBoxTunService.EngineTag;

    /// <summary>
    /// Owns install, executable lookup and the installed tag; PreWarmAsync and StartAsync both call
    /// EnsureReadyAsync, so a caller can run that step ahead of starting.
    /// </summary>
    private readonly VlessEngineRuntimeService _engine = new();
    private readonly object _gate = new();

    private Process? _process;
    /// <summary>
    /// Set on each start and read by the stderr handler and the failure path; it is not cleared by
    /// StopAsync, so LogFilePath still names the last run's log after stopping.
    /// </summary>
    private string? _logFilePath;

    public bool IsRunning
    {
        get
        {
            lock (_gate)
            {
                var p = _process;
                // A process that exited by itself reads as not running, even though `_process`
                // keeps it until StopAsync is called.
                return p is not null && !p.HasExited;
            }
        }
    }

    public string? InstalledTag => _engine.GetInstalledTag();

    public string? LogFilePath => _logFilePath;

    public Task PreWarmAsync(
        IProgress<string>? progress,
        CancellationToken cancellationToken = default) =>
        _engine.EnsureReadyAsync(progress, cancellationToken);

    public async Task StartAsync(
        string shareLink,
        VpnRoutingProfile routingProfile,
        IProgress<string>? progress,
        CancellationToken cancellationToken = default)
    {
        var log = AppSessionLog.Instance;
        log.Info(AppLogCategory.Vpn, "StartAsync");
        // Link checks come before any install or process work, so an unsupported link throws
        // without touching a proxy that is already running.
        ProxyCompatibility.EnsureSingBoxCompatible(shareLink);
        if (!ShareLinkParser.TryParse(shareLink, out _, out _))
            throw new InvalidOperationException("Unsupported proxy link.");

        await _engine.EnsureReadyAsync(progress, cancellationToken);

        var executablePath = _engine.GetExecutablePath()
            ?? throw new InvalidOperationException("sing-box.exe not found after install.");

        // The old process is stopped only after the engine is ready, so the earlier proxy keeps
        // serving during an install and is gone before the new one binds the same port.
        await StopAsync();

        var runDir = Path.Combine(_engine.RuntimeRoot, AppConstants.V2RayRuntimeFolderName);
        Directory.CreateDirectory(runDir);

        var configPath = Path.Combine(runDir, AppConstants.SingBoxConfigFileName);
        var config = SingBoxConfigBuilder.BuildClientConfig(shareLink, LocalMixedPort, routingProfile);
        await File.WriteAllTextAsync(configPath, config, cancellationToken);
        log.Info(AppLogCategory.Vpn, $"Wrote sing-box config to {configPath}");

        _logFilePath = Path.Combine(runDir, AppConstants.SingBoxLogFileName);
        // Removing the previous log makes the failure tail show only this run's output.
        if (File.Exists(_logFilePath))
            File.Delete(_logFilePath);

        var psi = new ProcessStartInfo
        {
            FileName = executablePath,
            Arguments = $"run -c \"{configPath}\"",
            WorkingDirectory = runDir,
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        };

        var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        // Only stderr has a handler; stdout is redirected and read with no handler attached, so
        // its lines are dropped.
        process.ErrorDataReceived += OnProcessErrorDataReceived;

        if (!process.Start())
            throw new InvalidOperationException("Failed to start sing-box process.");

        process.BeginErrorReadLine();
        process.BeginOutputReadLine();

        // The process is stored only after Start succeeded, so a failed launch throws without
        // leaving a half-set `_process` for IsRunning or StopAsync.
        lock (_gate)
            _process = process;

        try
        {
            // Waits up to 10,000 ms; any exception here, cancellation included, ends in StopAsync
            // and an InvalidOperationException.
            await TelegramSocks5ProxyService.WaitUntilListeningAsync(LocalMixedPort, 10_000, cancellationToken);
        }
        catch
        {
            var logText = TryReadLogTail(_logFilePath);
            log.Error(AppLogCategory.Vpn, $"sing-box mixed proxy did not open 127.0.0.1:{LocalMixedPort}; log tail:\n{logText}");
            await StopAsync();
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(logText)
                    ? $"sing-box mixed proxy did not open port {LocalMixedPort}."
                    : $"sing-box mixed proxy did not start on port {LocalMixedPort}. Log:\n{logText}");
        }

        log.Info(AppLogCategory.Vpn, $"Mixed proxy (SOCKS5+HTTP) ready on 127.0.0.1:{LocalMixedPort}");
        progress?.Report($"Mixed proxy (SOCKS5+HTTP) ready on 127.0.0.1:{LocalMixedPort}");
    }

    public Task StopAsync()
    {
        Process? process;
        lock (_gate)
        {
            // Taking and clearing the field in one locked step means concurrent StopAsync calls
            // kill the process at most once, and the later call returns a completed task.
            process = _process;
            _process = null;
        }

        if (process is null)
            return Task.CompletedTask;

        AppSessionLog.Instance.Info(AppLogCategory.Vpn, "StopAsync");
        return ProcessKiller.KillProcessTreeAsync(process, 0);
    }

    private void OnProcessErrorDataReceived(object sender, DataReceivedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(e.Data))
            return;
        try
        {
            // Each stderr line is appended to the file as it arrives; I/O errors are swallowed so
            // the event callback never throws.
            File.AppendAllText(_logFilePath!, e.Data + Environment.NewLine);
            AppSessionLog.Instance.AppendExternal(AppLogCategory.Vpn, e.Data);
        }
        catch { }
    }

    private static string TryReadLogTail(string? path, int maxChars = 400)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return string.Empty;
        try
        {
            var text = File.ReadAllText(path);
            // With a 1,000-character log and the default of 400, `text[^400..]` keeps the last 400
            // characters, which are then trimmed.
            return text.Length <= maxChars ? text.Trim() : text[^maxChars..].Trim();
        }
        catch
        {
            return string.Empty;
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync();
}
