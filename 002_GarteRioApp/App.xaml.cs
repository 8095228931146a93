using System.Windows;
using System.Windows.Media;
using GarteRio.App.Helpers;
using GarteRio.App.Services;
using GarteRio.App.ViewModels;
using GarteRio.Text;

namespace GarteRio.App;

public partial class App : Application
{
    private AppTrayService? _tray;
    private MainViewModel? _vm;
    private int _exiting;

    /// <summary>True once the exit routine has started; the main window then closes for real.</summary>
    public bool IsExiting => _exiting != 0;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The installer and the uninstall script run these two without UI and without taking the
        // single-instance slot.
        if (HasArgument(e.Args, "--cleanup-network"))
        {
            NetworkCleanupService.RestoreOnShutdown();
            Shutdown(0);
            return;
        }

        if (HasArgument(e.Args, "--quit"))
        {
            SingleInstance.SignalQuitAndWait(TimeSpan.FromSeconds(12));
            Shutdown(0);
            return;
        }

        if (InstallGuard.RedirectToInstalled(e.Args))
        {
            Shutdown(0);
            return;
        }

        // An elevated relaunch starts while its parent still holds the slot, so it waits for the
        // parent to exit; a second ordinary start shows the first one instead.
        if (!SingleInstance.TryAcquire(AdminRelauncher.IsResumeLaunch() ? TimeSpan.FromSeconds(15) : TimeSpan.Zero))
        {
            SingleInstance.SignalExisting();
            Shutdown(0);
            return;
        }

        InstallGuard.FixAutostartPath();

        // DpiUpdateStatusToBrushConverter looks these up under the string table's keys.
        Resources[StringTable.DpiPillUpToDateKey()] = FrozenBrush(0x22, 0xC5, 0x5E);
        Resources[StringTable.DpiPillUpdateAvailableKey()] = FrozenBrush(0xE8, 0xB4, 0x48);
        Resources[StringTable.DpiPillNoLinkKey()] = FrozenBrush(0xEF, 0x44, 0x44);
        Resources[StringTable.DpiPillUnknownKey()] = FrozenBrush(0x45, 0x4D, 0x5C);

        _tray = new AppTrayService(ExitAsync);
        _tray.Initialize();

        _vm = new MainViewModel();
        // The elevated copy takes over: this one leaves through the same exit routine.
        _vm.ExitForElevationRequested += () => Dispatcher.InvokeAsync(ExitAsync);
        var window = new MainWindow { DataContext = _vm };
        MainWindow = window;
        AppBranding.ApplyWindowIcon(window);

        SingleInstance.ListenForShow(AppTrayService.RequestShowWindow);
        SingleInstance.ListenForQuit(() => Dispatcher.InvokeAsync(ExitAsync));
        InstallGuard.StartWatchdog(AppTrayService.RequestShowWindow);

        _ = StartAsync(window, _vm);
    }

    /// <summary>
    /// A Windows-start launch stays in the tray, and so does every start the saved settings ask to
    /// (StartMinimizedToTray); they are read before the window would show, so it never flashes.
    /// </summary>
    private static async Task StartAsync(MainWindow window, MainViewModel vm)
    {
        var settings = await new AppSettingsStore().LoadAsync();
        if (!AutostartLaunchHelper.IsAutostartLaunch() && !settings.StartMinimizedToTray)
            window.Show();
        await vm.StartAsync();
    }

    /// <summary>
    /// The one exit routine (tray Exit, the quit signal, closing the window without the tray, an
    /// elevated relaunch): stops the modules, restores the network, removes the tray icon and
    /// ends the process. Later calls while it runs do nothing.
    /// </summary>
    public async Task ExitAsync()
    {
        if (Interlocked.Exchange(ref _exiting, 1) != 0)
            return;
        try
        {
            if (_vm != null)
                await _vm.StopAsync();
        }
        catch
        {
            // A module that fails to stop must not keep the process alive; the restore below
            // still stops the processes this app started.
        }

        // RestoreOnShutdown blocks, so it runs off the UI thread.
        await Task.Run(NetworkCleanupService.RestoreOnShutdown);
        _tray?.Dispose();
        _tray = null;
        Shutdown(0);
    }

    /// <summary>
    /// Also reached by a Shutdown that bypasses ExitAsync (the app updater), so the tray icon
    /// never outlives the process.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        base.OnExit(e);
    }

    private static bool HasArgument(string[] args, string name) =>
        args.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));

    private static SolidColorBrush FrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
