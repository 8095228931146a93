/*
 * Code-behind limited to loading the control's XAML-defined layout.
 */
using System.Windows.Controls;

namespace GarteRio.App.Views.Main;

public partial class RenewalPanel : UserControl
{
    public RenewalPanel()
    {
        InitializeComponent();
    }
}
