using JsonSourceGeneration;

namespace GarteRio.App.Services;

/// <summary>
/// Владелец единственного канала к службе GarteRio Core — повышенному помощнику, который запускает
/// движки, когда у приложения нет прав администратора.
/// </summary>
public static class HostManager
{
    private const string PipeName = "GarteRio.Core";

    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    private static readonly PipeClient Client = new(PipeName);

    /// <summary>
    /// The service is there when its pipe is: Windows lists pipe servers under \\.\pipe\.
    /// </summary>
    public static bool IsHostInstalled() =>
        OperatingSystem.IsWindows() && File.Exists(@"\\.\pipe\" + PipeName);

    public static async Task EnsureConnectedAsync(CancellationToken ct)
    {
        if (!Client.IsConnected)
            await Client.ConnectAsync(ConnectTimeout, ct).ConfigureAwait(false);
    }

    /// <summary>The host starts the program elevated with the given working folder and arguments.</summary>
    public static async Task StartEngineAsync(string exe, string workDir, IReadOnlyList<string> args, CancellationToken ct)
    {
        await EnsureConnectedAsync(ct).ConfigureAwait(false);
        await Client.StartEngineAsync(exe, workDir, args, ct).ConfigureAwait(false);
    }

    public static async Task StopEngineAsync(string exe, string workDir, IReadOnlyList<string> args, CancellationToken ct)
    {
        await EnsureConnectedAsync(ct).ConfigureAwait(false);
        await Client.StopEngineAsync(exe, workDir, args, ct).ConfigureAwait(false);
    }

    /// <summary>Ends the session with the host; the next call connects again.</summary>
    public static Task CloseSessionAsync(CancellationToken ct) =>
        Client.IsConnected ? Client.DisconnectAsync(ct) : Task.CompletedTask;
}
