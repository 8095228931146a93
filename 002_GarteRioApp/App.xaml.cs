using System.Windows;

namespace GarteRio.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var window = new MainWindow();
        MainWindow = window;
        window.Closed += (_, _) => Shutdown(0);
        window.Show();
    }
}
