/*
 * Code-behind that only loads this control's XAML-defined content.
 */
using System.Windows.Controls;

namespace GarteRio.App.Views.Main;

public partial class MainHeaderPanel : UserControl
{
    public MainHeaderPanel()
    {
        InitializeComponent();
    }
}
