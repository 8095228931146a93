using System.ComponentModel;
using System.Diagnostics;

namespace GarteRio.App.Services;

/// <summary>
/// Restarts the app with administrator rights. The elevated copy gets the resume flag and the
/// parent's process id, so it can wait for the parent to exit (and free the single-instance slot)
/// before it resumes the connect the parent asked for.
/// </summary>
public static class AdminRelauncher
{
    public const string ResumeArgument = "--resume-elevated";

    public static bool IsResumeLaunch() => ParentProcessId(Environment.GetCommandLineArgs()) is not null;

    public static Task WaitForParentExitAsync() =>
        WaitForExitAsync(ParentProcessId(Environment.GetCommandLineArgs()), TimeSpan.FromSeconds(15));

    /// <summary>
    /// False when the user declines the UAC prompt or the copy cannot be started.
    /// </summary>
    public static bool TryRelaunchElevated()
    {
        try
        {
            var path = Environment.ProcessPath;
            if (string.IsNullOrEmpty(path))
                return false;
            Process.Start(new ProcessStartInfo(path, $"{ResumeArgument} {Environment.ProcessId}")
            {
                UseShellExecute = true,
                Verb = "runas",
            });
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    internal static int? ParentProcessId(IReadOnlyList<string> args)
    {
        for (var i = 0; i < args.Count - 1; i++)
        {
            if (args[i] == ResumeArgument && int.TryParse(args[i + 1], out var pid))
                return pid;
        }

        return null;
    }

    /// <summary>
    /// Returns when the process is gone, was never there, or the timeout passes.
    /// </summary>
    internal static async Task WaitForExitAsync(int? processId, TimeSpan timeout)
    {
        if (processId is null)
            return;
        try
        {
            using var process = Process.GetProcessById(processId.Value);
            using var cts = new CancellationTokenSource(timeout);
            await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
        }
        catch (ArgumentException)
        {
        }
        catch (OperationCanceledException)
        {
        }
    }
}
