/*
 * Code-behind that only loads the markup defined in XAML.
 */
using System.Windows.Controls;

namespace GarteRio.App.Views.Main;

public partial class ServiceLinksShellPanel : UserControl
{
    public ServiceLinksShellPanel()
    {
        InitializeComponent();
    }
}
