/*
 * Code-behind that does nothing beyond loading its XAML content.
 */
using System.Windows.Controls;

namespace GarteRio.App.Views.Main;

public partial class PingBarsIndicator : UserControl
{
    public PingBarsIndicator()
    {
        InitializeComponent();
    }
}
