/*
 * Debounces calls onto the WPF UI thread. Each Pulse cancels the pending delay and starts a new
 * one, so _action runs once, through the dispatcher, after _delayMs passes with no further Pulse.
 */
using System.Windows;
using System.Windows.Threading;

namespace GarteRio.App.Services;

public sealed class UiDispatcherThrottle : IDisposable
{
    private readonly object _gate = new();
    private readonly Action _action;
    private readonly int _delayMs;
    private CancellationTokenSource? _cts;

    public UiDispatcherThrottle(Action action, int delayMs = 250)
    {
        _action = action;
        _delayMs = delayMs;
    }

    public void Pulse()
    {
        lock (_gate)
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            // The task is discarded on purpose. Cancellation ends it quietly through the
            // OperationCanceledException catch.
            _ = FireAfterDelay(_cts.Token);
        }
    }

    private async Task FireAfterDelay(CancellationToken ct)
    {
        try
        {
            await Task.Delay(_delayMs, ct);
            // When Application.Current is null, the action is skipped without error.
            Application.Current?.Dispatcher.Invoke(_action);
        }
        catch (OperationCanceledException) { }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }
    }
}
