/*
 * Code-behind for the login overlay: it finds the main view model through the host window's
 * DataContext, passes it the typed password, then runs its confirm command, or shows a hint when
 * the command cannot execute.
 */
using System.Windows;
using System.Windows.Controls;
using GarteRio.App.ViewModels;

namespace GarteRio.App.Views.Main;

public partial class LoginShellPanel : UserControl
{
    public LoginShellPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Looked up on every access, so it is null until the control sits in a window whose
    /// DataContext is a MainViewModel.
    /// </summary>
    private MainViewModel? Vm => (Window.GetWindow(this) as FrameworkElement)?.DataContext as MainViewModel;

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        if (Vm == null)
        {
            MessageBox.Show(Strings.S.MainViewIsUnavailable, Strings.S.MsgLabel, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Vm.SetLoginShellPassword(PasswordField.Password);
        if (Vm.ConfirmLoginShellCommand.CanExecute(null))
        {
            Vm.ConfirmLoginShellCommand.Execute(null);
            return;
        }

        MessageBox.Show(Strings.S.CheckLoginPasswordOrInternet, Strings.S.MsgLabel, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OnCloseShell(object sender, RoutedEventArgs e)
    {
        if (Vm?.CloseShellCommand.CanExecute(null) == true)
            Vm.CloseShellCommand.Execute(null);
    }
}
