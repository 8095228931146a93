/*
 * Turns the state of three modules (DPI bypass, the VPN proxy and the Telegram proxy) into status
 * texts, indicator states and tray updates, and gates switching modules on by account
 * entitlements. RefreshStatusTexts is the hub: it branches on ConnectionState, sets the running
 * flags and per-module texts, builds StatusText, then NotifyStatusChanged raises change
 * notifications for derived properties and pushes the same state to the tray. The running flags
 * set there feed BuildRunningModulesSummary and BuildStatusText, so those read fresh values only
 * after a refresh. Stored error details are shortened by SanitizeDetail before display, and a
 * non-null proxyStartStatus overrides both the proxy text and the overall status.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using GarteRio.App.Models;
using GarteRio.App.Services;
using GarteRio.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteRio.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Reads a string property from a JSON file under dpiRuntimeRoot. A missing file falls back to
    /// settings.InstalledEngineTag, but a read or parse failure, an absent property or a non-string
    /// value returns null rather than that fallback.
    /// </summary>
    private string? ReadInstalledEngineVersion()
    {
        var path = Path.Combine(dpiRuntimeRoot, StringTable.hak());
        if (!File.Exists(path))
            return settings.InstalledEngineTag;

        try
        {
            var root = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
            return root.GetProperty(StringTable.hal()).GetString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Any index other than 0 or 1, including 2, takes the third subtitle.
    /// </summary>
    public string SettingsSectionSubtitle => MainTabIndex switch
    {
        0 => "Обход блокировок, TCP проброс и Telegram",
        1 => "Зарубежный выход, TUN и профили",
        _ => "Тариф, серверы и учётная запись"
    };

    [RelayCommand]
    private void OpenTabZero() => SwitchTab(0);

    [RelayCommand]
    private void OpenTabOne() => SwitchTab(1);

    [RelayCommand]
    private void OpenTabTwo() => SwitchTab(2);

    /// <summary>
    /// The overlay is closed first when it is open and closable, so it does not stay over the new
    /// tab; if CanCloseShell is false the overlay stays open but the tab index still changes.
    /// </summary>
    private void SwitchTab(int index)
    {
        if (IsShellOverlayOpen && CanCloseShell)
            CloseShell();

        MainTabIndex = index;
    }

    [RelayCommand]
    private void OpenLogFolder()
    {
        var directory = AppSessionLog.Instance.LogDirectory;
        // UseShellExecute lets the shell open the directory in the file manager instead of trying
        // to run it as a program.
        Process.Start(new ProcessStartInfo { FileName = directory, UseShellExecute = true });
    }

    [RelayCommand]
    private void ClearSessionLog()
    {
        AppSessionLog.Instance.Clear();
    }

    private void StartProxyDiagnostics()
    {
        // The diagnostics run on a thread-pool thread and the task is not awaited, so the caller
        // returns at once and nothing here waits for completion.
        Task.Run(RunProxyDiagnosticsAsync);
    }

    private static bool IsProxyConflictMessage(string? hint)
    {
        // Null or whitespace hints never count; otherwise a case-insensitive match on either of
        // two substrings, or on a leading prefix, marks the hint as a conflict.
        return !string.IsNullOrWhiteSpace(hint)
               && (hint.Contains(StringTable.hap(), StringComparison.OrdinalIgnoreCase)
                   || hint.Contains(StringTable.haq(), StringComparison.OrdinalIgnoreCase)
                   || hint.StartsWith(StringTable.har(), StringComparison.OrdinalIgnoreCase));
    }

    private void ClearProxyHintIfError()
    {
        // Only a conflict hint is replaced, so other hints stay visible; a change notification is
        // then raised for the property named by the table entry.
        if (IsProxyConflictMessage(ProxyHint))
        {
            ProxyHint = StringTable.guh();
            OnPropertyChanged(StringTable.haj());
        }
    }

    // ── Entitlements ───────────────────────────────────────────

    private bool EntitlementsEnforced => enforceEntitlements;

    /// <summary>
    /// Switching off is always allowed, as is any change when entitlements are not enforced or the
    /// profile grants DPI; a null profile counts as no grant. Otherwise it shows a warning toast,
    /// forces DpiBypassEnabled back to false and returns false.
    /// </summary>
    private bool CanEnableDpiBypass(bool enable)
    {
        if (!enable)
            return true;
        if (!EntitlementsEnforced)
            return true;
        if (accountProfile?.Entitlements.Dpi ?? false)
            return true;

        Toast.Show(StringTable.has(), AppToastKind.Warning, 0);
        // isServiceAvailable is true only while the toggle is reset; the finally clears it even if
        // the setter throws.
        isServiceAvailable = true;
        try
        {
            DpiBypassEnabled = false;
        }
        finally
        {
            isServiceAvailable = false;
        }
        return false;
    }

    /// <summary>
    /// Same pattern as the DPI guard, checking the profile's Telegram grant and resetting
    /// TgWsProxyEnabled on refusal.
    /// </summary>
    private bool CanEnableTelegramProxy(bool enable)
    {
        if (!enable)
            return true;
        if (!EntitlementsEnforced)
            return true;
        if (accountProfile?.Entitlements.Telegram ?? false)
            return true;

        Toast.Show(StringTable.hat(), AppToastKind.Warning, 0);
        isServiceAvailable = true;
        try
        {
            TgWsProxyEnabled = false;
        }
        finally
        {
            isServiceAvailable = false;
        }
        return false;
    }

    /// <summary>
    /// VPN may be granted by any of three sources: EntitlementVpn, the profile's Vpn flag or
    /// HasVpnEntitlement(). The toast appears only on the basic tariff, but the toggle is reset and
    /// false returned either way.
    /// </summary>
    private bool CanEnableVpnProxy(bool enable)
    {
        if (!enable)
            return true;
        if (!EntitlementsEnforced)
            return true;
        if (EntitlementVpn || (accountProfile?.Entitlements.Vpn ?? false) || HasVpnEntitlement())
            return true;

        if (IsCurrentTariffBasic)
            Toast.Show(StringTable.hau(), AppToastKind.Warning, 0);

        isServiceAvailable = true;
        try
        {
            ProxyEnabled = false;
        }
        finally
        {
            isServiceAvailable = false;
        }
        return false;
    }

    /// <summary>
    /// Checks enabled modules in the fixed order DPI, VPN, Telegram and stops at the first one
    /// lacking a grant, so only one warning shows even when several fail. VPN here relies on
    /// HasVpnEntitlement alone, and no toggle is changed.
    /// </summary>
    private bool ValidateEntitlements()
    {
        if (!EntitlementsEnforced)
            return true;

        if (DpiBypassEnabled && accountProfile?.Entitlements.Dpi != true)
        {
            Toast.Show(StringTable.hav(), AppToastKind.Warning, 0);
            return false;
        }

        if (ProxyEnabled && !HasVpnEntitlement())
        {
            Toast.Show(StringTable.haw(), AppToastKind.Warning, 0);
            return false;
        }

        if (TgWsProxyEnabled && accountProfile?.Entitlements.Telegram != true)
        {
            Toast.Show(StringTable.hax(), AppToastKind.Warning, 0);
            return false;
        }

        return true;
    }

    // ── Elevation ──────────────────────────────────────────────

    public event Action? ExitForElevationRequested
    {
        // Subscriptions go to the exitForElevationRequested delegate, so handlers combine and
        // detach as with a field-like event.
        add => exitForElevationRequested += value;
        remove => exitForElevationRequested -= value;
    }

    /// <summary>
    /// Admin rights are needed for DPI bypass, and for the proxy only in TUN mode; system-proxy
    /// mode alone does not need them.
    /// </summary>
    private bool NeedsAdmin => DpiBypassEnabled || (ProxyEnabled && VpnMode == VpnMode.Tun);

    /// <summary>
    /// Blocked means an elevation is pending while the process still lacks administrator rights.
    /// </summary>
    private bool IsElevationBlocked => elevationPending && !DpiHiddenLauncher.IsRunningAsAdministrator();

    /// <summary>
    /// While elevation is blocked a TUN choice is downgraded to SystemProxy; the stored VpnMode is
    /// left unchanged.
    /// </summary>
    private VpnMode EffectiveVpnMode => IsElevationBlocked ? VpnMode.SystemProxy : VpnMode;

    // ── Status queries ──────────────────────────────────────────

    [RelayCommand]
    private void ShowTelegramProxySetup()
    {
        ShowTelegramSetup(BuildTelegramConnection());
    }

    private TelegramConnectionInfo BuildTelegramConnection()
    {
        // A running bridge with a non-blank secret yields live MTProto details from the bridge;
        // otherwise details come from saved settings through TelegramProxyConfigService.
        if (telegramBridge.IsRunning && !string.IsNullOrWhiteSpace(telegramBridge.Secret))
        {
            var host = TelegramProxyConfigService.DefaultHost;
            var port = telegramBridge.Port;
            var secret = telegramBridge.Secret;
            return new TelegramConnectionInfo
            {
                Protocol = TelegramProxyProtocol.MtProto,
                Host = host,
                Port = port,
                Secret = secret,
                TelegramUrl = TelegramProxyConfigService.BuildMtProtoUrl(host, port, secret)
            };
        }

        return TelegramProxyConfigService.ResolveConnectionInfo(settings);
    }

    private string FormatTelegramLabel(TelegramConnectionInfo info)
    {
        // While the bridge runs its live port replaces the one in the info, so the label shows the
        // port actually in use.
        var port = telegramBridge.IsRunning ? telegramBridge.Port : info.Port;
        return
            $"Протокол: {info.ProtocolLabel} · Host: {info.Host} · Port: {port}";
    }

    /// <summary>Per-module status lines.</summary>
    private void RefreshStatusTexts()
    {
        NotifySimpleProperties();

        // Connected and Error read live process state and share the Get*StatusText methods;
        // Connecting shows an enabled module that is not yet up as connecting rather than as an
        // error.
        switch (ConnectionState)
        {
            case ConnectionState.Connected:
                IsDpiRunning = DpiBypassEnabled && dpiEngine.IsRunning();
                IsProxyRunning = ProxyEnabled && vpnProxy.IsRunning;
                IsTgRunning = TgWsProxyEnabled && telegramBridge.IsRunning;
                DpiStatusText = GetDpiStatusText();
                ProxyStatusText = GetProxyStatusText();
                TelegramStatusText = GetTelegramStatusText();
                // With the proxy switched off but an owned VPN process still running, the core is
                // stopped in the background; the task is discarded so the refresh does not wait on
                // it.
                if (!ProxyEnabled && VpnRuntimeCleanup.IsOwnedProcessRunning())
                    _ = StopVpnCoreAsync(false);
                break;

            case ConnectionState.Connecting:
                IsDpiRunning = DpiBypassEnabled && dpiEngine.IsRunning();
                IsProxyRunning = ProxyEnabled && vpnProxy.IsRunning;
                IsTgRunning = TgWsProxyEnabled && telegramBridge.IsRunning;
                DpiStatusText = DpiBypassEnabled
                    ? (IsDpiRunning ? "Работает: " + BestProfileSummary : "○ Подключение...")
                    : "Выключен";
                ProxyStatusText = !ProxyEnabled
                    ? "Выключен"
                    : IsProxyRunning && SelectedProxy != null
                        ? "Работает: " + SelectedProxy.Name + " · SOCKS5 127.0.0.1:10808"
                        : "○ Подключение...";
                TelegramStatusText = TgWsProxyEnabled
                    ? (IsTgRunning ? FormatTelegramLabel(BuildTelegramConnection()) : "○ Подключение...")
                    : "Выключен";
                break;

            case ConnectionState.Error:
                IsDpiRunning = DpiBypassEnabled && dpiEngine.IsRunning();
                IsProxyRunning = ProxyEnabled && vpnProxy.IsRunning;
                IsTgRunning = TgWsProxyEnabled && telegramBridge.IsRunning;
                DpiStatusText = GetDpiStatusText();
                ProxyStatusText = GetProxyStatusText();
                TelegramStatusText = GetTelegramStatusText();
                break;

            // Any other state reports every module as not running regardless of processes, and the
            // Telegram text uses the configured MTProto port from settings, not a live one.
            default:
                IsDpiRunning = false;
                IsProxyRunning = false;
                IsTgRunning = false;
                DpiStatusText = DpiBypassEnabled ? "Готов: " + BestProfileSummary : "Меньше ограничений!";
                ProxyStatusText = GetProxyStatusText();
                TelegramStatusText = TgWsProxyEnabled
                    ? $"Готов: MTProxy 127.0.0.1:{settings.TelegramMtprotoPort}"
                    : "Меньше ограничений!";
                break;
        }

        // StatusText is built after the running flags are assigned, because BuildStatusText reads
        // IsDpiRunning, IsProxyRunning and IsTgRunning.
        StatusText = BuildStatusText();
        OnPropertyChanged(nameof(ConnectionState));
        OnPropertyChanged(nameof(StatusText));
        NotifyStatusChanged();
    }

    /// <summary>
    /// These properties are computed from state, so bindings re-read them only after these
    /// notifications; the tray is then updated with the same values.
    /// </summary>
    private void NotifyStatusChanged()
    {
        OnPropertyChanged(nameof(DpiIndicatorState));
        OnPropertyChanged(nameof(VpnIndicatorState));
        OnPropertyChanged(nameof(TgIndicatorState));
        OnPropertyChanged(nameof(ModulesTraySummary));
        OnPropertyChanged(nameof(SubscriptionAccessText));
        OnPropertyChanged(nameof(TunVpnSubscriptionHint));
        OnPropertyChanged(nameof(DpiSubscriptionHint));
        OnPropertyChanged(nameof(TelegramSubscriptionHint));
        OnPropertyChanged(nameof(ProfilesSubscriptionHint));
        OnPropertyChanged(nameof(ShellStatusDotKey));
        UpdateTray();
    }

    /// <summary>
    /// Each hint is the table's value when the entitlement is present and an upgrade message
    /// otherwise.
    /// </summary>
    public string SubscriptionAccessText => IsAccountLinked ? SubscriptionStatusText : "Войдите в аккаунт";
    public string TunVpnSubscriptionHint => EntitlementVpn ? StringTable.guh() : "ВПН доступен в тарифе с ВПН";
    public string DpiSubscriptionHint => EntitlementDpi ? StringTable.guh() : "Ускорение доступно в платном тарифе";
    public string TelegramSubscriptionHint => EntitlementTelegram ? StringTable.guh() : "Прокси для Telegram доступен в платном тарифе";
    public string ProfilesSubscriptionHint => EntitlementVpn ? StringTable.guh() : "Серверы ВПН появятся после оформления тарифа";

    /// <summary>Resource key of the status dot's brush: green, amber, red or grey.</summary>
    public string ShellStatusDotKey => ConnectionState switch
    {
        ConnectionState.Connected => StringTable.DpiPillUpToDateKey(),
        ConnectionState.Connecting => StringTable.DpiPillUpdateAvailableKey(),
        ConnectionState.Error => StringTable.DpiPillNoLinkKey(),
        _ => StringTable.DpiPillUnknownKey()
    };

    private void UpdateTray()
    {
        // When no tray service exists the null-conditional call skips the update.
        AppTrayService.Current?.UpdateModuleIndicators(
            GetTraySummary(),
            DpiIndicatorState,
            VpnIndicatorState,
            TgIndicatorState,
            ModulesTraySummary);
    }

    private string GetTraySummary()
    {
        return ConnectionState switch
        {
            ConnectionState.Connected => BuildRunningModulesSummary(),
            ConnectionState.Connecting => "pending",
            ConnectionState.Error => "error",
            _ => "off"
        };
    }

    /// <summary>
    /// Lists running modules in the fixed order dpi, vpn, tg: DPI and Telegram running gives
    /// "active:dpi,tg", and none running gives "idle".
    /// </summary>
    private string BuildRunningModulesSummary()
    {
        var parts = new List<string>(3);
        if (IsDpiRunning) parts.Add("dpi");
        if (IsProxyRunning) parts.Add("vpn");
        if (IsTgRunning) parts.Add("tg");

        if (parts.Count == 0)
            return "idle";

        return "active:" + string.Join(',', parts);
    }

    /// <summary>
    /// Order matters: disabled beats everything, and a running process beats connection state. An
    /// enabled module that is not running is Pending while connecting, Error once the connection is
    /// up, and Idle otherwise.
    /// </summary>
    private static ModuleIndicatorState GetIndicatorState(bool enabled, bool processRunning, ConnectionState state)
    {
        if (!enabled) return ModuleIndicatorState.Off;
        if (processRunning) return ModuleIndicatorState.Active;
        if (state == ConnectionState.Connecting) return ModuleIndicatorState.Pending;
        if (state == ConnectionState.Connected) return ModuleIndicatorState.Error;
        return ModuleIndicatorState.Idle;
    }

    private string BuildTrayTooltip() =>
        $"DPI: {GetModuleIndicatorText(DpiIndicatorState)} · VPN: {GetModuleIndicatorText(VpnIndicatorState)} · TG: {GetModuleIndicatorText(TgIndicatorState)}";

    /// <summary>
    /// True only when the proxy is enabled, not running and a non-blank error detail is stored.
    /// </summary>
    public bool HasProxyError => ProxyEnabled && !vpnProxy.IsRunning && !string.IsNullOrWhiteSpace(vpnErrorDetail);

    /// <summary>
    /// An enabled engine that is not running is reported as a critical error, with the stored
    /// detail appended when present.
    /// </summary>
    private string GetDpiStatusText()
    {
        if (!DpiBypassEnabled)
            return "Выключен";
        if (dpiEngine.IsRunning())
            return "Работает: " + BestProfileSummary;
        return FormatStatusWithDetail("Критическая ошибка DPI обхода", dpiErrorDetail);
    }

    /// <summary>
    /// Precedence: off, where a leftover owned process is still reported, then proxyStartStatus, then
    /// running, then a stored error, then no proxy selected, and finally a connecting message.
    /// </summary>
    private string GetProxyStatusText()
    {
        if (!ProxyEnabled)
        {
            if (VpnRuntimeCleanup.IsOwnedProcessRunning())
                return "Системный VPN (Xray) ещё работает";
            return "Выключен";
        }

        if (proxyStartStatus != null)
            return proxyStartStatus;

        if (vpnProxy.IsRunning && SelectedProxy != null)
            return "Работает: " + SelectedProxy.Name + " · SOCKS5 127.0.0.1:10808";

        if (!string.IsNullOrWhiteSpace(vpnErrorDetail))
            return FormatStatusWithDetail("Критическая ошибка VPN-прокси", vpnErrorDetail);

        if (SelectedProxy == null)
            return "Выберите прокси во вкладке «Профили»";

        return "Подключение через VPN…";
    }

    private string GetTelegramStatusText()
    {
        if (!TgWsProxyEnabled)
            return "Выключен";

        if (telegramBridge.IsRunning)
            return FormatTelegramLabel(BuildTelegramConnection());

        return FormatStatusWithDetail("Критическая ошибка Telegram-прокси", telegramErrorDetail);
    }

    /// <summary>
    /// A blank detail leaves the text alone; otherwise a table separator and the sanitized detail
    /// are appended.
    /// </summary>
    private static string FormatStatusWithDetail(string text, string? detail)
    {
        if (string.IsNullOrWhiteSpace(detail))
            return text;

        return text + StringTable.hci() + SanitizeDetail(detail);
    }

    /// <summary>
    /// A non-null proxyStartStatus overrides every other status. Module errors are checked before the
    /// Connected summary, so they replace it even when the connection is up.
    /// </summary>
    private string BuildStatusText()
    {
        if (proxyStartStatus != null)
            return proxyStartStatus;

        if (ConnectionState == ConnectionState.Connecting)
            return "○ Подключение...";

        // Errors come only from modules that are enabled, not running and carry a detail, so a
        // stale detail on a running module is ignored.
        var errorDetails = CollectErrorDetails();
        if (errorDetails.Count > 0)
            return string.Join(" · ", errorDetails);

        if (ConnectionState == ConnectionState.Connected)
        {
            var parts = new List<string>();
            if (IsDpiRunning) parts.Add("DPI обход");
            if (IsProxyRunning)
                parts.Add(SelectedProxy != null ? "VPN: " + SelectedProxy.Name : "TUN");
            if (IsTgRunning) parts.Add("Telegram");
            // With DPI and Telegram running this gives "● Подключено — Активно · DPI обход ·
            // Telegram"; a running proxy with no selection is listed as TUN.
            return parts.Count > 0
                ? "● Подключено" + " — Активно · " + string.Join(" · ", parts)
                : "● Подключено" + " — Готово";
        }

        if (ConnectionState == ConnectionState.Error)
            return "✕ Ошибка соединения";

        // Outside Connected and Error, all modules off reads as disconnected, while any enabled
        // module falls through to the connecting text.
        if (!DpiBypassEnabled && !ProxyEnabled && !TgWsProxyEnabled)
            return "○ Отключено";

        return "○ Подключение...";
    }

    private List<string> CollectErrorDetails()
    {
        var issues = new List<string>();

        // The null-forgiving operators hold because IsNullOrWhiteSpace has already excluded null
        // for each detail.
        if (DpiBypassEnabled && !dpiEngine.IsRunning() && !string.IsNullOrWhiteSpace(dpiErrorDetail))
            issues.Add("DPI: " + SanitizeDetail(dpiErrorDetail!));

        if (ProxyEnabled && !vpnProxy.IsRunning && !string.IsNullOrWhiteSpace(vpnErrorDetail))
            issues.Add("VPN: " + SanitizeDetail(vpnErrorDetail!));

        if (TgWsProxyEnabled && !telegramBridge.IsRunning && !string.IsNullOrWhiteSpace(telegramErrorDetail))
            issues.Add("TG: " + SanitizeDetail(telegramErrorDetail!));

        return issues;
    }

    /// <summary>
    /// Collapses each run of whitespace into one space before the table replacements.
    /// The result is cut to 220 characters plus "…", so it never exceeds 221. A 300-character
    /// message becomes 221.
    /// </summary>
    private static string SanitizeDetail(string message)
    {
        var text = Regex.Replace(message, @"\s+", " ");
        // Both table strings map to the same replacement, and trimming happens before the length
        // cap, so the cap measures the trimmed text.
        text = text.Replace(StringTable.gtr(), StringTable.gts())
            .Replace(StringTable.gtt(), StringTable.gts())
            .Trim();

        return text.Length > 220 ? text[..220] + "…" : text;
    }

    /// <summary>
    /// Clears all three details together, so CollectErrorDetails and the Get*StatusText methods
    /// stop reporting errors until new details are stored.
    /// </summary>
    private void ClearErrorDetails()
    {
        dpiErrorDetail = null;
        vpnErrorDetail = null;
        telegramErrorDetail = null;
    }

    private string GetStatusText() => BuildStatusText();

    /// <summary>
    /// An empty or null EffectiveDpiProfile gives the table's default text. A case-insensitive
    /// file-name match in ProfileRanks yields a variant summary with the one-based VariantIndex
    /// made zero-based, so rank 3 passes 2; an unranked profile falls back to a display name
    /// resolved under dpiRuntimeRoot.
    /// </summary>
    public string BestProfileSummary
    {
        get
        {
            var profile = EffectiveDpiProfile;
            if (string.IsNullOrEmpty(profile))
                return StringTable.hcr();

            var rank = ProfileRanks.FirstOrDefault(item =>
                string.Equals(item.FileName, profile, StringComparison.OrdinalIgnoreCase));
            if (rank != null)
                return DpiVariantListHelper.FormatVariantSummary(profile, rank.VariantIndex - 1);

            return DpiVariantListHelper.ResolveDisplayName(dpiRuntimeRoot, profile);
        }
    }

    /// <summary>
    /// The engine's root is taken only when none is set, keeping an existing root; the profile
    /// ranks that BestProfileSummary reads are then refreshed.
    /// </summary>
    private void InitializeRuntimeRoot()
    {
        if (string.IsNullOrEmpty(dpiRuntimeRoot))
            dpiRuntimeRoot = dpiEngine.RuntimeRoot;

        RefreshProfileRanks(true);
    }

    /// <summary>
    /// Checks run in order, first match wins: DPI and TUN driver blocks, cancellation, any
    /// HttpRequestException in the chain, then substring tests on the sanitized message, whose text
    /// is the final fallback.
    /// </summary>
    private static string ExplainError(Exception error)
    {
        if (WorkEnvironmentErrorHelper.IsDpiDriverBlocked(error))
            return SanitizeDetail(WorkEnvironmentErrorHelper.ExplainDpi(error));

        if (WorkEnvironmentErrorHelper.IsTunDriverBlocked(error))
            return SanitizeDetail(WorkEnvironmentErrorHelper.ExplainVpn(error));

        // Cancellation goes to the generic explanation unsanitized.
        if (error is OperationCanceledException)
            return WorkEnvironmentErrorHelper.ExplainGeneric(error);

        // The whole InnerException chain is walked, so an HTTP failure wrapped in other exceptions
        // still gets the network message.
        for (var current = error; current != null; current = current.InnerException)
        {
            if (current is HttpRequestException)
                return StringTable.hcs();
        }

        var text = SanitizeDetail(error.Message);

        if (text.Contains(StringTable.hct(), StringComparison.OrdinalIgnoreCase)
            || text.Contains(StringTable.hcu(), StringComparison.OrdinalIgnoreCase))
            return StringTable.hcv();

        if (text.Contains(StringTable.hcw(), StringComparison.OrdinalIgnoreCase)
            || text.Contains(StringTable.hcx(), StringComparison.OrdinalIgnoreCase))
            return StringTable.hcy();

        // Inside this group two narrower substrings pick fixed messages; otherwise a table prefix
        // is joined to the sanitized text.
        if (text.Contains(StringTable.hcz(), StringComparison.OrdinalIgnoreCase))
        {
            if (text.Contains(StringTable.hda(), StringComparison.OrdinalIgnoreCase))
                return StringTable.hdb();
            if (text.Contains(StringTable.hdc(), StringComparison.OrdinalIgnoreCase))
                return StringTable.hdd();
            return StringTable.hde() + text;
        }

        return text;
    }
}
