/*
 * Gives callers one entry point to the DPI engine. Install state, update checks, readiness and
 * profile discovery are forwarded to a private DpiEngineRuntimeService, while starting, waiting,
 * stopping and the running check are forwarded to the static DpiHiddenLauncher. The class holds no
 * state beyond that runtime instance, so each member is a single forwarding call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GarteRio.App.Models;

namespace GarteRio.App.Services;

public sealed class DpiEngineService
{
    /// <summary>
    /// Created once per DpiEngineService, so every runtime-backed member of one instance shares it.
    /// </summary>
    private readonly DpiEngineRuntimeService _runtime = new();

    public string RuntimeRoot => _runtime.RuntimeRoot;

    public string? GetInstalledTag() => _runtime.GetInstalledTag();

    public Task<DpiUpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken = default) =>
        _runtime.CheckForUpdateAsync(cancellationToken);

    public Task<string> EnsureReadyAsync(IProgress<string>? progress, CancellationToken cancellationToken) =>
        _runtime.EnsureReadyAsync(progress, cancellationToken);

    public IReadOnlyList<string> DiscoverProfiles() => _runtime.DiscoverProfiles();

    public Task PrepareLaunchAsync(CancellationToken cancellationToken = default) =>
        DpiHiddenLauncher.TryEnsureElevatedSessionAsync(cancellationToken);

    public Task StartProfileAsync(
        string engineRoot,
        string profileFileName,
        CancellationToken cancellationToken = default) =>
        DpiHiddenLauncher.StartBatAsync(engineRoot, profileFileName, cancellationToken);

    /// <summary>
    /// Synchronous counterpart of StartProfileAsync; it calls the launcher's blocking method.
    /// </summary>
    public void StartProfile(string engineRoot, string profileFileName) =>
        DpiHiddenLauncher.StartBat(engineRoot, profileFileName);

    /// <summary>
    /// Passes a fixed 30000 as the first argument to WaitForWinwsAsync and forwards the
    /// cancellation token.
    /// </summary>
    public Task WaitUntilRunningAsync(CancellationToken cancellationToken = default) =>
        DpiHiddenLauncher.WaitForWinwsAsync(30000, cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken = default) =>
        DpiHiddenLauncher.StopAllAsync(cancellationToken);

    public void Stop() => DpiHiddenLauncher.StopAll();

    public bool IsRunning() => DpiHiddenLauncher.IsEngineRunning();
}
