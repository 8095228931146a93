/*
 * Computes the view state of the main window and keeps it in step with the view: DPI profile
 * selection, proxy and country picks, plan and account labels, the simple-mode screen and the
 * expert pages. Most values are computed getters with no storage, so they reach the view only
 * through change events. The OnPropertyChanged override does that fan-out: it maps MainTabIndex
 * onto ExpertPage, raises the dependents listed in dependentPropertyMap, and refreshes the whole
 * expert-page set when a name in expertPageTriggers changes. NotifySimpleProperties and
 * NotifyExpertPageProperties raise their fixed name lists through base.OnPropertyChanged, so they
 * do not pass through that override again. Assignments to SelectedDpiProfile are wrapped in the
 * syncingDpiSelection flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using GarteRio.App.Services;
using System.Windows.Media;
using GarteRio.App.Models;
using GarteRio.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui;
using UiTextBlock = Wpf.Ui.Controls.TextBlock;

namespace GarteRio.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// GetProxyAddress returns an address only when an active TCP listener is on this port.
    /// </summary>
    private const int LocalProxyPort = 10808;

    /// <summary>
    /// A null message is treated as empty. The text test is a case-insensitive substring match on
    /// fragments of the app's own Russian error messages. The type test with "is" also accepts
    /// subclasses of the three exception types.
    /// </summary>
    private static bool IsTransientException(Exception ex)
    {
        var msg = ex.Message ?? "";
        return msg.Contains("недоступен", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("соединен", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("таймаут", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("отменён", StringComparison.OrdinalIgnoreCase)
            || ex is TimeoutException or System.IO.IOException or System.Net.Http.HttpRequestException;
    }

    /// <summary>
    /// Progress&lt;T&gt; captures the SynchronizationContext that is current when it is created.
    /// When this is called on the UI thread, ApplyBenchmarkProgress runs there for every report.
    /// </summary>
    private IProgress<BenchmarkProgressReport> CreateBenchmarkProgress()
    {
        return new Progress<BenchmarkProgressReport>(ApplyBenchmarkProgress);
    }

    [RelayCommand]
    private void SelectDpiProfile(ZapretConfigRankItem item)
    {
        // Rows are matched by reference, so only the exact instance passed in is marked selected,
        // even if another row has the same file name.
        foreach (var row in ProfileRanks)
            row.IsSelected = ReferenceEquals(row, item);

        // The comparison ignores case, so picking "A.bat" while "a.bat" is effective counts as
        // unchanged and does not restart the engine.
        var changed = !string.Equals(EffectiveDpiProfile, item.FileName, StringComparison.OrdinalIgnoreCase);
        settings.SelectedDpiProfileFileName = item.FileName;
        // syncingDpiSelection is raised only for the duration of this assignment and lowered right
        // after, so handlers run by the SelectedDpiProfile setter see it set.
        syncingDpiSelection = true;
        SelectedDpiProfile = item;
        syncingDpiSelection = false;
        OnPropertyChanged(nameof(DpiProfileLabel));
        RefreshStatusTexts();
        // The save is not awaited, so the UI is not held up and a failed save is not seen here.
        _ = appSettingsStore.SaveAsync(settings);

        // A restart happens only for a real change while connected with the bypass on and no
        // benchmark running. In every other case the new profile is only recorded and shown.
        if (changed && !IsDpiBenchmarkActive && ConnectionState == ConnectionState.Connected && DpiBypassEnabled)
        {
            Toast.Show("Пересборка с " + item.DisplayName + "…", AppToastKind.Info);
            _ = RestartDpiEngineAsync();
        }
    }

    /// <summary>
    /// Rebuilds the IsBest and IsSelected flags from the saved settings. When no profile was
    /// chosen, the best one counts as selected. These file-name tests use ordinal, case-sensitive
    /// ==, unlike the case-insensitive test in SelectDpiProfile.
    /// </summary>
    private void SyncDpiSelection()
    {
        var selected =
            settings.SelectedDpiProfileFileName ?? settings.BestZapretConfigFileName;
        foreach (var row in ProfileRanks)
        {
            row.IsBest = row.FileName == settings.BestZapretConfigFileName;
            row.IsSelected = row.FileName == selected;
        }

        syncingDpiSelection = true;
        // If no row matches, the first row is taken. If ProfileRanks is empty, SelectedDpiProfile
        // becomes null.
        SelectedDpiProfile = ProfileRanks.FirstOrDefault(p => p.IsSelected)
            ?? ProfileRanks.FirstOrDefault();
        syncingDpiSelection = false;
        OnPropertyChanged(nameof(DpiProfileLabel));
        RefreshStatusTexts();
    }

    /// <summary>
    /// Pings can only be refreshed when there are profiles and no server list load is in progress.
    /// </summary>
    public bool CanRefreshProxyPings => ProxyProfiles.Count > 0 && !IsVpnServersLoading;

    [RelayCommand(CanExecute = nameof(CanRefreshVpnServers))]
    private Task RefreshVpnServers() => RefreshVpnFromAccountAsync(true, true);

    [RelayCommand(CanExecute = nameof(CanRefreshProxyPings))]
    private Task RefreshProxyPings() => LoadPingsAsync();

    private static string ResolveProfileName(string link)
    {
        // A link that does not parse as an absolute URI after trimming gets the generic name
        // "Сервер".
        if (!System.Uri.TryCreate(link.Trim(), System.UriKind.Absolute, out var uri))
            return "Сервер";

        // The fragment after '#' is unescaped before it is normalized, so "%20" in a share link
        // becomes a space in the shown name.
        var fragment = uri.Fragment.TrimStart('#');
        if (!string.IsNullOrWhiteSpace(fragment))
        {
            var (_, displayName) = GarteRio.App.Services.ProfileDisplayNameHelper.Normalize(System.Uri.UnescapeDataString(fragment));
            return displayName;
        }

        return $"{uri.Host}:{(uri.Port > 0 ? uri.Port : 443)}";
    }

    private static Task InvokeOnUiThreadAsync(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no running Application, or when already on the UI thread, the action runs inline
        // and any exception is thrown straight to the caller. Otherwise it is queued and the
        // returned task completes after it has run.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        return dispatcher.InvokeAsync(action).Task;
    }

    private void StartSelectedTest()
    {
        // Standard placeholders are filled at once. DPI placeholders are filled asynchronously,
        // fire-and-forget.
        if (SelectedTestMode == ServiceTestMode.Standard)
        {
            serviceTester.FillStandardPlaceholders(ServiceChecks, MergedTargets);
            return;
        }

        _ = FillDpiPlaceholdersAsync();
    }

    /// <summary>
    /// Raises the simple-mode set and five further state names. It then re-queries the Connect and
    /// Disconnect commands so bound buttons re-evaluate CanConnect and CanDisconnect.
    /// </summary>
    private void NotifyStateChanged()
    {
        NotifySimpleProperties();
        OnPropertyChanged(StringTable.StateProperty1());
        OnPropertyChanged(StringTable.StateProperty2());
        OnPropertyChanged(StringTable.StateProperty3());
        OnPropertyChanged(StringTable.StateProperty4());
        OnPropertyChanged(StringTable.StateProperty5());
        ConnectCommand.NotifyCanExecuteChanged();
        DisconnectCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Connecting is accepted from Disconnected or Error, and Disconnect only from Connected. While
    /// Connecting, neither command is enabled.
    /// </summary>
    private bool CanConnect() =>
        CanToggleConnection && (ConnectionState is ConnectionState.Disconnected or ConnectionState.Error);

    private bool CanDisconnect() => CanToggleConnection && ConnectionState == ConnectionState.Connected;

    private bool CanRunTests() => !IsBusy;

    /// <summary>
    /// Resolution order: the effective profile, then the best-ranked row, then the first row. Only
    /// when there are no ranks and dpiRuntimeRoot is non-empty does it scan profiles on disk and
    /// take the first one. Otherwise it returns null.
    /// </summary>
    private string? GetEffectiveDpiProfile()
    {
        // IsNullOrEmpty is used, so an empty effective profile falls through to the ranks.
        if (!string.IsNullOrEmpty(EffectiveDpiProfile))
            return EffectiveDpiProfile;

        if (ProfileRanks.Count > 0)
        {
            var rank = ProfileRanks.FirstOrDefault(p => p.IsBest)
                ?? ProfileRanks.FirstOrDefault();
            return rank?.FileName;
        }

        if (!string.IsNullOrEmpty(dpiRuntimeRoot))
        {
            // The disk scan runs only when ProfileRanks is empty, and the first discovered profile
            // is taken in discovery order.
            var profiles = dpiEngine.DiscoverProfiles();
            return profiles.Count > 0 ? profiles[0] : null;
        }

        return null;
    }

    private string? GetProxyAddress()
    {
        // The proxy object reporting that it is running is not enough; the port must also be
        // listening.
        if (!vpnProxy.IsRunning)
            return null;

        try
        {
            // Any exception from reading the listener table is swallowed, and the method then
            // returns null.
            if (IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(ep => ep.Port == LocalProxyPort))
                return $"{StringTable.LocalProxyAddressPrefix()}{LocalProxyPort}";
        }
        catch
        {
        }

        return null;
    }

    private void ShowTelegramSetup(TelegramConnectionInfo info)
    {
        // Setting the info or opening the shell can throw. That error is shown in a message box
        // owned by the main window and is not rethrown.
        try
        {
            TelegramSetupInfo = info;
            TelegramSetupProxyRunning = telegramBridge.IsRunning;
            OpenShell(AppShellView.TelegramSetup);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                System.Windows.Application.Current.MainWindow,
                StringTable.TelegramSetupErrorPrefix() + ex.Message,
                StringTable.ErrorCaption(),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Each flag is a plain string equality between ExpertPage and the page key from StringTable.
    /// </summary>
    public bool IsPageAccel => ExpertPage == StringTable.PageAccel();
    public bool IsPageVpn => ExpertPage == StringTable.PageVpn();
    public bool IsPageTelegram => ExpertPage == StringTable.PageTelegram();
    public bool IsPageDiag => ExpertPage == StringTable.PageDiag();
    public bool IsPageLog => ExpertPage == StringTable.PageLog();

    [RelayCommand]
    private void NavigateToPage(string? page)
    {
        // The overlay is closed only when the shell allows closing. Otherwise navigation goes
        // ahead behind it.
        if (IsShellOverlayOpen && CanCloseShell)
            CloseShell();
        // A null or empty page falls back to the acceleration page.
        ExpertPage = string.IsNullOrEmpty(page) ? StringTable.PageAccel() : page;
    }

    /// <summary>
    /// An unknown page key gets the acceleration title. ExpertSubtitle below uses the same
    /// fallback.
    /// </summary>
    public string ExpertTitle
    {
        get
        {
            var page = ExpertPage;
            if (page == StringTable.PageVpn())
                return StringTable.ExpertTitleVpn();
            if (page == StringTable.PageTelegram())
                return StringTable.ExpertTitleTelegram();
            if (page == StringTable.PageDiag())
                return StringTable.ExpertTitleDiag();
            if (page == StringTable.PageLog())
                return StringTable.ExpertTitleLog();
            return StringTable.ExpertTitleAccel();
        }
    }

    public string ExpertSubtitle
    {
        get
        {
            var page = ExpertPage;
            if (page == StringTable.PageVpn())
                return StringTable.ExpertSubtitleVpn();
            if (page == StringTable.PageTelegram())
                return StringTable.ExpertSubtitleTelegram();
            if (page == StringTable.PageDiag())
                return StringTable.ExpertSubtitleDiag();
            if (page == StringTable.PageLog())
                return StringTable.ExpertSubtitleLog();
            return StringTable.ExpertSubtitleAccel();
        }
    }

    // Индикатор «работают модули» в стеке.
    public int ModulesWorking => (IsDpiRunning ? 1 : 0) + (IsProxyRunning ? 1 : 0) + (IsTgRunning ? 1 : 0);

    /// <summary>
    /// ModulesWorking ranges from 0 to 3, one for each running module.
    /// </summary>
    public bool AnyModuleWorking => ModulesWorking > 0;

    /// <summary>
    /// For example, 2 gives "2 модулей работает". Only 0 and 1 have their own text.
    /// </summary>
    public string ModulesWorkingText => ModulesWorking switch
    {
        0 => "нет модулей активны",
        1 => "1-й модуль работает",
        _ => $"{ModulesWorking} модулей работает"
    };

    /// <summary>
    /// The DPI dot also shows on when the design override is "on", even with nothing running.
    /// </summary>
    public string DpiDot => ResolveDotState(IsDpiRunning || DesignStateOverride == "on", IsDpiToggleBusy);
    public string VpnDot => ResolveDotState(IsProxyRunning, IsVpnToggleBusy);
    public string TgDot => ResolveDotState(IsTgRunning, IsTgToggleBusy);
    /// <summary>
    /// The on state wins over busy, and busy wins over idle. Each maps to a fixed ARGB color
    /// string.
    /// </summary>
    private static string ResolveDotState(bool on, bool busy) =>
        on ? "#FF22c55e" : busy ? "#FFe8b448" : "#FF454d5c";

    public string AccountInitial
    {
        get
        {
            var n = AccountDisplayName?.Trim();
            // The name is trimmed and its first character is upper-cased with the ru-RU culture. A
            // null or blank name gives "A".
            return string.IsNullOrEmpty(n) ? "A" : char.ToUpper(n[0], System.Globalization.CultureInfo.GetCultureInfo("ru-RU")).ToString();
        }
    }

    /// <summary>
    /// A blank tariff or the placeholder "—" shows the fixed badge text "ARX".
    /// </summary>
    public string PlanBadgeText => !string.IsNullOrWhiteSpace(AccountTariffName) && AccountTariffName != "—"
        ? AccountTariffName.ToUpperInvariant()
        : "ARX";

    public bool IsPlanBadgePremium => IsCurrentTariffPremium;

    public string PlanUntilText
    {
        get
        {
            // This text short-circuits before the expiry date is looked at.
            if (SubscriptionShortText == "без тарифа")
                return "без тарифа";
            if (accountProfile?.ExpiresAtUtc is { } exp)
            {
                // The UTC expiry is converted to local time and formatted as dd.MM.yy. An expiry
                // later than now reads as active, and one at or before now reads as "Истекает".
                var local = exp.ToLocalTime();
                var when = local.ToString("dd.MM.yy", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));
                return local > DateTime.Now ? "Подписка · до " + when : "Истекает " + when;
            }
            return SubscriptionShortText ?? "";
        }
    }

    /// <summary>
    /// PlanUntilText is empty only when there is no expiry date and SubscriptionShortText is null
    /// or empty.
    /// </summary>
    public string SidebarPlanLine =>
        string.IsNullOrEmpty(PlanUntilText)
            ? AccountTariffName
            : $"{AccountTariffName} · {PlanUntilText}";

    public string SimpleDot
    {
        get
        {
            // States C and D share one color. "off" and any state not listed get the idle color.
            var state = SimpleVisualState;
            if (state == "on")
                return "#FF22c55e";
            if (state == StringTable.SimpleVisualStateB())
                return "#FFe8b448";
            if (state == StringTable.SimpleVisualStateC() || state == StringTable.SimpleVisualStateD())
                return StringTable.SimpleDotColorC();
            if (state == StringTable.SimpleVisualStateE())
                return StringTable.SimpleDotColorE();
            return "#FF454d5c";
        }
    }

    /// <summary>
    /// UpstreamHealthy is a nullable bool. Only an explicit false reads as "проверяется"; null
    /// counts as responding.
    /// </summary>
    public string TgStateText =>
        !IsTgRunning ? "выключен"
        : telegramBridge.UpstreamHealthy != false ? "отвечает" : "проверяется";

    public string SimpleTgSub =>
        !IsTgRunning ? "резерв, выключен"
        : telegramBridge.UpstreamHealthy != false ? "прокси поднят и отвечает" : "прокси поднят, идёт проверка";

    public System.Windows.Media.ImageSource? SimpleFlag => SelectedProxy?.FlagImage;
    public string SimpleCountryName
    {
        get
        {
            // A country of "—" is treated like a missing one.
            var name = SelectedProxy?.CountryName;
            if (!string.IsNullOrEmpty(name) && name != "—")
                return name;
            return IsSimpleAuto ? "Авто · лучший сервер" : SimpleServerCountry;
        }
    }

    /// <summary>
    /// An empty chosen country means the automatic best-server choice.
    /// </summary>
    public bool IsSimpleAuto => string.IsNullOrEmpty(SimpleServerCountry);
    public bool IsSimpleVpn => SimpleMode == SimpleMode.Vpn;
    public bool IsSimpleVpnOn => IsProxyRunning;
    /// <summary>
    /// On while the bypass runs, or while it is wanted beside a running VPN (accelWantedBesideVpn).
    /// </summary>
    public bool IsSimpleAccelOn => IsDpiRunning || (accelWantedBesideVpn && IsProxyRunning);
    /// <summary>
    /// Only a linked account without the VPN entitlement is locked. An account that is not linked
    /// is never locked here.
    /// </summary>
    public bool IsSimpleVpnLocked => IsAccountLinked && !EntitlementVpn;

    /// <summary>
    /// "on", the busy state B or the error state C; a design override wins.
    /// </summary>
    public string SimpleVisualState =>
        DesignStateOverride
        ?? (IsConnecting || IsAnyModuleBusy ? StringTable.SimpleVisualStateB()
            : ConnectionState == ConnectionState.Error ? StringTable.SimpleVisualStateC()
            : (IsSimpleVpn ? IsSimpleVpnOn : IsSimpleAccelOn) ? "on" : "off");

    public string DpiProfileLabel => SelectedDpiProfile?.DisplayName ?? BestProfileSummary;

    /// <summary>
    /// The index is bounds-checked, so a step outside the page list reads as false and does not
    /// throw.
    /// </summary>
    public bool IsOnboardingPhoneStep =>
        OnboardingStep >= 0 && OnboardingStep < OnboardingPages.Count && OnboardingPages[OnboardingStep].IsPhone;

    public bool ShowMobileVpnSection => !string.IsNullOrWhiteSpace(AccountMobileVpnUrl) || AccountMobileVpnQr is not null;

    /// <summary>
    /// Passing null clears the override, so SimpleVisualState and the DPI dot return to the real
    /// state.
    /// </summary>
    public void SetDesignStateOverride(string? state)
    {
        DesignStateOverride = state;
        NotifySimpleProperties();
    }

    /// <summary>
    /// Only names in this list are refreshed by NotifySimpleProperties. A new computed simple-mode
    /// property must be added here, or the view will not update it.
    /// </summary>
    private static readonly string[] simplePropertyNames =
    [
        nameof(IsSimpleAuto), nameof(IsSimpleVpn), nameof(IsSimpleVpnOn), nameof(IsSimpleAccelOn),
        nameof(IsSimpleVpnLocked), nameof(SimpleVisualState), nameof(SimpleDot), nameof(SimpleFlag),
        nameof(SimpleCountryName), nameof(SimpleCountrySub), nameof(SimplePingText), nameof(SimplePingQuality),
        nameof(SimpleTgSub), nameof(TgStateText), nameof(DpiDot), nameof(VpnDot), nameof(TgDot),
        nameof(ModulesWorking), nameof(AnyModuleWorking), nameof(ModulesWorkingText), nameof(AccelBannerKind),
        nameof(AccelBannerTitle), nameof(AccelBannerText), nameof(VpnServerName), nameof(IsExpertMode), nameof(SimpleMode)
    ];

    /// <summary>
    /// Raised as a group whenever a property named in expertPageTriggers changes.
    /// </summary>
    private static readonly string[] expertPagePropertyNames =
    [
        nameof(IsPageAccel), nameof(IsPageVpn), nameof(IsPageTelegram), nameof(IsPageDiag), nameof(IsPageLog),
        nameof(ExpertTitle), nameof(ExpertSubtitle), nameof(IsExpertModulePage), nameof(ExpertModuleOn), nameof(ExpertModuleBusy)
    ];

    /// <summary>
    /// The simple-mode texts are computed, so they are raised together. base.OnPropertyChanged is
    /// used so the override below does not re-run its rules for each of them.
    /// </summary>
    private void NotifySimpleProperties()
    {
        // Names are raised one by one in array order, after the property values have been updated.
        foreach (var name in simplePropertyNames)
            base.OnPropertyChanged(new PropertyChangedEventArgs(name));
    }

    private void NotifyExpertPageProperties()
    {
        foreach (var name in expertPagePropertyNames)
            base.OnPropertyChanged(new PropertyChangedEventArgs(name));
    }

    private static string GetProfileCountry(ProxyProfileItem profile) => profile.CountryName;

    /// <summary>
    /// A null, zero or negative ping counts as not measured.
    /// </summary>
    private static bool HasNoPing(ProxyProfileItem profile) => profile.PingMs is null or <= 0;

    /// <summary>
    /// The lowest measured ping wins; with no measurement the first profile is taken.
    /// </summary>
    private static ProxyProfileItem? PickBestProxy(IReadOnlyList<ProxyProfileItem> profiles) =>
        profiles.Where(p => !HasNoPing(p)).OrderBy(p => p.PingMs).FirstOrDefault() ?? profiles.FirstOrDefault();

    /// <summary>
    /// One entry per country in the server list, showing its best server's flag and ping.
    /// </summary>
    private void BuildSimpleCountries()
    {
        // The list is cleared and rebuilt, so selection is recomputed from SimpleServerCountry on
        // every call.
        SimpleCountries.Clear();
        foreach (var group in ProxyProfiles.Where(p => !string.IsNullOrWhiteSpace(p.CountryName))
                     .GroupBy(GetProfileCountry, StringComparer.OrdinalIgnoreCase))
        {
            // A group is never empty, so PickBestProxy always returns a profile here.
            var best = PickBestProxy(group.ToList())!;
            SimpleCountries.Add(new SimpleCountryItem
            {
                Name = group.Key,
                FlagImage = best.FlagImage,
                FlagEmoji = best.FlagEmoji,
                PingText = best.PingText,
                IsSelected = string.Equals(group.Key, SimpleServerCountry, StringComparison.OrdinalIgnoreCase),
            });
        }
    }

    public string SimpleCountrySub => IsSimpleAuto ? "НАИЛУЧШЕЕ — РАСКРОЙТЕ" : "СЕРВЕР ДЛЯ УСКОРЕНИЯ";

    public string SimplePingText
    {
        get
        {
            // Only a positive ping is shown, for example 42 gives "42 мс". Anything else shows
            // "—".
            if (SelectedProxy?.PingMs is int ping && ping > 0)
                return $"{ping} мс";
            return "—";
        }
    }

    public string SimplePingQuality => (SelectedProxy?.PingQuality ?? "—");

    /// <summary>
    /// Running wins over busy, the same precedence as ResolveDotState.
    /// </summary>
    public string AccelBannerKind =>
        !IsDpiRunning ? (IsDpiToggleBusy ? "#FFe8b448" : "#FF454d5c") : "#FF22c55e";

    public string AccelBannerTitle
    {
        get
        {
            if (!IsDpiRunning)
                return IsDpiToggleBusy ? "Подбираем конфиг…" : "Ускорение выключено";
            var sel = SelectedDpiProfile;
            // While running with no profile selected, a StringTable title is used.
            return sel is not null
                ? $"Оптимизация: {sel.DisplayName}"
                : StringTable.AccelBannerTitleNoProfile();
        }
    }

    public string AccelBannerText =>
        !IsDpiRunning
            ? "Различных режимов больше нет. Нажмите «Ускорить» — HUB сам выберет основной конфиг для оптимальной производительности."
            : "HUB сам выбрал основной конфиг для оптимальной производительности. Пересборка возможна после стабильного улучшения.";

    public string VpnModeShort => IsVpnTunSelected ? "Полная ВПН" : "Только сайты";
    public string VpnRoutingShort => IsRussiaRoutingSelected ? "P→RU" : "Все";

    public string VpnModeHint => IsVpnTunSelected
        ? "Весь трафик через защищённый туннель."
        : "Только выбранные сервисы проходят через ВПН.";

    public string VpnServerName
    {
        get
        {
            var name = SelectedProxy?.CountryName;
            // With no usable country on the selected proxy, a fixed fallback label is shown.
            return !string.IsNullOrEmpty(name) && name != "—"
                ? name
                : "Авто · Алматы";
        }
    }

    public bool IsTestModeStandard
    {
        get => SelectedTestModeIndex == 0;
        set
        {
            // Only a true value acts, so unchecking one radio option never changes the mode. The
            // other option sets it.
            if (value)
                SelectedTestModeIndex = 0;
        }
    }

    public bool IsTestModeDpi
    {
        get => SelectedTestModeIndex == 1;
        set
        {
            if (value)
                SelectedTestModeIndex = 1;
        }
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        // Base runs first, so listeners see the original property before any derived ones.
        base.OnPropertyChanged(e);

        if (e.PropertyName == StringTable.MainTabIndexPropertyName())
        {
            var page = ExpertPage;
            // Tab sync applies only on the pages that mirror a tab. On the Telegram or diagnostics
            // page, MainTabIndex changes leave ExpertPage alone.
            if (page == StringTable.PageAccel() || page == StringTable.PageVpn() || page == StringTable.PageLog())
            {
                // Tab 1 maps to VPN, tab 2 to the log, and any other index to acceleration.
                var target = MainTabIndex switch
                {
                    1 => StringTable.PageVpn(),
                    2 => StringTable.PageLog(),
                    _ => StringTable.PageAccel()
                };
                // Assigning only on a difference avoids a redundant change. An assignment raises
                // ExpertPage's own event, which passes through this override again.
                if (target != ExpertPage)
                    ExpertPage = target;
            }
        }

        var name = e.PropertyName;
        // Each property named in dependentPropertyMap raises change events for its dependents. These go
        // through base.OnPropertyChanged, so the dependents do not re-enter this override's tab
        // and rule checks.
        if (name != null && dependentPropertyMap.TryGetValue(name, out var dependents))
        {
            foreach (var dependent in dependents)
                base.OnPropertyChanged(new PropertyChangedEventArgs(dependent));
        }

        var changed = e.PropertyName;
        // A trigger refreshes all expert-page properties, not only the ones it affects.
        if (changed != null && expertPageTriggers.Contains(changed))
            NotifyExpertPageProperties();
    }

    public bool IsExpertModulePage
    {
        get
        {
            var page = ExpertPage;
            // The log and diagnostics pages are not module pages, so they never show a module as
            // busy because of connecting.
            return page == StringTable.PageAccel() || page == StringTable.PageVpn() || page == StringTable.PageTelegram();
        }
    }

    private string ExpertModuleName
    {
        get
        {
            var page = ExpertPage;
            if (page == StringTable.PageVpn())
                return StringTable.ExpertTitleVpn();
            if (page == StringTable.PageTelegram())
                return StringTable.ExpertModuleTelegram();
            // The VPN page reuses its title text as the module name. Any page other than VPN or
            // Telegram gets the acceleration name.
            return StringTable.ExpertModuleAccel();
        }
    }

    public bool ExpertModuleOn
    {
        get
        {
            var page = ExpertPage;
            // On the acceleration page IsSimpleAccelOn is used, so it also reads as on while
            // acceleration is wanted beside a running VPN.
            if (page == StringTable.PageAccel())
                return IsSimpleAccelOn;
            if (page == StringTable.PageVpn())
                return IsProxyRunning;
            if (page == StringTable.PageTelegram())
                return IsTgRunning;
            return false;
        }
    }

    public bool ExpertModuleBusy
    {
        get
        {
            var page = ExpertPage;
            bool busy;
            if (page == StringTable.PageAccel())
                busy = IsDpiToggleBusy;
            else if (page == StringTable.PageVpn())
                busy = IsVpnToggleBusy;
            else if (page == StringTable.PageTelegram())
                busy = IsTgToggleBusy;
            else
                busy = false;
            // While the connection is Connecting, every module page reads as busy, whatever its
            // own toggle flag says.
            return busy || (ConnectionState == ConnectionState.Connecting && IsExpertModulePage);
        }
    }
}
