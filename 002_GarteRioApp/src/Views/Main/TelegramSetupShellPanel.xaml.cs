/*
 * Fills the proxy setup overlay from the main view model's setup info each time the panel becomes
 * visible, and keeps the link for opening or copying in a field. Without info it shows
 * placeholders and disables both link buttons. The finish button passes the dismiss checkbox state
 * to the view model's dismiss command.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using GarteRio.App.Models;
using GarteRio.App.Strings;
using GarteRio.App.ViewModels;

namespace GarteRio.App.Views.Main;

public partial class TelegramSetupShellPanel : UserControl
{
    /// <summary>
    /// Link used by the open and copy buttons, replaced on each refresh.
    /// </summary>
    private string _openUrl = S.DefaultTelegramConnectUrl;
    public TelegramSetupShellPanel()
    {
        InitializeComponent();
        IsVisibleChanged += OnIsVisibleChanged;
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Refreshes only when shown, so data that changed while hidden appears the next time the
        // panel is shown.
        if (e.NewValue is true)
            OnLoaded(this, new RoutedEventArgs());
    }

    private MainViewModel? Vm => (Window.GetWindow(this) as FrameworkElement)?.DataContext as MainViewModel;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var info = Vm?.TelegramSetupInfo;
        if (info == null)
        {
            _openUrl = S.DefaultTelegramConnectUrl;
            ProxyStatusText.Text = S.TgShellNoTelegram;
            HostText.Text = S.HostPlaceholder;
            PortText.Text = S.PortPlaceholder;
            SecretText.Visibility = Visibility.Collapsed;
            OpenLinkButton.IsEnabled = false;
            CopyLinkButton.IsEnabled = false;
            return;
        }

        _openUrl = info.TelegramUrl;
        // A blank link disables both buttons, and the handlers below check it again.
        OpenLinkButton.IsEnabled = !string.IsNullOrWhiteSpace(_openUrl);
        CopyLinkButton.IsEnabled = !string.IsNullOrWhiteSpace(_openUrl);

        HostText.Text = S.ServerLabelPrefix + info.Host;
        PortText.Text = $"{S.PortLabelPrefix}{info.Port}";
        // Only MtProto shows a secret line. For example, MtProto with an empty Secret shows the
        // no-secret label, and any other protocol hides the line.
        SecretText.Text = info.Protocol == TelegramProxyProtocol.MtProto && !string.IsNullOrEmpty(info.Secret)
            ? S.SecretPresentLabel + info.Secret
            : S.NoSecretRequiredLabel;
        SecretText.Visibility = info.Protocol == TelegramProxyProtocol.MtProto
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Vm is not null here because info was read from it.
        ProxyStatusText.Text = Vm!.TelegramSetupProxyRunning
            ? S.TgShellRuntimeRunning
            : S.TgShellRuntimeStopped;
        HintText.Text = S.TgShellRuntimeHint;
    }

    private void OnOpenTelegram(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_openUrl))
        {
            MessageBox.Show(S.MissingTelegramLinkText, S.TelegramShortLabel, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // UseShellExecute lets the shell open the link with its registered handler; failures
            // are shown rather than thrown.
            Process.Start(new ProcessStartInfo(_openUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(S.OpenTelegramFailedPrefix + ex.Message, S.TelegramShortLabel, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnCopyLink(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_openUrl))
        {
            MessageBox.Show(S.MissingTelegramLinkText, S.TelegramShortLabel, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Clipboard access can throw, for example when another process holds the clipboard,
            // which the catch below reports.
            Clipboard.SetText(_openUrl);
            MessageBox.Show(S.LinkCopiedText, S.TelegramShortLabel, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(S.CopyTelegramLinkFailedPrefix + ex.Message, S.TelegramShortLabel, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnCompleteTelegramShell(object sender, RoutedEventArgs e)
    {
        // The same checkbox value goes to CanExecute and Execute; a missing or refusing model gets
        // a warning instead.
        if (Vm?.DismissTelegramSetupShellCommand.CanExecute(DismissCheckBox.IsChecked == true) == true)
            Vm.DismissTelegramSetupShellCommand.Execute(DismissCheckBox.IsChecked == true);
        else
            MessageBox.Show(S.MainViewIsUnavailable, S.TelegramShortLabel, MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
