/*
 * Runs an external bridge executable as a child process and manages its lifecycle. StartAsync
 * first stops the tracked process and kills processes with a fixed set of names. It then gets the
 * executable path from the runtime service, picks a port and a secret, saves them to settings,
 * launches the process and waits until the port accepts connections. ProbeUpstreamsAsync reuses
 * the path recorded by the last StartAsync to run a separate short-lived process, and stores in
 * UpstreamHealthy whether its output contains a marker string. _sync guards only the _process
 * reference.
 */
using System.Diagnostics;
using System.IO;
using GarteRio.App.Models;
using GarteRio.Text;
using JsonSourceGeneration;

namespace GarteRio.App.Services;

public sealed class TelegramWsBridgeService : IAsyncDisposable
{
    /// <summary>
    /// Each entry is added after the same flag in both the probe and the main launch, so both
    /// processes get the same list.
    /// </summary>
    private static readonly string[] TelegramDcArguments =
    {
        StringTable.jii(), StringTable.jij(), StringTable.jik()
    };

    private readonly TelegramBridgeRuntimeService _runtime = new();
    private readonly object _sync = new();

    private Process? _process;
    private int _port;
    private string _secret = StringTable.guh();
    private string? _executablePath;
    /// <summary>
    /// Null means no probe has finished since the last start, because StartAsync resets it to null.
    /// </summary>
    private bool? _upstreamHealthy;

    public bool? UpstreamHealthy => _upstreamHealthy;

