/*
 * This MainViewModel partial holds the shell overlay state and the handlers that react when bound
 * properties change. The hand-written setters share one pattern: return on an equal value, raise
 * PropertyChanging, store the field, run an Apply or On handler, then raise PropertyChanged, so
 * each handler already sees the new value. Apply handlers that don't return early copy the value
 * into the shared settings object and start a save they don't await, then refresh dependent
 * notifications, command CanExecute states or running services. Closing the shell drops its view
 * models and completes any task handed out by CreateShellCloseWaiter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarteRio.App.Models;
using GarteRio.App.Services;
using GarteRio.Text;

namespace GarteRio.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Selects which overlay page is shown; AppShellView.None means no overlay is open.
    /// </summary>
    public AppShellView ActiveShellView
    {
        get => shellView;
        set
        {
            if (EqualityComparer<AppShellView>.Default.Equals(shellView, value))
                return;
            OnPropertyChanging();
            shellView = value;
            // The handler runs after the field is stored, so the dependent flags it raises already
            // read the new view, and they are raised before ActiveShellView's own notification.
            OnActiveShellViewChanged(value);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The card flags and IsShellOverlayOpen are computed from ActiveShellView and have no backing
    /// fields, so this is where bindings learn they changed.
    /// </summary>
    private void OnActiveShellViewChanged(AppShellView value)
    {
        OnPropertyChanged(nameof(ShowVpnSettingsCards));
        OnPropertyChanged(nameof(ShowDpiSettingsCards));
        OnPropertyChanged(nameof(ShowTgWsProxySettingsCards));
        OnPropertyChanged(nameof(ShowGlobalSettingsCards));
        OnPropertyChanged(nameof(IsShellOverlayOpen));
        // Leaving the support page drops its view model, which stops its refresh timer.
        if (value != AppShellView.Support)
            SupportShellVm = null;
    }

    public bool IsShellOverlayOpen => ActiveShellView != AppShellView.None;

    /// <summary>
    /// Computed from IsBusy, so a binding sees a new value only when a change notification for this
    /// name is raised.
    /// </summary>
    public bool CanCloseShell => !IsBusy;

    /// <summary>
    /// Example: with Settings open on tab 0 the DPI and Telegram cards show and the VPN cards hide;
    /// on tab 1 only the VPN cards of the two show; the global cards show on any tab while Settings
    /// is open.
    /// </summary>
    public bool ShowDpiSettingsCards => ActiveShellView == AppShellView.Settings && MainTabIndex == 0;
    /// <summary>
    /// Telegram proxy cards always appear and hide together with the DPI cards.
    /// </summary>
    public bool ShowTgWsProxySettingsCards => ShowDpiSettingsCards;
    public bool ShowVpnSettingsCards => ActiveShellView == AppShellView.Settings && MainTabIndex == 1;
    public bool ShowGlobalSettingsCards => ActiveShellView == AppShellView.Settings;

    /// <summary>
    /// Only switches the page; it creates no shell view model and does not complete a pending close
    /// waiter, even when one page replaces another.
    /// </summary>
    public void OpenShell(AppShellView view) => ActiveShellView = view;

    /// <summary>
    /// Closes the overlay, drops the shell view models (the support one stops its refresh) and
    /// releases whoever waits for the close.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunShellClose))]
    private void CloseShell()
    {
        ActiveShellView = AppShellView.None;
        SupportShellVm = null;
        ServiceLinksShellVm = null;
        AuthShellVm = null;
        LoginShellVm = null;
        LinkDeviceShellVm = null;
        // The waiter is taken and the field cleared before completing it, so a later
        // CreateShellCloseWaiter call starts a fresh, uncompleted source instead of reusing the
        // finished one.
        var waiter = shellCloseCompletion;
        shellCloseCompletion = null;
        waiter?.TrySetResult(true);
    }

    /// <summary>
    /// Completes when the shell open now is closed. Callers open the shell first, then await this.
    /// </summary>
    private Task CreateShellCloseWaiter()
    {
        // The ??= makes every caller during one open shell share the same task, so a single close
        // releases them all. RunContinuationsAsynchronously keeps the awaiting code from running
        // inside CloseShell's own call.
        shellCloseCompletion ??= new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        return shellCloseCompletion.Task;
    }

    [RelayCommand]
    private void ShowHelp() => OpenShell(AppShellView.Help);

    [RelayCommand]
    private async Task DismissTelegramSetupShell(bool dontShowAgain)
    {
        // The save is awaited only when the user asked not to see the dialog again; if that save
        // throws, the exception leaves before CloseShell runs and the overlay stays open.
        if (dontShowAgain)
        {
            settings.TelegramSetupDialogDismissed = true;
            await appSettingsStore.SaveAsync(settings);
        }

        CloseShell();
    }

    public SupportViewModel? SupportShellVm
    {
        get => supportVm;
        set
        {
            // Assigning the instance already held returns here, so it is not disposed while still
            // in use.
            if (EqualityComparer<SupportViewModel?>.Default.Equals(supportVm, value))
                return;
            OnPropertyChanging();
            // The replaced support view model is disposed, so it stops polling the API.
            supportVm?.Dispose();
            supportVm = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Unlike SupportShellVm, this setter and the Auth, Login and LinkDevice setters below only
    /// replace the reference and dispose nothing.
    /// </summary>
    public ServiceLinksViewModel? ServiceLinksShellVm
    {
        get => serviceLinksVm;
        set
        {
            if (EqualityComparer<ServiceLinksViewModel?>.Default.Equals(serviceLinksVm, value))
                return;
            OnPropertyChanging();
            serviceLinksVm = value;
            OnPropertyChanged();
        }
    }

    public AuthViewModel? AuthShellVm
    {
        get => authVm;
        set
        {
            if (EqualityComparer<AuthViewModel?>.Default.Equals(authVm, value))
                return;
            OnPropertyChanging();
            authVm = value;
            OnPropertyChanged();
        }
    }

    public LoginViewModel? LoginShellVm
    {
        get => loginVm;
        set
        {
            if (EqualityComparer<LoginViewModel?>.Default.Equals(loginVm, value))
                return;
            OnPropertyChanging();
            loginVm = value;
            OnPropertyChanged();
        }
    }

    public LinkDeviceViewModel? LinkDeviceShellVm
    {
        get => linkDeviceVm;
        set
        {
            if (EqualityComparer<LinkDeviceViewModel?>.Default.Equals(linkDeviceVm, value))
                return;
            OnPropertyChanging();
            linkDeviceVm = value;
            OnPropertyChanged();
        }
    }

    public TelegramConnectionInfo? TelegramSetupInfo
    {
        get => telegramInfo;
        set
        {
            if (EqualityComparer<TelegramConnectionInfo?>.Default.Equals(telegramInfo, value))
                return;
            OnPropertyChanging();
            telegramInfo = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Plain UI flag with no persistence and no dependent notifications.
    /// </summary>
    public bool TelegramSetupProxyRunning
    {
        get => telegramSetupProxyRunning;
        set
        {
            if (telegramSetupProxyRunning == value)
                return;
            OnPropertyChanging();
            telegramSetupProxyRunning = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Backed by the field isExpertMode, so that field and this mode always hold the same value. A
    /// change is saved at once and may close the settings page, so set it only from user intent.
    /// </summary>
    public bool IsExpertMode
    {
        get => isExpertMode;
        set
        {
            if (isExpertMode == value)
                return;
            OnPropertyChanging();
            isExpertMode = value;
            ApplyUiExpertMode(value);
            OnPropertyChanged();
        }
    }

    private void ApplyUiExpertMode(bool value)
    {
        settings.UiExpertMode = value;
        // The save is not awaited, so the setter returns before the settings are written and a
        // failed save is not reported here.
        _ = appSettingsStore.SaveAsync(settings);
        // CloseShell also drops every shell view model and releases close waiters, not only the
        // settings page.
        if (ActiveShellView == AppShellView.Settings)
            CloseShell();
        NotifySimpleProperties();
    }

    public SimpleMode SimpleMode
    {
        get => simpleMode;
        set
        {
            if (EqualityComparer<SimpleMode>.Default.Equals(simpleMode, value))
                return;
            OnPropertyChanging();
            simpleMode = value;
            ApplySimpleMode(value);
            OnPropertyChanged();
        }
    }

    private void ApplySimpleMode(SimpleMode value)
    {
        settings.SimpleMode = value;
        _ = appSettingsStore.SaveAsync(settings);
        // Going through the property raises the picker's own change notification when it was open;
        // a closed picker makes this a no-op.
        IsSimpleServerPickerOpen = false;
        NotifySimpleProperties();
    }

    /// <summary>
    /// Backed by the field simpleServerCountry. A null country is stored and saved as null, like any
    /// other value.
    /// </summary>
    public string? SimpleServerCountry
    {
        get => simpleServerCountry;
        set
        {
            if (EqualityComparer<string?>.Default.Equals(simpleServerCountry, value))
                return;
            OnPropertyChanging();
            simpleServerCountry = value;
            ApplySimpleServerCountry(value);
            OnPropertyChanged();
        }
    }

    private void ApplySimpleServerCountry(string? value)
    {
        settings.SimpleServerCountry = value;
        _ = appSettingsStore.SaveAsync(settings);
        NotifySimpleProperties();
    }

    /// <summary>
    /// Backed by the field isSimpleServerPickerOpen. Plain state with no persistence, closed by
    /// ApplySimpleMode on every mode change.
    /// </summary>
    public bool IsSimpleServerPickerOpen
    {
        get => isSimpleServerPickerOpen;
        set
        {
            if (isSimpleServerPickerOpen == value)
                return;
            OnPropertyChanging();
            isSimpleServerPickerOpen = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Both mobile VPN handlers raise this same StringTable.gwd() name, so that property refreshes
    /// whether the URL or the QR image changes.
    /// </summary>
    private void NotifyMobileVpnUrlChanged(string value)
    {
        OnPropertyChanged(StringTable.gwd());
    }

    private void NotifyMobileVpnQrChanged(BitmapImage value)
    {
        OnPropertyChanged(StringTable.hiy());
        OnPropertyChanged(StringTable.gwd());
    }

    partial void OnMainTabIndexChanged(int value)
    {
        OnPropertyChanged(StringTable.hiz());
    }

    partial void OnConnectionStateChanged(ConnectionState value)
    {
        // Status texts are rebuilt first so the properties raised next already read text that
        // matches the new state.
        RefreshStatusTexts();
        OnPropertyChanged(StringTable.hja());
        OnPropertyChanged(StringTable.hjb());
        OnPropertyChanged(StringTable.hjc());
        OnPropertyChanged(StringTable.hdo());
        OnPropertyChanged(StringTable.hdp());
        OnPropertyChanged(StringTable.hdq());
        OnPropertyChanged(StringTable.hdr());
        OnPropertyChanged(StringTable.hbl());
        OnPropertyChanged(StringTable.hbm());
        OnPropertyChanged(StringTable.hbn());
        OnPropertyChanged(StringTable.hbo());
        // Re-querying CanExecute lets buttons bound to these commands enable or disable under the
        // new connection state.
        ConnectCommand.NotifyCanExecuteChanged();
        DisconnectCommand.NotifyCanExecuteChanged();
        RunServiceTestsCommand.NotifyCanExecuteChanged();
    }

    private void NotifyStatusTextChanged(string value)
    {
        OnPropertyChanged(StringTable.hjd());
    }

    private void RefreshBusyDependents(bool value)
    {
        NotifySimpleProperties();
        // These four names are also raised by OnConnectionStateChanged, so they follow both busy
        // and connection changes.
        OnPropertyChanged(StringTable.hdo());
        OnPropertyChanged(StringTable.hdp());
        OnPropertyChanged(StringTable.hdq());
        OnPropertyChanged(StringTable.hdr());
        OnPropertyChanged(StringTable.hje());
        ConnectCommand.NotifyCanExecuteChanged();
        DisconnectCommand.NotifyCanExecuteChanged();
        RunServiceTestsCommand.NotifyCanExecuteChanged();
        // The busy change also re-queries the benchmark and DPI header commands, which the
        // connection-state handler leaves alone.
        RunDpiBenchmarkCommand.NotifyCanExecuteChanged();
        DpiHeaderActionCommand.NotifyCanExecuteChanged();
    }

    private void OnDpiToggleBusy(bool value)
    {
        // All three per-feature busy flags funnel into the same NotifyStateChanged refresh.
        NotifyStateChanged();
    }

    private void OnVpnToggleBusy(bool value)
    {
        NotifyStateChanged();
    }

    private void OnTgToggleBusy(bool value)
    {
        NotifyStateChanged();
    }

    /// <summary>
    /// Ignored while isServiceAvailable or suppressToggleHandlers is set, or when CanEnableVpnProxy refuses.
    /// In those cases nothing is saved and no side effect runs.
    /// </summary>
    private void ApplyProxyEnabled(bool value)
    {
        if (isServiceAvailable || suppressToggleHandlers)
            return;
        if (!CanEnableVpnProxy(value))
            return;
        // The setting is stored and saved before any service work starts, so the saved choice is
        // kept even if the toggle below fails.
        settings.ProxyEnabled = value;
        _ = appSettingsStore.SaveAsync(settings);
        if (value)
        {
            ClearProxyHintIfError();
            // Turning the proxy on in SystemProxy mode also starts the DPI bypass; the argument is
            // true only when the app is not yet connected.
            if (VpnMode == VpnMode.SystemProxy)
                _ = StartDpiBypassAsync(ConnectionState != ConnectionState.Connected);
        }
        // With no proxy profiles, an entitled account gets a server refresh from the account,
        // otherwise a hint is shown; either way the view switches to tab 1, where
        // ShowVpnSettingsCards is true.
        if (value && ProxyProfiles.Count == 0)
        {
            if (EntitlementVpn)
                _ = RefreshVpnFromAccountAsync(true, false);
            else
                ProxyHint = StringTable.hjf();
            MainTabIndex = 1;
        }
        RefreshStatusTexts();
        NotifyStatusChanged();
        // The actual proxy toggle runs last, unawaited, after settings, status texts and
        // notifications already show the new choice.
        _ = ToggleVpnProxyAsync(value);
    }

    private void ApplyDpiBypassEnabled(bool value)
    {
        if (isServiceAvailable || suppressToggleHandlers)
            return;
        if (!CanEnableDpiBypass(value))
            return;
        settings.DpiBypassEnabled = value;
        _ = appSettingsStore.SaveAsync(settings);
        // Turning DPI on clears elevationPending; turning it off only clears a proxy hint that
        // holds an error.
        if (value)
            elevationPending = false;
        else
            ClearProxyHintIfError();
        RefreshStatusTexts();
        NotifyStatusChanged();
        _ = HandleDpiToggleAsync(value);
    }

    private void ApplyTgWsProxyEnabled(bool value)
    {
        // Same guard order as the proxy toggle: service-available and suppression flags first,
        // then the feature's own permission check.
        if (isServiceAvailable || suppressToggleHandlers)
            return;
        if (!CanEnableTelegramProxy(value))
            return;
        settings.TgWsProxyEnabled = value;
        _ = appSettingsStore.SaveAsync(settings);
        RefreshStatusTexts();
        NotifyStatusChanged();
        _ = ToggleTelegramProxyAsync(value);
    }

    private void ApplyVpnMode(VpnMode value)
    {
        settings.VpnMode = value;
        _ = appSettingsStore.SaveAsync(settings);
        // Switching to SystemProxy clears elevationPending and, with the proxy on, starts the DPI
        // bypass with true regardless of connection state.
        if (value == VpnMode.SystemProxy)
            elevationPending = false;
        if (value == VpnMode.SystemProxy && ProxyEnabled)
            _ = StartDpiBypassAsync(true);
        RefreshStatusTexts();
        // While connected with the proxy on, a mode change calls ConnectProxyAsync(true).
        if (ConnectionState == ConnectionState.Connected && ProxyEnabled)
            _ = ConnectProxyAsync(true);
        OnPropertyChanged(StringTable.hjg());
        OnPropertyChanged(StringTable.hjh());
    }

    private void ApplyVpnRoutingProfile(VpnRoutingProfile value)
    {
        settings.VpnRoutingProfile = value;
        _ = appSettingsStore.SaveAsync(settings);
        OnPropertyChanged(StringTable.hji());
        OnPropertyChanged(StringTable.hjj());
        // Notifications are raised before the unawaited reconnect, so the view shows the new
        // profile while the reconnect is still running.
        if (ConnectionState == ConnectionState.Connected && ProxyEnabled)
            _ = ConnectProxyAsync(true);
    }

    private void OnVpnHintChanged(string value)
    {
        OnPropertyChanged(StringTable.hjk());
    }

    private void OnServiceTestModeChanged(ServiceTestMode value)
    {
        OnPropertyChanged(StringTable.hjl());
        // Every mode change starts the newly selected test at once.
        StartSelectedTest();
    }

    private void ApplyAutostartEnabled(bool value)
    {
        // The guard compares against the stored setting rather than a property field, so a value
        // equal to the saved one skips both the AutostartService call and the save.
        if (settings.AutostartEnabled == value)
            return;
        settings.AutostartEnabled = value;
        AutostartService.SetEnabled(value);
        _ = appSettingsStore.SaveAsync(settings);
    }

    private void ApplyAutoSelectBestProfile(bool value)
    {
        settings.AutoSelectBestProfile = value;
        _ = appSettingsStore.SaveAsync(settings);
    }

    private void ApplyDpiGameFilterEnabled(bool value)
    {
        settings.DpiGameFilterEnabled = value;
        _ = appSettingsStore.SaveAsync(settings);
        // dpiRuntimeRoot is treated as a directory path here. The filter is applied only when
        // that directory exists, so an empty or missing path just saves the setting.
        if (!string.IsNullOrEmpty(dpiRuntimeRoot) && Directory.Exists(dpiRuntimeRoot))
            DpiGameFilterService.Apply(dpiRuntimeRoot, value);
        // While connected with DPI bypass on, the engine is restarted unawaited; otherwise the new
        // filter waits for the next start.
        if (ConnectionState == ConnectionState.Connected && DpiBypassEnabled)
            _ = RestartDpiEngineAsync();
    }

    private void OnSetupStepChanged(int value)
    {
        // Step 3 only resets MainTabIndex to 0 and returns, so none of the setup notifications
        // below are raised for it.
        if (value == 3)
        {
            MainTabIndex = 0;
            return;
        }
        OnPropertyChanged(StringTable.hjm());
        OnPropertyChanged(StringTable.hjn());
        OnPropertyChanged(StringTable.hjo());
        OnPropertyChanged(StringTable.hjp());
        OnPropertyChanged(StringTable.hjq());
        OnPropertyChanged(StringTable.hjr());
        OnPropertyChanged(StringTable.hjs());
        // On step 1 the server list is fetched from the account, but only when that is allowed and
        // no servers are loaded yet.
        if (value == 1 && CanRefreshVpnFromAccount && !HasVpnServers)
            _ = RefreshVpnFromAccountAsync(true, false);
    }

    private void OnVpnRefreshStateChanged(bool value)
    {
        OnPropertyChanged(StringTable.hac());
        OnPropertyChanged(StringTable.hag());
        // Both refresh commands are re-queried so they reflect the new refresh state.
        RefreshVpnServersCommand.NotifyCanExecuteChanged();
        RefreshProxyPingsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Skipped while syncingProxySelection, so programmatic selection during a sync triggers no benchmark. A
    /// null selection does nothing.
    /// </summary>
    private void OnSelectedProxyProfileChanged(ProxyProfileItem? value)
    {
        // On success the status texts are refreshed before the unawaited activate-and-restart
        // begins.
        if (syncingProxySelection || value is null)
            return;
        RefreshStatusTexts();
        _ = ActivateProfileAndRestartAsync(value);
    }

    /// <summary>
    /// Skipped while syncingDpiSelection is set or when the selection is null.
    /// </summary>
    private void OnSelectedZapretConfigChanged(ZapretConfigRankItem? value)
    {
        if (syncingDpiSelection || value is null)
            return;
        SelectDpiProfile(value);
    }

    private void OnDpiRunningChanged(bool value)
    {
        // The DPI, proxy and Telegram running handlers all raise StringTable.hbo(), as the
        // connection-state handler does, and each one ends by updating the tray.
        NotifySimpleProperties();
        OnPropertyChanged(StringTable.hbp());
        OnPropertyChanged(StringTable.hbq());
        OnPropertyChanged(StringTable.hbl());
        OnPropertyChanged(StringTable.hbo());
        UpdateTray();
    }

    private void OnProxyRunningChanged(bool value)
    {
        NotifySimpleProperties();
        OnPropertyChanged(StringTable.hbr());
        OnPropertyChanged(StringTable.hbs());
        OnPropertyChanged(StringTable.hbm());
        OnPropertyChanged(StringTable.hbo());
        UpdateTray();
    }

    private void OnTgRunningChanged(bool value)
    {
        OnPropertyChanged(StringTable.hbt());
        OnPropertyChanged(StringTable.hbu());
        OnPropertyChanged(StringTable.hbn());
        OnPropertyChanged(StringTable.hbo());
        UpdateTray();
    }

    private void ApplyAutoUpdateDpiComponents(bool value)
    {
        settings.AutoUpdateDpiComponents = value;
        _ = appSettingsStore.SaveAsync(settings);
        OnPropertyChanged(StringTable.hjt());
    }

    private void ApplyAutostartDpiEnabled(bool value)
    {
        settings.AutostartDpiEnabled = value;
        // Turning autostart DPI on also turns DPI bypass on; the setting field is written too, so
        // the single save below stores both. Turning it off leaves DPI bypass unchanged.
        if (value && !DpiBypassEnabled)
        {
            DpiBypassEnabled = true;
            settings.DpiBypassEnabled = true;
        }
        _ = appSettingsStore.SaveAsync(settings);
    }

    private void ApplyMinimizeToTrayOnClose(bool value)
    {
        settings.MinimizeToTrayOnClose = value;
        _ = appSettingsStore.SaveAsync(settings);
    }

    private void ApplyStartMinimizedToTray(bool value)
    {
        settings.StartMinimizedToTray = value;
        _ = appSettingsStore.SaveAsync(settings);
    }

    private void OnDpiUpdateHintChanged(string value)
    {
        OnPropertyChanged(StringTable.hju());
        OnPropertyChanged(StringTable.hjv());
    }

    private void OnDpiUpdateStatusChanged(DpiUpdateStatus value)
    {
        OnPropertyChanged(StringTable.hjw());
        OnPropertyChanged(StringTable.hjx());
        OnPropertyChanged(StringTable.hjy());
        OnPropertyChanged(StringTable.hjz());
        OnPropertyChanged(StringTable.hka());
        // StringTable.hje() is raised here, by the update-check handler and by
        // RefreshBusyDependents, so it follows update status, check state and busy state.
        OnPropertyChanged(StringTable.hje());
        DpiHeaderActionCommand.NotifyCanExecuteChanged();
    }

    private void OnCheckDpiUpdatesStateChanged(bool value)
    {
        OnPropertyChanged(StringTable.hkb());
        OnPropertyChanged(StringTable.hje());
        // Both the check command and the DPI header action command are re-queried while a check
        // starts or ends.
        CheckDpiUpdatesCommand.NotifyCanExecuteChanged();
        DpiHeaderActionCommand.NotifyCanExecuteChanged();
    }

    private void OnAccountLinkedChanged(bool value)
    {
        NotifyTariffPropertiesChanged();
    }

    private void OnDpiRefreshChanged(bool value)
    {
        NotifySimpleProperties();
        NotifyTariffPropertiesChanged();
        OnPropertyChanged(StringTable.hdq());
    }

    private void OnAppUpdateBusyChanged(bool value)
    {
        OnPropertyChanged(StringTable.hkc());
        // Busy changes re-query all three app update commands; status changes below re-query only
        // the two check commands.
        CheckAppUpdateCommand.NotifyCanExecuteChanged();
        CheckAllUpdatesCommand.NotifyCanExecuteChanged();
        InstallAppUpdateCommand.NotifyCanExecuteChanged();
    }

    private void OnAppUpdateStatusChanged(AppUpdateStatusKind value)
    {
        OnPropertyChanged(StringTable.hkc());
        OnPropertyChanged(StringTable.hkd());
        OnPropertyChanged(StringTable.hke());
        CheckAppUpdateCommand.NotifyCanExecuteChanged();
        CheckAllUpdatesCommand.NotifyCanExecuteChanged();
    }

    private void OnProxyFilterChanged(string value)
    {
        // Both filter handlers just re-run the collection view's filter; if the view is null,
        // nothing happens.
        proxyProfilesView.View?.Refresh();
    }

    private void OnProfileFilterChanged(string value)
    {
        proxyProfilesView.View?.Refresh();
    }

    private void OnExpertPageChanged(string value)
    {
        // Maps the page to a tab: a value equal to StringTable.gyr() gives 1, one equal to
        // StringTable.hdw() gives 2, and anything else, null included, gives 0.
        MainTabIndex = value == StringTable.gyr() ? 1 : value == StringTable.hdw() ? 2 : 0;
        OnPropertyChanged(StringTable.hkf());
        OnPropertyChanged(StringTable.hkg());
        OnPropertyChanged(StringTable.hkh());
        OnPropertyChanged(StringTable.hki());
        OnPropertyChanged(StringTable.hkj());
        OnPropertyChanged(StringTable.hkk());
        OnPropertyChanged(StringTable.hkl());
        // Entering the StringTable.gyr() page refreshes servers from the account when allowed,
        // with both flags false, unlike the setup-step refresh.
        if (value == StringTable.gyr() && CanRefreshVpnFromAccount)
            _ = RefreshVpnFromAccountAsync(false, false);
    }

    private void OnOnboardingPageChanged(int value)
    {
        // Only the page at the new index is marked current; an index outside the list leaves none
        // marked.
        for (var i = 0; i < OnboardingPages.Count; i++)
            OnboardingPages[i].IsCurrent = i == value;
        OnPropertyChanged(StringTable.hkm());
        OnPropertyChanged(StringTable.hkn());
        OnPropertyChanged(StringTable.hko());
        OnPropertyChanged(StringTable.hkp());
        // The mobile VPN subscription is loaded, with a default token, only on the phone step
        // while its section is not shown yet.
        if (IsOnboardingPhoneStep && !ShowMobileVpnSection)
            _ = LoadMobileVpnSubscriptionAsync(default);
    }

    /// <summary>
    /// Each of these commands is created on first read and cached, so later reads return the same
    /// instance.
    /// </summary>
    public IAsyncRelayCommand OpenAccountCabinetCommand =>
        openAccountCabinetCommand ??= new AsyncRelayCommand(OpenAccountCabinetAsync);

    public IAsyncRelayCommand SaveNicknameCommand =>
        saveNicknameCommand ??= new AsyncRelayCommand(SaveNicknameAsync);

    public IAsyncRelayCommand RequestPasswordResetCommand =>
        requestPasswordResetCommand ??= new AsyncRelayCommand(SendPasswordResetAsync);

    public IAsyncRelayCommand ChangeEmailCommand =>
        changeEmailCommand ??= new AsyncRelayCommand(ChangeAccountEmailAsync);

    public IAsyncRelayCommand ResendEmailVerificationCommand =>
        resendEmailVerificationCommand ??= new AsyncRelayCommand(ResendVerificationAsync);
}
