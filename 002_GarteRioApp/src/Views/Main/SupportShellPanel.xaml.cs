/*
 * Keeps the support panel's DataContext set to the support view model. When the DataContext is
 * anything else, it takes SupportShellVm from a MainViewModel found in its own DataContext or the
 * window's, rechecking on every change and on load.
 */
using System.Windows;
using System.Windows.Controls;
using GarteRio.App.ViewModels;

namespace GarteRio.App.Views.Main;

public partial class SupportShellPanel : UserControl
{
    public SupportShellPanel()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        OnDataContextChanged();
    }

    private void OnDataContextChanged(object sender, RoutedEventArgs e)
    {
        OnDataContextChanged();
    }

    private void OnDataContextChanged()
    {
        // Returning here also stops the reassignment below from triggering itself again through
        // DataContextChanged.
        if (DataContext is SupportViewModel)
            return;

        var vm = DataContext as MainViewModel
            ?? (Window.GetWindow(this) as FrameworkElement)?.DataContext as MainViewModel;
        if (vm?.SupportShellVm != null)
            DataContext = vm.SupportShellVm;
    }
}