    public async Task<bool> ProbeUpstreamsAsync(
        string? outboundProxyUrl,
        CancellationToken cancellationToken = default)
    {
        // Only StartAsync sets this path, so probing before any start returns false and records
        // nothing.
        var executablePath = _executablePath;
        if (string.IsNullOrEmpty(executablePath) || !File.Exists(executablePath))
        {
            return false;
        }

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = executablePath,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            foreach (var dcArg in TelegramDcArguments)
            {
                startInfo.ArgumentList.Add(StringTable.kik());
                startInfo.ArgumentList.Add(dcArg);
            }

            if (!string.IsNullOrWhiteSpace(outboundProxyUrl))
            {
                startInfo.ArgumentList.Add(StringTable.kil());
                startInfo.ArgumentList.Add(outboundProxyUrl.Trim());
            }
            else
            {
                startInfo.ArgumentList.Add(StringTable.kim());
            }

            startInfo.ArgumentList.Add(StringTable.kin());

            using var probe = Process.Start(startInfo);
            if (probe is null)
            {
                return false;
            }

            // Both streams are read at the same time, before waiting for exit, so a child that
            // fills one pipe cannot stall while the other is unread.
            var stdout = probe.StandardOutput.ReadToEndAsync(cancellationToken);
            var stderr = probe.StandardError.ReadToEndAsync(cancellationToken);

            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The wait is capped at 25 seconds on top of whatever deadline the caller's token
            // carries.
            linked.CancelAfter(TimeSpan.FromSeconds(25));

            try
            {
                await probe.WaitForExitAsync(linked.Token);
            }
            catch (OperationCanceledException)
            {
                // When only the 25-second timer fires, the process tree is killed and reading
                // continues with whatever output was produced; a cancelled caller token can
                // instead make the awaited reads throw.
                try
                {
                    probe.Kill(entireProcessTree: true);
                }
                catch
                {
                }
            }

            var combined = await stdout +
                           await stderr;

            // The match is ordinal and case-sensitive over stdout followed by stderr, so the
            // marker may come from either stream.
            var healthy = combined.Contains(StringTable.kio(), StringComparison.Ordinal);
            _upstreamHealthy = healthy;

            if (healthy)
            {
                AppSessionLog.Instance.Info(StringTable.hbx(), StringTable.kip());
            }
            else
            {
                ErrorCatalog.Log(StringTable.hbx(), StringTable.iqq(), StringTable.kiq());
            }

            return healthy;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            AppSessionLog.Instance.Info(StringTable.hbx(), StringTable.kir() + error.Message);
            return false;
        }
    }

    public bool IsRunning
    {
        get
        {
            lock (_sync)
            {
                // True only while a process is tracked and has not exited.
                return _process is { HasExited: false };
            }
        }
    }

    public int Port => _port;
    public string Secret => _secret;

    public async Task StartAsync(
        AppSettings settings,
        AppSettingsStore settingsStore,
        IProgress<string>? progress,
        CancellationToken cancellationToken = default,
        string? outboundProxyUrl = null)
    {
        // Earlier runs are cleared before launching, so a previous instance does not keep holding
        // a port.
        StopProcess();
        KillStaleProcesses();

        _executablePath = await _runtime.EnsureReadyAsync(progress, cancellationToken);
        _upstreamHealthy = null;

        var preferredPort = settings.TelegramMtprotoPort;
        // A port outside 1 to 65535, for example 0 or 70000, falls back to the default MTProto
        // port.
        if (preferredPort is < 1 or > 65535)
        {
            preferredPort = TelegramProxyConfigService.DefaultMtprotoPort;
        }

        _port = TelegramSocks5ProxyService.FindFreePort(
            preferredPort,
            new[] { 1444, 1445, 9050, 9051 });

        _secret = SecretProvider.ResolveSecret(settings);
        // The chosen port and secret are saved before the launch, so a changed port persists even
        // if the start later fails.
        settings.TelegramMtprotoPort = _port;
        settings.TelegramMtprotoSecret = _secret;

        await settingsStore.SaveAsync(settings, cancellationToken);

        progress?.Report(StringTable.kis() + _port + StringTable.gtu());
        AppSessionLog.Instance.Info(
            StringTable.hbx(),
            string.IsNullOrWhiteSpace(outboundProxyUrl)
                ? StringTable.kit() + _port + StringTable.kiv()
                : StringTable.kit() + _port + StringTable.kiu() + outboundProxyUrl);

        var startInfo = new ProcessStartInfo
        {
            FileName = _executablePath,
            WorkingDirectory = Path.GetDirectoryName(_executablePath) ?? _runtime.RuntimeRoot,
            CreateNoWindow = true,
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        startInfo.ArgumentList.Add(StringTable.kiw());
        startInfo.ArgumentList.Add(_port.ToString());
        startInfo.ArgumentList.Add(StringTable.hss());
        startInfo.ArgumentList.Add(StringTable.hay());
        startInfo.ArgumentList.Add(StringTable.kix());
        startInfo.ArgumentList.Add(_secret);

        foreach (var dcArg in TelegramDcArguments)
        {
            startInfo.ArgumentList.Add(StringTable.kik());
            startInfo.ArgumentList.Add(dcArg);
        }

        startInfo.ArgumentList.Add(StringTable.kiy());
        startInfo.ArgumentList.Add(StringTable.kiz());

        if (!string.IsNullOrWhiteSpace(outboundProxyUrl))
        {
            startInfo.ArgumentList.Add(StringTable.kil());
            startInfo.ArgumentList.Add(outboundProxyUrl.Trim());
        }
        else
        {
            startInfo.ArgumentList.Add(StringTable.kim());
        }

        var logPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            StringTable.gtp(),
            StringTable.hnu(),
            StringTable.kja());
        // If the log folder cannot be created, the error is ignored and the process is still given
        // that log path.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
        }
        catch
        {
        }

        startInfo.ArgumentList.Add(StringTable.kjb());
        startInfo.ArgumentList.Add(logPath);
        startInfo.ArgumentList.Add(StringTable.kjc());

        Process? process;
        // Start and assignment share the lock, so IsRunning and StopProcess never see a
        // half-updated reference.
        lock (_sync)
        {
            process = Process.Start(startInfo);
            _process = process;
        }

        if (process is null)
        {
            throw new InvalidOperationException(StringTable.kjd());
        }

        try
        {
            // Waits up to 20,000 ms for the chosen port to start listening.
            await TelegramSocks5ProxyService.WaitUntilListeningAsync(
                    _port,
                    20_000,
                    cancellationToken);
        }
        catch
        {
            var exited = process.HasExited;
            var exitCode = exited ? process.ExitCode.ToString() : StringTable.gws();
            var tail = exited ? StringTable.kjf() + exitCode + StringTable.kjg() : StringTable.kje() + _port + StringTable.kij();
            throw new InvalidOperationException(tail);
        }

        AppSessionLog.Instance.Info(StringTable.hbx(), StringTable.kjh() + _port);
    }

    public async Task StopAsync()
    {
        StopProcess();
        KillStaleProcesses();
        // All the work is synchronous; the completed task is awaited only to fit the async
        // signature.
        await Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }

    private void StopProcess()
    {
        // The reference is taken and cleared under the lock, so two concurrent stops cannot both
        // kill and dispose the same process.
        var process = default(Process);
        lock (_sync)
        {
            process = _process;
            _process = null;
        }

        if (process is null)
        {
            return;
        }

        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
        }
        finally
        {
            process.Dispose();
        }
    }

    private static void KillStaleProcesses()
    {
        // Every process with these names is killed, whoever started it, including instances left
        // over from earlier sessions.
        var names = new[] { StringTable.inm(), StringTable.jih(), StringTable.jig() };
        foreach (var name in names)
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                using (process)
                {
                    try
                    {
                        process.Kill(entireProcessTree: true);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
