/*
 * Restores the main view model's state at startup and holds the account, update and shell commands
 * that go with it. ApplySettingsOnStartupAsync loads the settings into the shared settings field
 * and resets the system proxy and VPN core. It then copies the saved values into bound properties
 * and restores the account session into authSession. Last, it starts background work, some of
 * which is not awaited. RequireAccessTokenAsync and LoadMobileVpnSubscriptionAsync depend on
 * authSession being set, and the shell commands each create a fresh view model, open its view and
 * await a close waiter.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using GarteRio.App.Models;
using GarteRio.App.Services;
using GarteRio.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteRio.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The token is checked with GetMeAsync and, on an API error, the session is refreshed; it is
    /// read from authSession only after that, so the value returned is whatever the session holds
    /// once the check or refresh succeeds.
    /// </summary>
    private async Task<string> RequireAccessTokenAsync(CancellationToken ct = default)
    {
        // No API call is made when there is no session or the token is blank.
        if (authSession is null || string.IsNullOrWhiteSpace(authSession.AccessToken))
            throw new InvalidOperationException(StringTable.jxb());

        var alsatro = CreateApiClient();
        try
        {
            // A AlsatroApiException here does not reject the token; the email-verified check
            // decides instead. Any other exception type propagates to the caller.
            await alsatro.GetMeAsync(authSession.AccessToken, ct);
        }
        catch (AlsatroApiException)
        {
            if (!await RefreshSessionAsync(alsatro, ct))
                throw new InvalidOperationException(StringTable.jvo());
        }

        return authSession.AccessToken;
    }

    private async Task ClearVlessProfilesAsync()
    {
        // An empty array is saved, and the proxy list is then reloaded so the UI reflects the
        // emptied store.
        await vlessConfigStore.SaveAsync(Array.Empty<VlessProfile>());
        await ReloadProxyItemsAsync();
    }

    private async Task ApplySettingsOnStartupAsync(bool forceRefresh)
    {
        AppSessionLog.Instance.Info(StringTable.gte(), $"{StringTable.jxc()}{forceRefresh}{StringTable.gth()}");
        AppSessionLog.Instance.Info(StringTable.gte(), StringTable.jxd() + AppSessionLog.Instance.SessionFilePath);
        settings = await appSettingsStore.LoadAsync();
        // The resolved URL is held only in memory here and reaches disk only when settings are
        // saved later, as the migration below does.
        settings.AlsatroApiBaseUrl = ApiDefaults.ResolveBaseUrl(settings.AlsatroApiBaseUrl);

        // Both calls run before any saved toggle is assigned below.
        WindowsSystemProxyService.RestoreOnStartup();
        await StopVpnCoreAsync(settings.ProxyEnabled);

        // Boot-mirror: повторно зеркалим системный прокси в окружение процесса (HTTP_PROXY и т. п.).
        EnvironmentProxyService.StartSystemProxyMirror();

        AutostartEnabled = settings.AutostartEnabled;
        RestoreInterfaceModes();
        OnPropertyChanged(StringTable.hic());
        OnPropertyChanged(StringTable.hid());
        ReloadVpnApps();
        // This is not awaited, so startup continues while the report is written on the thread
        // pool.
        _ = Task.Run(WriteSessionReport);

        AutostartDpiEnabled = settings.AutostartDpiEnabled;
        MinimizeToTrayOnClose = settings.MinimizeToTrayOnClose;
        StartMinimizedToTray = settings.StartMinimizedToTray;
        IsOnboardingOpen = !settings.OnboardingDone;
        AutoSelectBestProfile = settings.AutoSelectBestProfile;
        DpiGameFilterEnabled = settings.DpiGameFilterEnabled;

        // The flag is raised while the saved toggles are assigned, so code that checks
        // suppressToggleHandlers sees a restore in progress. The finally lowers it even if a setter throws.
        suppressToggleHandlers = true;
        try
        {
            DpiBypassEnabled = settings.DpiBypassEnabled;
            // The proxy comes back on only for a resume launch. On a normal start with a saved
            // ProxyEnabled of true, this assigns false.
            ProxyEnabled = AdminRelauncher.IsResumeLaunch() && settings.ProxyEnabled;
            TgWsProxyEnabled = settings.TgWsProxyEnabled;
        }
        finally
        {
            suppressToggleHandlers = false;
        }

        // Миграция: однократно переводим пользователя на режим системного прокси.
        if (!settings.VpnModeDefaultMigrated)
        {
            settings.VpnMode = VpnMode.SystemProxy;
            settings.VpnModeDefaultMigrated = true;
            // The save is not awaited. Because VpnModeDefaultMigrated is set before saving, later
            // starts skip this block.
            _ = appSettingsStore.SaveAsync(settings);
        }
        VpnMode = settings.VpnMode;
        VpnRoutingProfile = settings.VpnRoutingProfile;
        AutoUpdateDpiComponents = settings.AutoUpdateDpiComponents;
        // This is forced off in memory on every start, whatever value was saved.
        settings.AutoUpdateAppEnabled = false;
        TelegramEngineVersion = StringTable.jxe();

        ShowAccountSection = true;

        AppVersion = appUpdater.GetCurrentVersion();
        // The session is restored and awaited before polling starts, so authSession is already
        // loaded when StartAuthPolling runs.
        await RestoreAccountSessionAsync();
        StartAuthPolling();
        _ = RunDeferredStartupChecksAsync();

        try
        {
            AppShortcutService.RefreshDesktopShortcut(AppUpdateService.GetInstallDirectory());
        }
        catch
        {
            // ярлык обновим при следующем старте или вручную
        }

        RefreshStatusTexts();

        // This brings the OS autostart state in line with the setting. Saved true with OS false
        // calls SetEnabled(true), saved false with OS true calls SetEnabled(false), both true
        // re-applies true, and both false does nothing.
        if (AutostartEnabled != AutostartService.IsEnabled())
            AutostartService.SetEnabled(AutostartEnabled);
        else if (AutostartEnabled)
            AutostartService.SetEnabled(true);

        CurlHint = serviceTester.CurlAvailable
            ? StringTable.jxg()
            : StringTable.jxf();

        // The proxy list is reloaded before StartSelectedTest. InitializeAsync is then started
        // without being awaited, so this method returns before it completes.
        await ReloadProxyItemsAsync();

        StartSelectedTest();
        StatusText = StringTable.hcm();
        RefreshStatusTexts();
        _ = InitializeAsync(forceRefresh);
    }

    [RelayCommand(CanExecute = nameof(CanApplyAppUpdate))]
    private async Task InstallAppUpdateAsync()
    {
        // When no update is known or the download URL is blank, a check runs first, and nothing is
        // installed if the check still finds no update.
        if (IsAppUpdateBusy)
            return;

        if (!AppUpdateAvailable || string.IsNullOrWhiteSpace(appUpdateDownloadUrl))
        {
            await PerformAppUpdateCheckAsync(false);
            if (!AppUpdateAvailable)
                return;
        }

        await InstallAppUpdateFromPromptAsync(null);
    }

    private async Task CloseWindowAndSyncEntitlementsAsync(Window? ownerWindow)
    {
        // A null window is allowed; the proxy toggle handling runs either way, after the window is
        // closed.
        ownerWindow?.Close();
        await HandleProxyToggleAsync();
    }

    /// <summary>
    /// Restores the stored account session. Without one the entitlement gates close at once; with
    /// one the profile is fetched, which applies the gates from the account.
    /// </summary>
    private async Task RestoreAccountSessionAsync()
    {
        authSession = await alsatroAuthStore.LoadAsync();
        // IsAccountLinked follows only whether a stored session loaded, not whether its token is
        // still valid.
        IsAccountLinked = authSession != null;
        if (authSession is null)
        {
            ApplyEntitlementGates();
            return;
        }

        await ReloadAccountAsync(false, default);
    }

    /// <summary>
    /// Restores the interface mode, the simple mode and its server country saved with the settings
    /// (the elevated relaunch saves them too). The backing fields are written so nothing is saved
    /// back; the caller raises the mode notifications.
    /// </summary>
    private void RestoreInterfaceModes()
    {
        isExpertMode = settings.UiExpertMode;
        simpleMode = settings.SimpleMode;
        simpleServerCountry = settings.SimpleServerCountry;
        OnPropertyChanged(nameof(SimpleServerCountry));
        NotifySimpleProperties();
    }

    [RelayCommand]
    private async Task InstallUpdateFromPromptAndCloseAsync()
    {
        // CloseShell runs only if the install call returns without throwing.
        await InstallAppUpdateFromPromptAsync(null);
        CloseShell();
    }

    [RelayCommand]
    private async Task OpenLinkDeviceAsync()
    {
        IsAccountDropdownOpen = false;
        LinkDeviceShellVm = new LinkDeviceViewModel();
        OpenShell(AppShellView.LinkDevice);
        // The command stays running until the waiter's task completes.
        await CreateShellCloseWaiter();
    }

    private async Task FillDpiPlaceholdersAsync()
    {
        // IsBusy is cleared in the finally even when filling fails, and CancellationToken.None
        // means this fill cannot be cancelled.
        IsBusy = true;
        try
        {
            await serviceTester.FillDpiPlaceholdersAsync(ServiceChecks, CancellationToken.None);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadMobileVpnSubscriptionAsync(CancellationToken cancellationToken)
    {
        // The URL and QR are reset and announced first, so old values disappear even when the
        // method returns early for a missing session or missing VPN entitlement.
        AccountMobileVpnUrl = StringTable.guh();
        AccountMobileVpnQr = null;
        OnPropertyChanged(StringTable.gwd());
        if (authSession == null || !EntitlementVpn)
            return;

        try
        {
            var api = CreateApiClient();
            var subscription = await SyncAccountWithLogAsync<AlsatroSubscriptionResponse>(
                api,
                accessToken => api.GetSubscriptionAsync(accessToken, cancellationToken),
                cancellationToken);

            // The URL is taken only when the type matches case-insensitively and the URL is not
            // blank; otherwise the placeholder set above remains.
            if (string.Equals(subscription.Type, StringTable.SubscriptionTypeVless(), StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(subscription.Url))
            {
                AccountMobileVpnUrl = subscription.Url.Trim();
            }

            if (!string.IsNullOrWhiteSpace(subscription.QrPngBase64))
            {
                // OnLoad makes EndInit read the whole stream, so the image still works after the
                // stream is disposed, and Freeze lets WPF use it across threads. Invalid base64
                // throws, and the catch below logs it while keeping any URL already set.
                using var stream = new MemoryStream(Convert.FromBase64String(subscription.QrPngBase64));
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                AccountMobileVpnQr = image;
            }
        }
        catch (Exception ex)
        {
            AppSessionLog.Instance.Exception(StringTable.jxi(), ex, null);
        }

        // This notification is raised after both success and a logged failure.
        OnPropertyChanged(StringTable.gwd());
    }

    [RelayCommand]
    private async Task OpenLoginAsync()
    {
        // Each open creates a new LoginViewModel, so no input carries over from an earlier login
        // view.
        LoginShellVm = new LoginViewModel();
        OpenShell(AppShellView.Login);
        await CreateShellCloseWaiter();
    }
}
