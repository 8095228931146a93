using System.Windows;

namespace GarteRio.Installer;

public partial class App : Application
{
}
