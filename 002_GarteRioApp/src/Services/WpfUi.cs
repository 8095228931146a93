/*
 * Runs actions on the WPF UI thread. Each method reads the current application's dispatcher. When
 * there is no dispatcher, or the caller is already on its thread, the action runs inline;
 * otherwise it is marshalled at Normal priority.
 */
using System.Windows;
using System.Windows.Threading;

namespace GarteRio.App.Services;

/// <summary>Garante que atualizacoes de UI rodem na thread principal do WPF.</summary>
public static class WpfUi
{
    /// <summary>
    /// Blocks the calling thread until the dispatcher has run the action.
    /// </summary>
    public static void Invoke(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.Invoke(action, DispatcherPriority.Normal);
    }

    /// <summary>Executa acao assincrona de UI na thread principal.</summary>
    public static async Task InvokeAsync(Func<Task> action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            await action();
            return;
        }

        // The dispatcher's task completes as soon as the delegate returns its Task, so the inner
        // task is awaited as well, to wait for the whole async action and surface its exceptions.
        var inner = await dispatcher.InvokeAsync(action, DispatcherPriority.Normal).Task;
        await inner;
    }

    /// <summary>
    /// The caller is not blocked; the returned task completes once the dispatcher has run the
    /// action.
    /// </summary>
    public static Task InvokeAsync(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        return dispatcher.InvokeAsync(action, DispatcherPriority.Normal).Task;
    }
}
