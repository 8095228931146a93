using System.ComponentModel;
using System.Windows;
using GarteRio.App.ViewModels;

namespace GarteRio.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Closing the window hides it to the tray when MinimizeToTrayOnClose is set (the tray, the
    /// show signal and the watchdog bring it back), else it runs the app's exit routine. A close
    /// that the exit routine itself started passes through.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (Application.Current is not App app || app.IsExiting)
            return;

        e.Cancel = true;
        if (DataContext is MainViewModel { MinimizeToTrayOnClose: true })
        {
            Hide();
            ShowInTaskbar = false;
            return;
        }

        _ = app.ExitAsync();
    }
}
