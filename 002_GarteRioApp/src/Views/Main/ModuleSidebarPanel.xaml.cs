/*
 * Code-behind whose only job is loading the XAML markup.
 */
using System.Windows.Controls;

namespace GarteRio.App.Views.Main;

public partial class ModuleSidebarPanel : UserControl
{
    public ModuleSidebarPanel()
    {
        InitializeComponent();
    }
}
