/*
 * Drives the app's main window. It holds the on and off state of the DPI bypass, VPN proxy and
 * Telegram bridge modules, the account and subscription display, DPI engine update status, the
 * filtered VPN server list, an in-window confirmation dialog, toasts and the session log. Most
 * public properties are computed on read from observable fields, from the shared `settings` object
 * and from `StringTable` texts. Changes to observable fields are passed to named `Apply…`/`On…`
 * handlers. `StartAsync` restores settings, starts the background loops and autostarts modules.
 * `StopAsync` cancels those loops and stops every module.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Wpf.Ui.Controls;
using GarteRio.App.Models;
using GarteRio.App.Services;
using GarteRio.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteRio.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Opens the confirmation overlay and returns a task that completes with true or false when the
    /// user accepts or declines. The dialog fields are set before `IsConfirmOpen` is raised, so the
    /// overlay never shows stale text from an earlier request.
    /// </summary>
    public Task<bool> ConfirmAsync(string title, string text, string okText, bool danger = false, bool showDontAsk = false)
    {
        // Only one confirmation can be pending. A new request settles any earlier waiting caller
        // with false before replacing the completion source, so that caller does not hang forever.
        confirmCompletion?.TrySetResult(false);
        confirmCompletion = new TaskCompletionSource<bool>();
        ConfirmTitle = title;
        ConfirmText = text;
        ConfirmOkText = okText;
        ConfirmIsDanger = danger;
        ConfirmShowDontAsk = showDontAsk;
        // The "don't ask again" box is cleared on every request, so one dialog's choice never
        // carries into the next.
        ConfirmDontAsk = false;
        IsConfirmOpen = true;
        AppTrayService.RequestShowWindow();
        // The caller awaits this task. It completes only through `CompleteConfirm` or through a
        // later `ConfirmAsync` call.
        return confirmCompletion.Task;
    }

    [RelayCommand]
    private void AcceptConfirm() => CompleteConfirm(true);

    [RelayCommand]
    private void DeclineConfirm() => CompleteConfirm(false);

    /// <summary>
    /// The overlay is closed first, then the waiting task is resolved. `TrySetResult` returns false
    /// rather than throwing if the task is already settled, so a repeated accept or decline does no
    /// harm.
    /// </summary>
    private void CompleteConfirm(bool accepted)
    {
        IsConfirmOpen = false;
        confirmCompletion?.TrySetResult(accepted);
        // Clearing the field means a later accept or decline with no open request hits the
        // null-conditional call and does nothing.
        confirmCompletion = null!;
    }

    /// <summary>
    /// Builds the progress sink handed to long-running operations. The forwarder holds this view
    /// model and the optional outer `progress`, so each report can reach both.
    /// </summary>
    private IProgress<string> CreateProgressReporter(IProgress<string>? progress = null)
    {
        var forwarder = new ProgressForwarder();
        forwarder.ViewModel = this;
        forwarder.Progress = progress;
        // `Progress<T>` captures the synchronization context current at construction and posts
        // each report there. When created on the UI thread, reports from background work arrive on
        // the UI thread.
        return new Progress<string>(forwarder.ForwardReport);
    }

    public AppToastController Toast => toastController;
    /// <summary>
    /// These pass-through properties read the toast controller live. `OnToastChanged` raises their
    /// change notifications whenever the controller signals a change.
    /// </summary>
    public bool ToastIsVisible => Toast.IsVisible;
    public string ToastMessage => Toast.Message;
    public AppToastKind ToastKind => Toast.Kind;

    /// <summary>
    /// True only while the hint has not been dismissed and no DPI benchmark has ever run. Recording
    /// a benchmark time hides it, just as dismissing it does.
    /// </summary>
    public bool ShowDpiFirstRunHint => !settings.DpiFirstRunHintDismissed && !settings.LastBenchmarkUtc.HasValue;
    /// <summary>
    /// Always has the same value as `ShowDpiFirstRunHint`.
    /// </summary>
    public bool ShowDpiBenchmarkHint => ShowDpiFirstRunHint;

    /// <summary>
    /// Falls back in order: the trimmed nickname, then the email, then one of two fixed texts
    /// chosen by link state. For example, a nickname of "  x1 " shows "x1". A blank nickname with
    /// an email shows the email.
    /// </summary>
    public string? AccountDisplayName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(accountProfile?.Nickname))
            {
                return accountProfile.Nickname.Trim();
            }

            if (!string.IsNullOrWhiteSpace(AccountEmail))
            {
                return AccountEmail;
            }

            return !IsAccountLinked ? StringTable.gui() : StringTable.gwg();
        }
    }

    /// <summary>
    /// An unlinked account gets one fixed text. A linked account gets the tariff name, a separator
    /// and the paid-until text joined together.
    /// </summary>
    public string SubscriptionHeaderLine =>
        !IsAccountLinked ? StringTable.gwh() : AccountTariffName + StringTable.gwi() + SubscriptionPaidUntilText;

    /// <summary>
    /// VPN refresh from the account needs both the VPN entitlement and a linked account.
    /// `CanRefreshVpnServers` further requires that no server load is running.
    /// </summary>
    public bool CanRefreshVpnFromAccount => EntitlementVpn && IsAccountLinked;

    public bool ShowVpnPremiumHint => IsAccountLinked && IsCurrentTariffBasic;
    public bool HasVpnServers => ProxyProfiles.Count > 0;
    public int VpnServerCount => ProxyProfiles.Count;
    public string VpnServerCountLabel => StringTable.gwj() + VpnServerCount;
    /// <summary>
    /// Bound list of VPN profiles. It passes through `MatchesVpnFilter`, which the constructor
    /// installs.
    /// </summary>
    public ICollectionView FilteredProxyProfiles => proxyProfilesView.View;
    public ObservableCollection<string> VpnCountryFilterOptions => vpnCountryOptions;

    /// <summary>
    /// The three tile statuses pick between the same two texts, keyed only on whether that module's
    /// process is running.
    /// </summary>
    public string DpiTileStatus =>
        IsDpiRunning ? StringTable.gwl() : StringTable.gwk();

    public string ProxyTileStatus =>
        IsProxyRunning ? StringTable.gwl() : StringTable.gwk();

    public string TelegramTileStatus =>
        IsTgRunning ? StringTable.gwl() : StringTable.gwk();

    public string DpiTileLine =>
        StringTable.gwm() + DpiTileStatus;

    public string ProxyTileLine =>
        StringTable.gwn() + ProxyTileStatus;

    public string TelegramTileLine =>
        StringTable.gwo() + TelegramTileStatus;

    /// <summary>
    /// Each indicator combines the module's enabled switch, its running flag and the overall
    /// connection state through `GetIndicatorState`.
    /// </summary>
    public ModuleIndicatorState DpiIndicatorState =>
        GetIndicatorState(DpiBypassEnabled, IsDpiRunning, ConnectionState);

    public ModuleIndicatorState VpnIndicatorState =>
        GetIndicatorState(ProxyEnabled, IsProxyRunning, ConnectionState);

    public ModuleIndicatorState TgIndicatorState =>
        GetIndicatorState(TgWsProxyEnabled, IsTgRunning, ConnectionState);

    /// <summary>
    /// Rebuilt on every read, so it reflects the module state at the moment the tray asks for it.
    /// </summary>
    public string ModulesTraySummary => BuildTrayTooltip();

    public string HeaderStatusLine => StringTable.gwp() + StatusText;

    public string DpiUpdateSubtitle => AutoUpdateDpiComponents
        ? StringTable.gwr()
        : StringTable.gwq();

    /// <summary>
    /// The version line appears only when `EngineVersion` is non-blank and differs from the field's
    /// initial value. Otherwise a fixed text is used instead.
    /// </summary>
    public string DpiVersionLine => !string.IsNullOrWhiteSpace(EngineVersion) && EngineVersion != StringTable.gws()
        ? StringTable.gwt() + EngineVersion
        : StringTable.gwu();

    public bool IsDpiVersionCurrent => DpiUpdateStatus == DpiUpdateStatus.UpToDate;

    public bool ShowDpiUpdateAvailable => DpiUpdateStatus == DpiUpdateStatus.UpdateAvailable;

    public bool CanRefreshVpnServers => CanRefreshVpnFromAccount && !IsVpnServersLoading;

    /// <summary>
    /// The hint counts as an error when it starts with one marker (compared exactly and
    /// case-sensitively) or contains any of three others (compared ignoring case).
    /// </summary>
    public bool IsVpnHintError =>
        ProxyHint.StartsWith(StringTable.gwv(), StringComparison.Ordinal) ||
        ProxyHint.Contains(StringTable.gww(), StringComparison.OrdinalIgnoreCase) ||
        ProxyHint.Contains(StringTable.gwx(), StringComparison.OrdinalIgnoreCase) ||
        ProxyHint.Contains(StringTable.gwy(), StringComparison.OrdinalIgnoreCase);

    public bool IsVpnSectionLocked => !EntitlementVpn;

    /// <summary>
    /// Chooses between two fixed texts depending on whether the first-run hint is showing.
    /// </summary>
    public string? DpiVariantHint =>
        !ShowDpiFirstRunHint ? StringTable.gwz() : StringTable.gxa();

    public bool ShowDpiUpdateHint => !string.IsNullOrWhiteSpace(DpiUpdateHint);

    public bool CanCheckDpiUpdates => !IsDpiUpdateCheckActive;

    public string DpiHeaderActionText =>
        ShowDpiUpdateAvailable ? StringTable.gxc() : StringTable.gxb();

    /// <summary>
    /// The header button does one of two things. While an update is available it is gated by
    /// `IsBusy`. Otherwise it runs an update check and is gated only by no check already running.
    /// </summary>
    public bool CanExecuteDpiHeaderAction =>
        ShowDpiUpdateAvailable ? !IsBusy : CanCheckDpiUpdates;

    /// <summary>
    /// The `Unknown` case maps to a text too, but `ShowDpiUpdateBadge` hides the badge in that
    /// state.
    /// </summary>
    public string DpiUpdateBadgeText => DpiUpdateStatus switch
    {
        DpiUpdateStatus.UpToDate => StringTable.gxd(),
        DpiUpdateStatus.UpdateAvailable => StringTable.gxe(),
        DpiUpdateStatus.Error => StringTable.gxf(),
        _ => StringTable.guh()
    };

    public bool ShowDpiUpdateBadge => DpiUpdateStatus != DpiUpdateStatus.Unknown;

    public string DpiSidebarHint => !string.IsNullOrWhiteSpace(DpiUpdateHint)
        ? DpiUpdateHint!
        : StringTable.gxg();

    public ObservableCollection<ServiceCheckItem> ServiceChecks => serviceCheckItems;
    public ObservableCollection<ZapretConfigRankItem> ProfileRanks => profileRankItems;
    public ObservableCollection<ProxyProfileItem> ProxyProfiles => proxyProfileItems;

    public bool HasDpiVariants => ProfileRanks.Count > 0;

    /// <summary>
    /// The ranking shows only after a benchmark time is recorded and at least one ranked variant
    /// exists. Either condition alone is not enough.
    /// </summary>
    public bool ShowDpiVariantRanking => settings.LastBenchmarkUtc.HasValue && ProfileRanks.Count > 0;

    /// <summary>
    /// The tab flags work like radio buttons over `MainTabIndex` (0, 1 and 2). A setter ignores
    /// false, so a radio button being unchecked never moves the tab; only the one being checked
    /// does.
    /// </summary>
    public bool IsDpiTabSelected
    {
        get => MainTabIndex == 0;
        set { if (value) MainTabIndex = 0; }
    }

    public bool IsProxyTabSelected
    {
        get => MainTabIndex == 1;
        set { if (value) MainTabIndex = 1; }
    }

    public bool IsLogTabSelected
    {
        get => MainTabIndex == 2;
        set { if (value) MainTabIndex = 2; }
    }

    /// <summary>
    /// Always reads false. Setting it to true selects tab index 0 instead of a tab of its own.
    /// </summary>
    public bool IsAccountTabSelected
    {
        get => false;
        set { if (value) MainTabIndex = 0; }
    }

    /// <summary>
    /// The module tab strip is shown for indices 0 through 2 only. Any other index hides it.
    /// </summary>
    public bool ShowModuleTabs => MainTabIndex is >= 0 and <= 2;

    public bool ShowDpiVersionHeader => MainTabIndex == 0;

    /// <summary>
    /// The VPN mode and routing flags follow the same radio pattern: only setting true writes the
    /// enum, which then runs its change handler.
    /// </summary>
    public bool IsVpnTunSelected
    {
        get => VpnMode == VpnMode.Tun;
        set { if (value) VpnMode = VpnMode.Tun; }
    }

    public bool IsVpnSystemProxySelected
    {
        get => VpnMode == VpnMode.SystemProxy;
        set { if (value) VpnMode = VpnMode.SystemProxy; }
    }

    public bool IsRussiaRoutingSelected
    {
        get => VpnRoutingProfile == VpnRoutingProfile.RussiaServices;
        set { if (value) VpnRoutingProfile = VpnRoutingProfile.RussiaServices; }
    }

    public bool IsGlobalRoutingSelected
    {
        get => VpnRoutingProfile == VpnRoutingProfile.GlobalProxy;
        set { if (value) VpnRoutingProfile = VpnRoutingProfile.GlobalProxy; }
    }

    /// <summary>
    /// CommunityToolkit generates a public property for each `[ObservableProperty]` field. The
    /// property raises change notification only when the new value differs from the old one.
    /// </summary>
    [ObservableProperty]
    private string dpiTileTitle = StringTable.guh();

    [ObservableProperty]
    private string proxyTileTitle = StringTable.guh();

    [ObservableProperty]
    private string telegramTileTitle = StringTable.guh();

    [ObservableProperty]
    private string accountHintText = StringTable.guh();

    [ObservableProperty]
    private string dpiStatusHint = StringTable.guh();

    [ObservableProperty]
    private string vpnStatusHint = StringTable.guh();

    [ObservableProperty]
    private string telegramStatusHint = StringTable.guh();

    [ObservableProperty]
    private string unknownVersionLabel = StringTable.gxh();

    /// <summary>
    /// Each view model creates its own store and service instances, and they live as long as it
    /// does.
    /// </summary>
    private readonly ServiceTester serviceTester = new();
    private readonly VlessConfigStore vlessConfigStore = new();
    private readonly AppSettingsStore appSettingsStore = new();
    private readonly AlsatroAuthStore alsatroAuthStore = new();
    private readonly DpiEngineService dpiEngine = new();
    private readonly VpnProxyService vpnProxy = new();
    private readonly TelegramWsBridgeService telegramBridge = new();
    private readonly ZapretConfigBenchmark zapretBenchmark = new();
    private readonly AppUpdateService appUpdater = new();
    /// <summary>
    /// Shared mutable settings. Many computed properties and `CreateApiClient` read it, and
    /// `CreateApiClient` also writes the resolved API address back into it.
    /// </summary>
    private AppSettings settings = new();
    private string dpiRuntimeRoot = StringTable.guh();
    /// <summary>
    /// moduleSemaphore serializes start and stop of the DPI, VPN and Telegram cores so overlapping
    /// toggles cannot interleave; benchmarkSemaphore lets one DPI benchmark run at a time.
    /// </summary>
    private readonly SemaphoreSlim moduleSemaphore = new(1, 1);
    private readonly SemaphoreSlim benchmarkSemaphore = new(1, 1);

    [ObservableProperty]
    private string dpiUpdateHintText = StringTable.gxi();

    [ObservableProperty]
    private bool autoUpdateDpiEnabled = true;

    [ObservableProperty]
    private VpnMode vpnMode = VpnMode.SystemProxy;

    [ObservableProperty]
    private VpnRoutingProfile vpnRoutingProfile = VpnRoutingProfile.RussiaServices;

    [ObservableProperty]
    private string engineVersion = StringTable.gws();

    [ObservableProperty]
    private string latestVersionText = StringTable.gws();

    [ObservableProperty]
    private string dpiVersionText = StringTable.guh();

    [ObservableProperty]
    private string dpiHeaderText = StringTable.guh();

    [ObservableProperty]
    private bool showDpiHints = true;

    [ObservableProperty]
    private string vpnAccountText = StringTable.guh();

    [ObservableProperty]
    private string vpnTariffText = StringTable.guh();

    [ObservableProperty]
    private string vpnServerText = StringTable.guh();

    /// <summary>
    /// These plain backing fields do not raise notifications themselves. Change notification comes
    /// only from the properties that wrap them.
    /// </summary>
    private string dpiStatusText = StringTable.gxj();

    private string proxyStatusText = StringTable.gxj();

    private string telegramStatusText = StringTable.gxj();

    private string telegramEngineVersion = StringTable.gws();

    private bool autoUpdateDpiComponents = true;

    private bool autostartDpiEnabled = true;

    private bool minimizeToTrayOnClose = true;

    private string dpiUpdateHint = StringTable.guh();

    private string dpiUpdateCheckStatusText = StringTable.guh();

    private string accountStatusText = StringTable.gxk();

    private string payBasicLabel = StringTable.gxl();

    private string payPremiumLabel = StringTable.gxm();

    private string accountEmail = StringTable.guh();

    private string accountTariffName = StringTable.gws();

    private string subscriptionPaidUntilText = StringTable.gxn();

    private string subscriptionShortText = StringTable.guh();

    private string subscriptionStatusText = StringTable.gxo();

    private string appVersion = StringTable.gws();

    private string appUpdateHint = StringTable.guh();

    private string latestAppVersion = StringTable.guh();

    private string vpnSearchText = StringTable.guh();

    private string vpnCountryFilter = StringTable.gxp();

    private string vpnLastUpdateText = StringTable.gws();

    /// <summary>
    /// Each semaphore has a single slot, so at most one holder of each runs at a time.
    /// </summary>
    private readonly SemaphoreSlim accountReloadSemaphore = new(1, 1);
    private readonly SemaphoreSlim vpnRefreshSemaphore = new(1, 1);
    /// <summary>
    /// Gives the UI a filterable view over `proxyProfileItems` without changing the collection
    /// itself.
    /// </summary>
    private readonly CollectionViewSource proxyProfilesView = new();
    private readonly AppToastController toastController = new();
    /// <summary>
    /// The options list always starts with the pass-all entry, which `RebuildVpnCountryOptions`
    /// puts back first after every clear.
    /// </summary>
    private readonly ObservableCollection<string> vpnCountryOptions = new() { StringTable.gxp() };
    private readonly ObservableCollection<ServiceCheckItem> serviceCheckItems = new();
    private readonly ObservableCollection<ZapretConfigRankItem> profileRankItems = new();
    private readonly ObservableCollection<ProxyProfileItem> proxyProfileItems = new();
    /// <summary>
    /// Starts at `DateTime.MinValue`, earlier than any real timestamp.
    /// </summary>
    private DateTime lastVpnRefreshUtc = DateTime.MinValue;

    private string expertPage = StringTable.gxq();

    /// <summary>
    /// Built once at construction. `GroupBy` keeps each area in the order it first appears in
    /// `ErrorCatalog.All`, and each `HelpGroup` gets that area's entries as a list.
    /// </summary>
    private readonly IReadOnlyList<HelpGroup> helpGroups =
        ErrorCatalog.All.GroupBy(GetErrorArea).Select(BuildHelpGroup).ToList();

    /// <summary>
    /// Fixed onboarding sequence of six pages. Only the last is flagged `IsPhone`.
    /// </summary>
    private readonly ObservableCollection<OnboardingPage> onboardingPages = new()
    {
        new OnboardingPage(StringTable.gxr(), StringTable.gxs(), (SymbolRegular)61189, StringTable.gxt()),
        new OnboardingPage(StringTable.gxu(), StringTable.gxv(), (SymbolRegular)58905, StringTable.gxt()),
        new OnboardingPage(StringTable.gxw(), StringTable.gxx(), (SymbolRegular)62555, StringTable.gxy()),
        new OnboardingPage(StringTable.gxz(), StringTable.gya(), (SymbolRegular)62991, StringTable.gxy()),
        new OnboardingPage(StringTable.gyb(), StringTable.gyc(), (SymbolRegular)63130, StringTable.gyd()),
        new OnboardingPage(StringTable.gye(), StringTable.gyf(), (SymbolRegular)62945, StringTable.gyg()) { IsPhone = true }
    };

    private string simpleServerCountry = StringTable.guh();

    private readonly ObservableCollection<SimpleCountryItem> countryItems = new();
    private readonly ObservableCollection<string> vpnAppItems = new();
    private readonly ObservableCollection<string> runningAppChoices = new();

    // Account session, confirmation and session-log plumbing.
    private AlsatroMeDto? accountProfile;
    private AlsatroAuthSession? authSession;
    private TaskCompletionSource<bool>? confirmCompletion;
    private readonly UiDispatcherThrottle sessionLogThrottle;
    private TaskCompletionSource<bool>? shellCloseCompletion;
    private Action? exitForElevationRequested;

    // Loops: auth polling, proxy subscription refresh, VPN pings, pending payment poll.
    private CancellationTokenSource? authPollingCts;
    private CancellationTokenSource? proxySubscriptionCts;
    private CancellationTokenSource? refreshVpnPingsCts;
    private CancellationTokenSource? dnsCancellation;
    private CancellationTokenSource? appUpdateLoopCts;

    // Re-entrancy guards and small state.
    private bool elevationPending;
    private bool enforceEntitlements;
    private bool isServiceAvailable;
    private bool suppressToggleHandlers;
    private bool syncingDpiSelection;
    private bool syncingProxySelection;
    private bool accelWantedBesideVpn;
    private bool appUpdateBannerDismissed;
    private bool appUpdateToastShown;
    private string? dpiErrorDetail;
    private string? vpnErrorDetail;
    private string? telegramErrorDetail;
    private string? proxyStartStatus;
    private string? appUpdateDownloadUrl;
    private string? lastFoundAppVersion;
    private IAsyncRelayCommand? openAccountCabinetCommand;
    private IAsyncRelayCommand? saveNicknameCommand;
    private IAsyncRelayCommand? requestPasswordResetCommand;
    private IAsyncRelayCommand? changeEmailCommand;
    private IAsyncRelayCommand? resendEmailVerificationCommand;

    // Backing fields of the hand-written properties in MainViewModel.ObservableProperties.cs and
    // MainViewModel.ShellAndChangeHandlers.cs.
    private bool proxyEnabled;
    private bool isDpiRunning;
    private bool isProxyRunning;
    private bool isTgRunning;
    private bool startMinimizedToTray;
    private DpiUpdateStatus dpiUpdateStatus;
    private bool isDpiUpdateCheckActive;
    private double dpiUpdateCheckProgress;
    private bool isAccountLinked;
    private bool showAccountSection;
    private bool hasPendingPayment;
    private bool showPayBasic;
    private bool showPayPremium;
    private bool isRouteBusy;
    private bool isTelemetryOn;
    private bool isLogsVisible;
    private bool isSettingsOpen;
    private bool isSimpleMode;
    private bool isAboutOpen;
    private bool appUpdateAvailable;
    private bool isAppUpdateBusy;
    private AppUpdateStatusKind appUpdateStatus;
    private double appUpdateProgress;
    private bool showAppUpdateBanner;
    private bool isAppSettingsOverlayOpen;
    private bool isAccountDropdownOpen;
    private bool isOnboardingOpen;
    private int onboardingStep;
    private AppShellView shellView;
    private SupportViewModel? supportVm;
    private ServiceLinksViewModel? serviceLinksVm;
    private AuthViewModel? authVm;
    private LoginViewModel? loginVm;
    private LinkDeviceViewModel? linkDeviceVm;
    private TelegramConnectionInfo? telegramInfo;
    private bool telegramSetupProxyRunning;
    private bool isExpertMode;
    private SimpleMode simpleMode;
    private bool isSimpleServerPickerOpen;

    // Observable state. The change handlers named here live in MainViewModel.ShellAndChangeHandlers.cs.
    [ObservableProperty] private ConnectionState connectionState;
    [ObservableProperty] private bool dpiBypassEnabled;
    [ObservableProperty] private bool tgWsProxyEnabled;
    [ObservableProperty] private bool autostartEnabled;
    [ObservableProperty] private bool autoSelectBestProfile;
    [ObservableProperty] private bool dpiGameFilterEnabled;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool isDpiToggleBusy;
    [ObservableProperty] private bool isVpnToggleBusy;
    [ObservableProperty] private bool isTgToggleBusy;
    [ObservableProperty] private bool isVpnServersLoading;
    [ObservableProperty] private int mainTabIndex;
    [ObservableProperty] private string statusText = StringTable.guh();
    [ObservableProperty] private string proxyHint = StringTable.guh();
    [ObservableProperty] private ServiceTestMode selectedTestMode;
    [ObservableProperty] private ProxyProfileItem? selectedProxy;
    [ObservableProperty] private ZapretConfigRankItem? selectedDpiProfile;
    [ObservableProperty] private string accountMobileVpnUrl = StringTable.guh();
    [ObservableProperty] private BitmapImage? accountMobileVpnQr;
    [ObservableProperty] private string? testProgress;
    [ObservableProperty] private string accountCabinetHint = StringTable.guh();
    [ObservableProperty] private bool isAccountCabinetBusy;
    [ObservableProperty] private string accountNewEmail = StringTable.guh();
    [ObservableProperty] private string accountEmailPassword = StringTable.guh();
    [ObservableProperty] private string accountNickname = StringTable.guh();
    [ObservableProperty] private string curlHint = StringTable.guh();
    [ObservableProperty] private string sessionLogText = StringTable.guh();
    [ObservableProperty] private int supportUnreadCount;
    [ObservableProperty] private bool showEmailVerifyBanner;
    [ObservableProperty] private bool isDpiBenchmarkActive;
    [ObservableProperty] private double dpiBenchmarkPercent;
    [ObservableProperty] private string dpiBenchmarkEtaText = StringTable.guh();
    [ObservableProperty] private string confirmTitle = StringTable.guh();
    [ObservableProperty] private string confirmText = StringTable.guh();
    [ObservableProperty] private string confirmOkText = StringTable.guh();
    [ObservableProperty] private bool confirmIsDanger;
    [ObservableProperty] private bool confirmShowDontAsk;
    [ObservableProperty] private bool confirmDontAsk;
    [ObservableProperty] private bool isConfirmOpen;
    [ObservableProperty] private string? designStateOverride;
    [ObservableProperty] private bool isFieldSkin;

    /// <summary>
    /// These generated hooks run after the property value has changed. Each one hands the new value
    /// to its named apply or notify handler.
    /// </summary>
    partial void OnDpiBypassEnabledChanged(bool value) => ApplyDpiBypassEnabled(value);
    partial void OnTgWsProxyEnabledChanged(bool value) => ApplyTgWsProxyEnabled(value);
    partial void OnVpnModeChanged(VpnMode value) => ApplyVpnMode(value);
    partial void OnVpnRoutingProfileChanged(VpnRoutingProfile value) => ApplyVpnRoutingProfile(value);
    partial void OnAutostartEnabledChanged(bool value) => ApplyAutostartEnabled(value);
    partial void OnAutoSelectBestProfileChanged(bool value) => ApplyAutoSelectBestProfile(value);
    partial void OnDpiGameFilterEnabledChanged(bool value) => ApplyDpiGameFilterEnabled(value);
    // IsBusy gates connect, disconnect, tests, benchmark and the DPI header action;
    // RefreshBusyDependents refreshes them.
    partial void OnIsBusyChanged(bool value)
    {
        // Several command guards (the `CanToggle…` properties among them) read `IsBusy`. Those
        // dependents must be refreshed here, or bound buttons keep their old enabled state.
        RefreshBusyDependents(value);
        CloseShellCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsDpiToggleBusyChanged(bool value) => OnDpiToggleBusy(value);
    partial void OnIsVpnToggleBusyChanged(bool value) => OnVpnToggleBusy(value);
    partial void OnIsTgToggleBusyChanged(bool value) => OnTgToggleBusy(value);
    partial void OnIsVpnServersLoadingChanged(bool value) => OnVpnRefreshStateChanged(value);
    partial void OnStatusTextChanged(string value) => NotifyStatusTextChanged(value);
    partial void OnProxyHintChanged(string value) => OnVpnHintChanged(value);
    partial void OnSelectedTestModeChanged(ServiceTestMode value) => OnServiceTestModeChanged(value);
    partial void OnSelectedProxyChanged(ProxyProfileItem? value) => OnSelectedProxyProfileChanged(value);
    partial void OnSelectedDpiProfileChanged(ZapretConfigRankItem? value) => OnSelectedZapretConfigChanged(value);
    partial void OnAccountMobileVpnUrlChanged(string value) => NotifyMobileVpnUrlChanged(value);
    partial void OnAccountMobileVpnQrChanged(BitmapImage? value) => NotifyMobileVpnQrChanged(value!);
    /// <summary>
    /// Re-queries the benchmark command's can-execute state whenever a benchmark starts or
    /// finishes.
    /// </summary>
    partial void OnIsDpiBenchmarkActiveChanged(bool value) => RunDpiBenchmarkCommand.NotifyCanExecuteChanged();

    public ObservableCollection<OnboardingPage> OnboardingPages => onboardingPages;
    public IReadOnlyList<HelpGroup> HelpGroups => helpGroups;
    public ObservableCollection<SimpleCountryItem> SimpleCountries => countryItems;
    public ObservableCollection<string> VpnApps => vpnAppItems;
    public ObservableCollection<string> RunningAppChoices => runningAppChoices;

    /// <summary>
    /// Key selector for `helpGroups`: entries are grouped by their `Area` string.
    /// </summary>
    private static string GetErrorArea(ErrorEntry entry) => entry.Area;

    private static HelpGroup BuildHelpGroup(IGrouping<string, ErrorEntry> group) => new(group.Key, group.ToList());

    /// <summary>
    /// Wires the collections, the toast, the session log and the filtered view before the first
    /// binding reads them.
    /// </summary>
    public MainViewModel()
    {
        // Session log changes reach `ReloadSessionLog` through this throttle object.
        // `OnSessionLogChanged` only pulses it.
        sessionLogThrottle = new UiDispatcherThrottle(ReloadSessionLog, 300);
        ProxyProfiles.CollectionChanged += OnProxyProfilesChanged;
        ProfileRanks.CollectionChanged += NotifyProfileDerivedProperties;
        Toast.ConfigurePersistence(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            StringTable.gtp(),
            StringTable.gyh()));
        Toast.Changed += OnToastChanged;
        AppSessionLog.Instance.Changed += OnSessionLogChanged;
        // The source must be set before `View` is read, because `CollectionViewSource` builds its
        // view from the source. Filter changes take effect on a view refresh or when items are
        // added to the collection.
        proxyProfilesView.Source = ProxyProfiles;
        var view = proxyProfilesView.View;
        view.Filter = MatchesVpnFilter;
        // Loads the log text once directly, so it is filled before any change event arrives.
        ReloadSessionLog();
        // The onboarding opens on its first step, so that page is marked current from the start.
        OnOnboardingPageChanged(OnboardingStep);
        // Runs after `Toast.Changed` is subscribed, so a restored toast raises the toast property
        // notifications.
        Toast.TryRestoreUnread();
    }

    /// <summary>
    /// A profile is shown when its country matches the country filter (the "all" option passes
    /// every country) and its name holds the search text.
    /// </summary>
    private bool MatchesVpnFilter(object item) =>
        item is ProxyProfileItem profile
        && (VpnCountryFilter is null || VpnCountryFilter == StringTable.gxp()
            || string.Equals(GetProfileCountry(profile), VpnCountryFilter, StringComparison.OrdinalIgnoreCase))
        && (string.IsNullOrWhiteSpace(VpnSearchText)
            || profile.Name.Contains(VpnSearchText.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Rebuilds the country filter list from the current profiles, with the pass-all option first
    /// and each country once.
    /// </summary>
    private void RebuildVpnCountryOptions()
    {
        // The filter is captured before `Clear`, because clearing the bound list can reset the
        // selected value.
        var current = VpnCountryFilter;
        VpnCountryFilterOptions.Clear();
        VpnCountryFilterOptions.Add(StringTable.gxp());
        // Blank countries are dropped. Countries differing only by case collapse to the first
        // spelling seen. The result is sorted by the current culture, ignoring case.
        var countries = ProxyProfiles
            .Select(GetProfileCountry)
            .Where(country => !string.IsNullOrWhiteSpace(country))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(country => country, StringComparer.CurrentCultureIgnoreCase);
        foreach (var country in countries)
        {
            VpnCountryFilterOptions.Add(country);
        }

        // The captured choice is put back, since the bound selection may now be null; a country
        // that is gone falls back to the "all" option.
        VpnCountryFilter = VpnCountryFilterOptions.Contains(current) ? current : StringTable.gxp();
    }

    /// <summary>
    /// Compares UTC calendar dates. Today's times get a prefix and a short local-time format; any
    /// other day gets the full local format.
    /// </summary>
    private static string FormatUpdateTime(DateTime utc)
    {
        return utc.Date == DateTime.UtcNow.Date
            ? StringTable.gyj() + utc.ToLocalTime().ToString(StringTable.gyk(), CultureInfo.CurrentCulture)
            : utc.ToLocalTime().ToString(StringTable.gyi(), CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Always passes the current time, so `FormatUpdateTime` always takes its today branch here.
    /// </summary>
    private void RefreshVpnUpdateText()
    {
        VpnLastUpdateText = FormatUpdateTime(DateTime.UtcNow);
    }

    /// <summary>
    /// Runs on every session log change and only pulses the throttle; the text reload itself
    /// happens in `ReloadSessionLog`.
    /// </summary>
    private void OnSessionLogChanged()
    {
        sessionLogThrottle.Pulse();
    }

    private void ReloadSessionLog()
    {
        SessionLogText = AppSessionLog.Instance.GetText();
    }

    /// <summary>
    /// The toast pass-through properties have no setters, so their change notifications are raised
    /// by hand whenever the controller changes.
    /// </summary>
    private void OnToastChanged()
    {
        OnPropertyChanged(StringTable.gyl());
        OnPropertyChanged(StringTable.gym());
        OnPropertyChanged(StringTable.gyn());
    }

    [RelayCommand]
    private void DismissToast() => Toast.Dismiss();

    /// <summary>
    /// Status and hint are set together, so the badge and the hint text always describe the same
    /// check result.
    /// </summary>
    private void SetDpiUpdateState(DpiUpdateStatus status, string? hint)
    {
        DpiUpdateStatus = status;
        DpiUpdateHint = hint;
    }

    /// <summary>
    /// Updates the DPI state before showing the toast, so the toast and the badge agree.
    /// </summary>
    private void ShowToastWithDpiState(string message, AppToastKind kind, DpiUpdateStatus status, string? hint)
    {
        SetDpiUpdateState(status, hint);
        Toast.Show(message, kind, 0);
    }

    public bool IsConnected => ConnectionState == ConnectionState.Connected;

    public bool IsConnecting => ConnectionState == ConnectionState.Connecting;

    /// <summary>
    /// The button text depends only on whether a connection is in progress.
    /// </summary>
    public string ConnectButtonLabel => IsConnecting ? StringTable.gyp() : StringTable.gyo();

    public bool IsAnyModuleBusy => IsDpiToggleBusy || IsVpnToggleBusy || IsTgToggleBusy;

    /// <summary>
    /// Each module toggle is blocked while the app is busy, while that module is already toggling,
    /// or while connecting. The VPN toggle also needs the VPN entitlement.
    /// </summary>
    public bool CanToggleDpiModule => !IsBusy && !IsDpiToggleBusy && !IsConnecting;

    public bool CanToggleVpnModule => !IsBusy && !IsVpnToggleBusy && !IsConnecting && EntitlementVpn;

    public bool CanToggleTgModule => !IsBusy && !IsTgToggleBusy && !IsConnecting;

    /// <summary>
    /// Connect and disconnect are blocked while any single module toggle is in flight, not just the
    /// busy flag.
    /// </summary>
    public bool CanToggleConnection => !IsBusy && !IsAnyModuleBusy;

    /// <summary>
    /// Exposes the test mode as an integer index for index-based controls by casting to and from
    /// the enum's underlying value.
    /// </summary>
    public int SelectedTestModeIndex
    {
        get => (int)SelectedTestMode;
        set => SelectedTestMode = (ServiceTestMode)value;
    }

    /// <summary>
    /// Reloads and merges the targets on every read, picking up the current custom service URLs
    /// each time.
    /// </summary>
    private IReadOnlyList<ZapretTarget> MergedTargets =>
        UserTargetsService.LoadMergedTargets(settings.CustomServiceUrls);

    /// <summary>
    /// The profile used is the user's explicit choice. Failing that it is the benchmark's best
    /// file, and failing both it is the fixed fallback text.
    /// </summary>
    private string EffectiveDpiProfile =>
        settings.SelectedDpiProfileFileName ?? settings.BestZapretConfigFileName ?? StringTable.guh();

    /// <summary>
    /// Each call builds a new client. The resolved base address is written back into `settings`, so
    /// later reads see the resolved value.
    /// </summary>
    private AlsatroApiClient CreateApiClient()
    {
        var baseUrl = ApiDefaults.ResolveBaseUrl(settings.AlsatroApiBaseUrl);
        settings.AlsatroApiBaseUrl = baseUrl;
        return new AlsatroApiClient(baseUrl);
    }

    /// <summary>
    /// Reloads the account with a false first argument and no cancellation token.
    /// </summary>
    public Task RefreshAccountNowAsync() => ReloadAccountAsync(false, default);

    /// <summary>
    /// App's start entry, called once the main window exists. Restoring the settings also restores
    /// the account session, starts the account polling and the deferred update check, and then
    /// prepares the DPI engine and autostarts the modules (InitializeAsync with forceStart, the
    /// startup flag). A copy relaunched with administrator rights then resumes its connect, and the
    /// app-update loop runs until StopAsync.
    /// </summary>
    public async Task StartAsync()
    {
        AppNavigator.LoggedOut += OnLoggedOut;
        await ApplySettingsOnStartupAsync(true);
        // Not awaited, so the app-update loop starts without waiting for the resumed connect.
        _ = ResumeConnectAfterRelaunchAsync();
        // A new token source is created on every start. `StopAsync` cancels it through this field.
        appUpdateLoopCts = new CancellationTokenSource();
        _ = RunAppUpdateCheckLoopAsync(appUpdateLoopCts.Token);
    }

    /// <summary>
    /// App's exit entry: the background loops end, then DPI bypass, the VPN (with the system proxy
    /// and the processes it owns) and the Telegram bridge are stopped together.
    /// </summary>
    public async Task StopAsync()
    {
        AppNavigator.LoggedOut -= OnLoggedOut;
        StopAuthPolling();
        // Each loop is signalled to stop before the modules are shut down, so none of them starts
        // new work during shutdown.
        appUpdateLoopCts?.Cancel();
        refreshVpnPingsCts?.Cancel();
        dnsCancellation?.Cancel();
        // Completes only after every module has been stopped.
        await StopAllAsync();
    }

    /// <summary>
    /// After sign-out the view model forgets the account, and the entitlement gates close.
    /// </summary>
    private void OnLoggedOut()
    {
        // Polling stops before the session is cleared, so the loop does not run again with the old
        // session. `IsAccountLinked` is cleared before the gates are recomputed, because the gates
        // read it.
        StopAuthPolling();
        dnsCancellation?.Cancel();
        authSession = null;
        accountProfile = null;
        IsAccountDropdownOpen = false;
        IsAccountLinked = false;
        ApplyEntitlementGates();
    }

    /// <summary>
    /// Starts the account refresh loop for the current session, replacing any earlier loop.
    /// </summary>
    private void StartAuthPolling()
    {
        // Stopping first ensures at most one polling loop exists, even when this is called
        // repeatedly.
        StopAuthPolling();
        if (authSession is null)
        {
            return;
        }

        // Each loop gets its own token source. Cancelling it through `StopAuthPolling` ends only
        // that loop.
        authPollingCts = new CancellationTokenSource();
        // Fire-and-forget; the token in authPollingCts is the only way to stop the loop.
        _ = RunAccountRefreshLoopAsync(authPollingCts.Token);
    }

    /// <summary>
    /// Cancels, disposes and forgets the polling token source. Once the field is null, further
    /// calls do nothing.
    /// </summary>
    private void StopAuthPolling()
    {
        authPollingCts?.Cancel();
        // `Dispose` comes after `Cancel`, because a disposed source can no longer be cancelled.
        authPollingCts?.Dispose();
        authPollingCts = null;
    }
}
