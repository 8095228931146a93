/*
 * Shows one overlay page at a time, chosen by the main view model's ActiveShellView, and hides all
 * the others. It tracks a MainViewModel taken from its own DataContext or from the host window's,
 * and re-subscribes to PropertyChanged whenever DataContext changes or the control loads. A change
 * of ActiveShellView switches pages with a fade-and-slide entry, while the first apply after
 * attaching is instant. The Support page receives its own view model as DataContext.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using GarteRio.App.Models;
using GarteRio.App.ViewModels;

namespace GarteRio.App.Views.Main;

public partial class ShellOverlayPanel : UserControl
{
    /// <summary>
    /// Model this control is subscribed to, kept so the handler can be detached before another
    /// model is attached.
    /// </summary>
    private MainViewModel? _vm;
    private FrameworkElement? _transitionElement;

    public ShellOverlayPanel()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // Loaded reruns the lookup because Window.GetWindow returns null while the control is not
        // yet in a window, so a DataContext change before that can find no model.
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
        // Detaching first means repeated Loaded or DataContext events never leave two
        // subscriptions on one model.
        if (_vm != null)
            _vm.PropertyChanged -= OnVmPropertyChanged;

        _vm = DataContext as MainViewModel
            ?? (Window.GetWindow(this) as FrameworkElement)?.DataContext as MainViewModel;

        if (_vm == null)
            return;

        _vm.PropertyChanged += OnVmPropertyChanged;
        // Not animated, so attaching shows the current page at once.
        ApplyShellView(_vm.ActiveShellView, animate: false);
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.ActiveShellView))
        {
            // A null model falls back to None, which leaves every page hidden.
            ApplyShellView(_vm?.ActiveShellView ?? AppShellView.None, animate: true);
            return;
        }

        if (e.PropertyName == nameof(MainViewModel.SupportShellVm))
        {
            // Rebinds only while Support is showing; otherwise ApplyShellView assigns it the next
            // time Support is chosen.
            if (_vm?.ActiveShellView == AppShellView.Support && _vm.SupportShellVm != null)
                SupportView.DataContext = _vm.SupportShellVm;
        }
    }

    private void ApplyShellView(AppShellView view, bool animate)
    {
        HideAllShells();

        // Support and None sit outside the scroll viewer. For example, Settings shows the scroll
        // viewer and its title, while Support shows only SupportView.
        var showOverlay = view is not AppShellView.Support and not AppShellView.None;
        MainScrollViewer.Visibility = showOverlay ? Visibility.Visible : Visibility.Collapsed;
        SupportView.Visibility = view == AppShellView.Support ? Visibility.Visible : Visibility.Collapsed;
        SettingsTitle.Visibility =
            view == AppShellView.Settings
                ? Visibility.Visible
                : Visibility.Collapsed;

        // Values not listed map to null, which leaves every page collapsed.
        var visible = view switch
        {
            AppShellView.Settings => (FrameworkElement?)SettingsView,
            AppShellView.Account => AccountView,
            AppShellView.Renewal => RenewalView,
            AppShellView.Support => SupportView,
            AppShellView.Login => LoginView,
            AppShellView.LinkDevice => LinkDeviceView,
            AppShellView.Update => UpdateView,
            AppShellView.ServiceLinks => ServiceLinksView,
            AppShellView.TelegramSetup => TelegramSetupView,
            AppShellView.Auth => AuthView,
            AppShellView.Help => HelpView,
            _ => null
        };

        if (visible != null)
        {
            visible.Visibility = Visibility.Visible;

            if (view == AppShellView.Support)
            {
                if (_vm?.SupportShellVm != null)
                    SupportView.DataContext = _vm.SupportShellVm;
            }

            if (animate)
            {
                PlayEntryAnimation(visible);
            }
            else
            {
                visible.Opacity = 1;
                // A fresh zero transform drops any offset left by an earlier entry animation.
                visible.RenderTransform = new System.Windows.Media.TranslateTransform(0, 0);
            }

            _transitionElement = visible;
        }
        else
        {
            _transitionElement = null;
        }
    }

    /// <summary>
    /// Starts the page transparent and 16 units low, then fades opacity from 0 to 1 over 280 ms and
    /// slides Y from 16 to 0 over 320 ms, both easing out, so the slide ends 40 ms after the fade.
    /// </summary>
    private static void PlayEntryAnimation(FrameworkElement element)
    {
        element.Opacity = 0;
        var transform = new System.Windows.Media.TranslateTransform(0, 16);
        element.RenderTransform = transform;
        element.RenderTransformOrigin = new Point(0.5, 0);

        var opacity = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280))
        {
            EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
        };
        var slide = new System.Windows.Media.Animation.DoubleAnimation(16, 0, TimeSpan.FromMilliseconds(320))
        {
            EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
        };

        element.BeginAnimation(UIElement.OpacityProperty, opacity);
        transform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slide);
    }

    /// <summary>
    /// PasswordBox.Password cannot be data-bound, so the two password boxes of the overlay push
    /// their text to the view model on every change.
    /// </summary>
    private void OnAuthPasswordChanged(object sender, RoutedEventArgs e)
    {
        // Skipped silently when the auth page's DataContext is not an AuthViewModel.
        if (AuthView.DataContext is AuthViewModel auth)
            auth.Password = ((PasswordBox)sender).Password;
    }

    private void OnAccountEmailPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_vm != null)
            _vm.AccountEmailPassword = ((PasswordBox)sender).Password;
    }

    /// <summary>
    /// Collapses every page, after which ApplyShellView reveals at most one; a page added to the
    /// switch must also be collapsed here.
    /// </summary>
    private void HideAllShells()
    {
        SettingsView.Visibility = Visibility.Collapsed;
        AccountView.Visibility = Visibility.Collapsed;
        RenewalView.Visibility = Visibility.Collapsed;
        SupportView.Visibility = Visibility.Collapsed;
        LoginView.Visibility = Visibility.Collapsed;
        LinkDeviceView.Visibility = Visibility.Collapsed;
        UpdateView.Visibility = Visibility.Collapsed;
        ServiceLinksView.Visibility = Visibility.Collapsed;
        TelegramSetupView.Visibility = Visibility.Collapsed;
        AuthView.Visibility = Visibility.Collapsed;
        HelpView.Visibility = Visibility.Collapsed;
    }
}
