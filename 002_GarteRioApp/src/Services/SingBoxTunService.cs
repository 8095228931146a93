using System.Diagnostics;
using GarteRio.App.Utilities;
using JsonSourceGeneration;

namespace GarteRio.App.Services;

/// <summary>Runs sing-box as TUN for the whole system.</summary>
public sealed class SingBoxTunService : IAsyncDisposable
{
    /// <summary>The engine's process name: sing-box.exe without .exe.</summary>
    public const string EngineTag = "sing-box";

    private readonly VlessEngineRuntimeService _runtime = new();
    private readonly object _sync = new();
    private Process? _process;
    private string _logFile = null!;

    public bool IsRunning
    {
        get { lock (_sync) { return _process is { HasExited: false }; } }
    }

    public string LogFilePath => _logFile;

    /// <summary>Starts sing-box as TUN for the whole system, with the given sing-box JSON config.</summary>
    public async Task StartAsync(string configJson, IProgress<string>? progress, CancellationToken cancellationToken = default)
    {
        var session = AppSessionLog.Instance;
        // Every start re-checks that the runtime is ready, so the executable path below is read
        // only after it is in place.
        await _runtime.EnsureReadyAsync(progress, cancellationToken);          // sing-box itself
        string exePath = _runtime.GetExecutablePath()
            ?? throw new InvalidOperationException(AppText.Get("SingBoxTunExeMissing"));
        await WintunRuntimeService.EnsureInstalledAsync(_runtime.RuntimeRoot, progress, cancellationToken);
        // A process left from an earlier start is killed before its config and log files are
        // rewritten under it.
        await StopAsync();
        string workDir = Path.Combine(_runtime.RuntimeRoot, ".singbox");
        Directory.CreateDirectory(workDir);
        string configPath = Path.Combine(workDir, "config.json");
        await File.WriteAllTextAsync(configPath, configJson, cancellationToken);
        _logFile = Path.Combine(workDir, "sing-box.log");
        // The log is cleared so the startup-failure tail holds only output from this run.
        if (File.Exists(_logFile))
            File.Delete(_logFile);

        var psi = new ProcessStartInfo
        {
            FileName = exePath,
            Arguments = $"run -c \"{configPath}\" --disable-color",
            WorkingDirectory = workDir,
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true
        };
        var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
        proc.ErrorDataReceived += OnOutputReceived;
        proc.OutputDataReceived += OnOutputReceived;

        session.Info(AppText.Get("GuiLogTagProtection"), AppText.Get("SingBoxTunStartingMessage"));
        if (!proc.Start()) throw new InvalidOperationException(AppText.Get("SingBoxTunStartFailed"));
        proc.BeginErrorReadLine();
        proc.BeginOutputReadLine();
        // The handle is published under the lock only after Start succeeds, so IsRunning and
        // StopAsync never see a process that failed to start.
        lock (_sync) _process = proc;

        // An engine that rejects its config exits within moments; a 1.2 second wait catches that
        // here instead of leaving it for a later caller.
        await Task.Delay(TimeSpan.FromSeconds(1.2), cancellationToken);
        if (proc.HasExited)
        {
            // Waits for the redirected output to be drained into the log before its tail is read.
            proc.WaitForExit();
            string tail = ReadLogTail(_logFile);
            // StopAsync clears the stored handle, so IsRunning reports false once this throws.
            await StopAsync();
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(tail)
                ? AppText.Get("SingBoxTunExitedUnexpectedly")
                : $"{AppText.Get("SingBoxTunExitedDetail")}{tail}");
        }
        session.Info(AppText.Get("GuiLogTagProtection"), AppText.Get("SingBoxTunRunningMessage"));
    }

    public Task StopAsync()
    {
        Process? proc;
        // Taking and clearing the handle under the lock means only one caller gets the process to
        // kill, even when stop runs twice at once.
        lock (_sync) { proc = _process; _process = null; }
        if (proc is null) return Task.CompletedTask;
        AppSessionLog.Instance.Info(AppText.Get("GuiLogTagProtection"), AppText.Get("SingBoxTunStoppingMessage"));
        return ProcessKiller.KillProcessTreeAsync(proc, 0);
    }

    /// <summary>Last <paramref name="maxChars"/> chars of the sing-box log, for startup-failure reports. Empty if there is none.</summary>
    private static string ReadLogTail(string? path, int maxChars = 400)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return "";
        try
        {
            string text = File.ReadAllText(path);
            // With maxChars 400 and a 1000-char log, characters 600 to 999 are kept and then
            // trimmed.
            return (text.Length > maxChars ? text[^maxChars..] : text).Trim();
        }
        catch
        {
            return "";
        }
    }

    private void OnOutputReceived(object sender, DataReceivedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(e.Data)) return;
        try
        {
            // This runs on the redirect reader threads, so a failing log write is swallowed rather
            // than thrown on them; the lock keeps the two readers from opening the file at once.
            lock (_sync) File.AppendAllText(_logFile, e.Data + Environment.NewLine);
            AppSessionLog.Instance.AppendExternal(AppText.Get("GuiLogSingBox"), e.Data);
        }
        catch
        {
            // best effort
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }
}
