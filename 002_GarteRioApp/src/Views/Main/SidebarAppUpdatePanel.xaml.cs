using System.Windows.Controls;

namespace GarteRio.App.Views.Main;

public partial class SidebarAppUpdatePanel : UserControl
{
    /// <summary>
    /// Code-behind only; all content and bindings are defined in the XAML.
    /// </summary>
    public SidebarAppUpdatePanel()
    {
        InitializeComponent();
    }
}
