/*
 * Holds the main view model's bindable state as hand-written properties over private fields:
 * status texts, running flags, settings toggles, account and subscription data, app update
 * progress, VPN filters and onboarding position. Each setter first compares the stored and new
 * values with EqualityComparer<T>.Default and does nothing when they are equal. On a change it
 * raises PropertyChanging, stores the field, and then raises PropertyChanged; both notifications
 * come from the CommunityToolkit ObservableObject base. Many setters call a change handler between
 * storing and PropertyChanged, so the handler reads the new value before bound views are told.
 * IsOnboardingOpen instead does its extra work after PropertyChanged, saving settings the first
 * time the onboarding closes.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using GarteRio.App.Models;
using GarteRio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using Forms = System.Windows.Forms;

namespace GarteRio.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Stored in dpiStatusText, so any code that reads that field directly sees this status
    /// text. The ordinal string comparison below means null and "" count as different values, and
    /// each change between them raises notifications.
    /// </summary>
    public string DpiStatusText
    {
        get => dpiStatusText;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(dpiStatusText, value))
            {
                // PropertyChanging is raised while dpiStatusText still holds the old text, so a
                // listener on that event reads the value about to be replaced; only after the
                // assignment does the getter return the new one.
                OnPropertyChanging(nameof(DpiStatusText));
                dpiStatusText = value;
                OnPropertyChanged(nameof(DpiStatusText));
            }
        }
    }

    /// <summary>
    /// Plain notifying text with no change handler. Assigning the text it already holds raises
    /// neither event, so code may reassign the same status on every poll without causing extra view
    /// updates.
    /// </summary>
    public string ProxyStatusText
    {
        get => proxyStatusText;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(proxyStatusText, value))
            {
                OnPropertyChanging(nameof(ProxyStatusText));
                proxyStatusText = value;
                OnPropertyChanged(nameof(ProxyStatusText));
            }
        }
    }

    /// <summary>
    /// Backed by isDpiRunning. Writing that field directly skips OnDpiRunningChanged and
    /// leaves the view stale.
    /// </summary>
    public bool IsDpiRunning
    {
        get => isDpiRunning;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isDpiRunning, value))
            {
                OnPropertyChanging(nameof(IsDpiRunning));
                isDpiRunning = value;
                // OnDpiRunningChanged runs after the field is stored and before PropertyChanged,
                // so inside it IsDpiRunning already returns the new value while bindings still
                // show the old one. If the handler throws, the field keeps the new value and
                // PropertyChanged is never raised for this change.
                OnDpiRunningChanged(value);
                OnPropertyChanged(nameof(IsDpiRunning));
            }
        }
    }

    /// <summary>
    /// Backed by isProxyRunning. A change here runs OnProxyRunningChanged, which is not the handler
    /// that IsDpiRunning calls.
    /// </summary>
    public bool IsProxyRunning
    {
        get => isProxyRunning;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isProxyRunning, value))
            {
                OnPropertyChanging(nameof(IsProxyRunning));
                isProxyRunning = value;
                // Same order as IsDpiRunning: the handler receives the stored value and finishes
                // before the view is told. A second assignment of the same bool is filtered out
                // above, so setting true twice runs OnProxyRunningChanged once.
                OnProxyRunningChanged(value);
                OnPropertyChanged(nameof(IsProxyRunning));
            }
        }
    }

    /// <summary>
    /// Written by hand; a change runs ApplyProxyEnabled before the view is told.
    /// </summary>
    public bool ProxyEnabled
    {
        get => proxyEnabled;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(proxyEnabled, value))
            {
                OnPropertyChanging(nameof(ProxyEnabled));
                proxyEnabled = value;
                // ApplyProxyEnabled receives the value just stored in proxyEnabled. Setting
                // ProxyEnabled to true while it is already true skips ApplyProxyEnabled entirely,
                // so a repeated assignment never re-applies the setting; to force it again the
                // value has to flip false and back.
                ApplyProxyEnabled(value);
                OnPropertyChanged(nameof(ProxyEnabled));
            }
        }
    }

    /// <summary>
    /// No change handler: a new text only raises the two notifications, and nothing else in the
    /// view model reacts to it through this setter.
    /// </summary>
    public string TelegramStatusText
    {
        get => telegramStatusText;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(telegramStatusText, value))
            {
                OnPropertyChanging(nameof(TelegramStatusText));
                telegramStatusText = value;
                OnPropertyChanged(nameof(TelegramStatusText));
            }
        }
    }

    /// <summary>
    /// Backed by isTgRunning. Each change runs OnTgRunningChanged before the view is told.
    /// </summary>
    public bool IsTgRunning
    {
        get => isTgRunning;
        set
        {
            // A bool has only two states, so this guard passes only on a real flip. For example,
            // true, true, false runs OnTgRunningChanged twice, once for the first true and once
            // for the false.
            if (!EqualityComparer<bool>.Default.Equals(isTgRunning, value))
            {
                OnPropertyChanging(nameof(IsTgRunning));
                isTgRunning = value;
                OnTgRunningChanged(value);
                OnPropertyChanged(nameof(IsTgRunning));
            }
        }
    }

    /// <summary>
    /// The version is kept as a plain string; nothing here parses it or checks its format, and null
    /// is stored like any other value.
    /// </summary>
    public string TelegramEngineVersion
    {
        get => telegramEngineVersion;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(telegramEngineVersion, value))
            {
                OnPropertyChanging(nameof(TelegramEngineVersion));
                telegramEngineVersion = value;
                OnPropertyChanged(nameof(TelegramEngineVersion));
            }
        }
    }

    /// <summary>
    /// Backed by autoUpdateDpiComponents. The value is stored before ApplyAutoUpdateDpiComponents runs,
    /// so a failed apply still leaves the new value in place.
    /// </summary>
    public bool AutoUpdateDpiComponents
    {
        get => autoUpdateDpiComponents;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(autoUpdateDpiComponents, value))
            {
                OnPropertyChanging(nameof(AutoUpdateDpiComponents));
                autoUpdateDpiComponents = value;
                ApplyAutoUpdateDpiComponents(value);
                OnPropertyChanged(nameof(AutoUpdateDpiComponents));
            }
        }
    }

    /// <summary>
    /// Backed by autostartDpiEnabled. ApplyAutostartDpiEnabled runs only when the value differs from the
    /// stored one.
    /// </summary>
    public bool AutostartDpiEnabled
    {
        get => autostartDpiEnabled;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(autostartDpiEnabled, value))
            {
                OnPropertyChanging(nameof(AutostartDpiEnabled));
                autostartDpiEnabled = value;
                // ApplyAutostartDpiEnabled sits between the two notifications, so a
                // PropertyChanging listener sees the old flag and a PropertyChanged listener sees
                // the flag after the apply step has already run.
                ApplyAutostartDpiEnabled(value);
                OnPropertyChanged(nameof(AutostartDpiEnabled));
            }
        }
    }

    /// <summary>
    /// Backed by minimizeToTrayOnClose. ApplyMinimizeToTrayOnClose runs only on an actual change.
    /// </summary>
    public bool MinimizeToTrayOnClose
    {
        get => minimizeToTrayOnClose;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(minimizeToTrayOnClose, value))
            {
                OnPropertyChanging(nameof(MinimizeToTrayOnClose));
                minimizeToTrayOnClose = value;
                // ApplyMinimizeToTrayOnClose is handed the value already stored in
                // minimizeToTrayOnClose, so reading the property inside it gives the same value as
                // its argument.
                ApplyMinimizeToTrayOnClose(value);
                OnPropertyChanged(nameof(MinimizeToTrayOnClose));
            }
        }
    }

    /// <summary>
    /// Backed by startMinimizedToTray. ApplyStartMinimizedToTray runs only on an actual change.
    /// </summary>
    public bool StartMinimizedToTray
    {
        get => startMinimizedToTray;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(startMinimizedToTray, value))
            {
                OnPropertyChanging(nameof(StartMinimizedToTray));
                startMinimizedToTray = value;
                // Same order as the other settings toggles: store first, then apply, then notify,
                // so an exception from ApplyStartMinimizedToTray leaves the new value stored but
                // unannounced to the view.
                ApplyStartMinimizedToTray(value);
                OnPropertyChanged(nameof(StartMinimizedToTray));
            }
        }
    }

    /// <summary>
    /// Backed by dpiUpdateHint. Each change of the hint runs OnDpiUpdateHintChanged.
    /// </summary>
    public string DpiUpdateHint
    {
        get => dpiUpdateHint;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(dpiUpdateHint, value))
            {
                OnPropertyChanging(nameof(DpiUpdateHint));
                dpiUpdateHint = value;
                OnDpiUpdateHintChanged(value);
                OnPropertyChanged(nameof(DpiUpdateHint));
            }
        }
    }

    /// <summary>
    /// Equality uses EqualityComparer&lt;DpiUpdateStatus&gt;.Default, so assigning a value equal to
    /// the stored one skips OnDpiUpdateStatusChanged and both notifications; the handler runs once
    /// per distinct value.
    /// </summary>
    public DpiUpdateStatus DpiUpdateStatus
    {
        get => dpiUpdateStatus;
        set
        {
            if (!EqualityComparer<DpiUpdateStatus>.Default.Equals(dpiUpdateStatus, value))
            {
                OnPropertyChanging(nameof(DpiUpdateStatus));
                dpiUpdateStatus = value;
                OnDpiUpdateStatusChanged(value);
                OnPropertyChanged(nameof(DpiUpdateStatus));
            }
        }
    }

    public bool IsDpiUpdateCheckActive
    {
        get => isDpiUpdateCheckActive;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isDpiUpdateCheckActive, value))
            {
                OnPropertyChanging(nameof(IsDpiUpdateCheckActive));
                isDpiUpdateCheckActive = value;
                // Each flip of the active flag goes to OnCheckDpiUpdatesStateChanged with the new
                // value, after it is stored and before bindings hear of it.
                OnCheckDpiUpdatesStateChanged(value);
                OnPropertyChanged(nameof(IsDpiUpdateCheckActive));
            }
        }
    }

    /// <summary>
    /// Backed by dpiUpdateCheckProgress. EqualityComparer&lt;double&gt; treats NaN as equal to NaN, so
    /// assigning NaN repeatedly raises one notification. Values that differ only slightly, such as
    /// 0.5 and 0.5000001, each notify.
    /// </summary>
    public double DpiUpdateCheckProgress
    {
        get => dpiUpdateCheckProgress;
        set
        {
            if (!EqualityComparer<double>.Default.Equals(dpiUpdateCheckProgress, value))
            {
                OnPropertyChanging(nameof(DpiUpdateCheckProgress));
                // No clamping happens here: any double, negative, above 1 or above 100, is stored
                // and passed to the view exactly as assigned, so keeping it in range is up to the
                // caller.
                dpiUpdateCheckProgress = value;
                OnPropertyChanged(nameof(DpiUpdateCheckProgress));
            }
        }
    }

    /// <summary>
    /// Plain notifying text with no handler; null and "" are distinct values under the ordinal
    /// comparison, so swapping between them notifies.
    /// </summary>
    public string DpiUpdateCheckStatusText
    {
        get => dpiUpdateCheckStatusText;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(dpiUpdateCheckStatusText, value))
            {
                OnPropertyChanging(nameof(DpiUpdateCheckStatusText));
                dpiUpdateCheckStatusText = value;
                OnPropertyChanged(nameof(DpiUpdateCheckStatusText));
            }
        }
    }

    /// <summary>
    /// Stored as given with no handler; only a different string, compared ordinally, raises the
    /// notifications.
    /// </summary>
    public string AccountStatusText
    {
        get => accountStatusText;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(accountStatusText, value))
            {
                OnPropertyChanging(nameof(AccountStatusText));
                accountStatusText = value;
                OnPropertyChanged(nameof(AccountStatusText));
            }
        }
    }

    /// <summary>
    /// Backed by isAccountLinked. A change here runs OnAccountLinkedChanged before the view sees the
    /// new value.
    /// </summary>
    public bool IsAccountLinked
    {
        get => isAccountLinked;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isAccountLinked, value))
            {
                OnPropertyChanging(nameof(IsAccountLinked));
                isAccountLinked = value;
                OnAccountLinkedChanged(value);
                OnPropertyChanged(nameof(IsAccountLinked));
            }
        }
    }

    /// <summary>
    /// Visibility flag with no handler: changing it only notifies and alters no other property
    /// here.
    /// </summary>
    public bool ShowAccountSection
    {
        get => showAccountSection;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(showAccountSection, value))
            {
                OnPropertyChanging(nameof(ShowAccountSection));
                showAccountSection = value;
                OnPropertyChanged(nameof(ShowAccountSection));
            }
        }
    }

    /// <summary>
    /// Backed by hasPendingPayment and has no handler; the change only notifies the view.
    /// </summary>
    public bool HasPendingPayment
    {
        get => hasPendingPayment;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(hasPendingPayment, value))
            {
                OnPropertyChanging(nameof(HasPendingPayment));
                hasPendingPayment = value;
                // HasPendingPayment is independent of ShowPayBasic and ShowPayPremium; none of
                // these setters updates the others.
                OnPropertyChanged(nameof(HasPendingPayment));
            }
        }
    }

    /// <summary>
    /// ShowPayBasic and ShowPayPremium are separate flags, and neither setter touches the other, so
    /// both may be true or both false at the same time.
    /// </summary>
    public bool ShowPayBasic
    {
        get => showPayBasic;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(showPayBasic, value))
            {
                OnPropertyChanging(nameof(ShowPayBasic));
                showPayBasic = value;
                OnPropertyChanged(nameof(ShowPayBasic));
            }
        }
    }

    public bool ShowPayPremium
    {
        get => showPayPremium;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(showPayPremium, value))
            {
                OnPropertyChanging(nameof(ShowPayPremium));
                showPayPremium = value;
                OnPropertyChanged(nameof(ShowPayPremium));
            }
        }
    }

    /// <summary>
    /// PayBasicLabel and PayPremiumLabel store text verbatim with no handler; null is accepted and,
    /// compared with "", counts as a change.
    /// </summary>
    public string PayBasicLabel
    {
        get => payBasicLabel;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(payBasicLabel, value))
            {
                OnPropertyChanging(nameof(PayBasicLabel));
                payBasicLabel = value;
                OnPropertyChanged(nameof(PayBasicLabel));
            }
        }
    }

    public string PayPremiumLabel
    {
        get => payPremiumLabel;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(payPremiumLabel, value))
            {
                OnPropertyChanging(nameof(PayPremiumLabel));
                payPremiumLabel = value;
                OnPropertyChanged(nameof(PayPremiumLabel));
            }
        }
    }

    /// <summary>
    /// Stored as given with no trimming or format check; because the comparison is ordinal, a
    /// change of letter case alone still counts as a change and notifies.
    /// </summary>
    public string AccountEmail
    {
        get => accountEmail;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(accountEmail, value))
            {
                OnPropertyChanging(nameof(AccountEmail));
                accountEmail = value;
                OnPropertyChanged(nameof(AccountEmail));
            }
        }
    }

    public string AccountTariffName
    {
        get => accountTariffName;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(accountTariffName, value))
            {
                OnPropertyChanging(nameof(AccountTariffName));
                accountTariffName = value;
                OnPropertyChanged(nameof(AccountTariffName));
            }
        }
    }

    /// <summary>
    /// SubscriptionPaidUntilText, SubscriptionShortText and SubscriptionStatusText are independent
    /// strings with no handlers, so their agreement with one another rests on the code that assigns
    /// them together.
    /// </summary>
    public string SubscriptionPaidUntilText
    {
        get => subscriptionPaidUntilText;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(subscriptionPaidUntilText, value))
            {
                OnPropertyChanging(nameof(SubscriptionPaidUntilText));
                subscriptionPaidUntilText = value;
                OnPropertyChanged(nameof(SubscriptionPaidUntilText));
            }
        }
    }

    public string SubscriptionShortText
    {
        get => subscriptionShortText;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(subscriptionShortText, value))
            {
                OnPropertyChanging(nameof(SubscriptionShortText));
                subscriptionShortText = value;
                OnPropertyChanged(nameof(SubscriptionShortText));
            }
        }
    }

    public string SubscriptionStatusText
    {
        get => subscriptionStatusText;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(subscriptionStatusText, value))
            {
                OnPropertyChanging(nameof(SubscriptionStatusText));
                subscriptionStatusText = value;
                OnPropertyChanged(nameof(SubscriptionStatusText));
            }
        }
    }

    public bool SubscriptionIsActive
    {
        get => isRouteBusy;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isRouteBusy, value))
            {
                OnPropertyChanging(nameof(SubscriptionIsActive));
                isRouteBusy = value;
                OnPropertyChanged(nameof(SubscriptionIsActive));
            }
        }
    }

    public bool IsCurrentTariffBasic
    {
        get => isTelemetryOn;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isTelemetryOn, value))
            {
                OnPropertyChanging(nameof(IsCurrentTariffBasic));
                isTelemetryOn = value;
                OnPropertyChanged(nameof(IsCurrentTariffBasic));
            }
        }
    }

    public bool IsCurrentTariffPremium
    {
        get => isLogsVisible;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isLogsVisible, value))
            {
                OnPropertyChanging(nameof(IsCurrentTariffPremium));
                isLogsVisible = value;
                OnPropertyChanged(nameof(IsCurrentTariffPremium));
            }
        }
    }

    public bool EntitlementDpi
    {
        get => isSettingsOpen;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isSettingsOpen, value))
            {
                OnPropertyChanging(nameof(EntitlementDpi));
                isSettingsOpen = value;
                OnPropertyChanged(nameof(EntitlementDpi));
            }
        }
    }

    public bool EntitlementTelegram
    {
        get => isSimpleMode;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isSimpleMode, value))
            {
                OnPropertyChanging(nameof(EntitlementTelegram));
                isSimpleMode = value;
                OnPropertyChanged(nameof(EntitlementTelegram));
            }
        }
    }

    public bool EntitlementVpn
    {
        get => isAboutOpen;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isAboutOpen, value))
            {
                OnPropertyChanging(nameof(EntitlementVpn));
                isAboutOpen = value;
                OnDpiRefreshChanged(value);
                OnPropertyChanged(nameof(EntitlementVpn));
            }
        }
    }

    /// <summary>
    /// Plain notifying text; assigning the same version again does nothing.
    /// </summary>
    public string AppVersion
    {
        get => appVersion;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(appVersion, value))
            {
                OnPropertyChanging(nameof(AppVersion));
                appVersion = value;
                OnPropertyChanged(nameof(AppVersion));
            }
        }
    }

    /// <summary>
    /// Unlike DpiUpdateHint, this hint has no change handler, so a new value only raises the two
    /// notifications.
    /// </summary>
    public string AppUpdateHint
    {
        get => appUpdateHint;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(appUpdateHint, value))
            {
                OnPropertyChanging(nameof(AppUpdateHint));
                appUpdateHint = value;
                OnPropertyChanged(nameof(AppUpdateHint));
            }
        }
    }

    /// <summary>
    /// Set independently of ShowAppUpdateBanner and LatestAppVersion; none of these setters changes
    /// the others.
    /// </summary>
    public bool AppUpdateAvailable
    {
        get => appUpdateAvailable;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(appUpdateAvailable, value))
            {
                OnPropertyChanging(nameof(AppUpdateAvailable));
                appUpdateAvailable = value;
                OnPropertyChanged(nameof(AppUpdateAvailable));
            }
        }
    }

    /// <summary>
    /// Backed by isAppUpdateBusy. A change here runs OnAppUpdateBusyChanged, not a handler
    /// tied to AppUpdateAvailable.
    /// </summary>
    public bool IsAppUpdateBusy
    {
        get => isAppUpdateBusy;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isAppUpdateBusy, value))
            {
                OnPropertyChanging(nameof(IsAppUpdateBusy));
                isAppUpdateBusy = value;
                OnAppUpdateBusyChanged(value);
                OnPropertyChanged(nameof(IsAppUpdateBusy));
            }
        }
    }

    public AppUpdateStatusKind AppUpdateStatusKind
    {
        get => appUpdateStatus;
        set
        {
            if (!EqualityComparer<AppUpdateStatusKind>.Default.Equals(appUpdateStatus, value))
            {
                OnPropertyChanging(nameof(AppUpdateStatusKind));
                appUpdateStatus = value;
                // OnAppUpdateStatusChanged receives the new kind after it is stored; assigning the
                // kind already held runs neither the handler nor the notifications.
                OnAppUpdateStatusChanged(value);
                OnPropertyChanged(nameof(AppUpdateStatusKind));
            }
        }
    }

    /// <summary>
    /// Same double comparison as DpiUpdateCheckProgress: no range check, values that differ even
    /// slightly each notify, and NaN assigned twice notifies once.
    /// </summary>
    public double AppUpdateProgress
    {
        get => appUpdateProgress;
        set
        {
            if (!EqualityComparer<double>.Default.Equals(appUpdateProgress, value))
            {
                OnPropertyChanging(nameof(AppUpdateProgress));
                appUpdateProgress = value;
                OnPropertyChanged(nameof(AppUpdateProgress));
            }
        }
    }

    /// <summary>
    /// Kept as text only; nothing here compares it with AppVersion, so setting it does not change
    /// AppUpdateAvailable or ShowAppUpdateBanner.
    /// </summary>
    public string LatestAppVersion
    {
        get => latestAppVersion;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(latestAppVersion, value))
            {
                OnPropertyChanging(nameof(LatestAppVersion));
                latestAppVersion = value;
                OnPropertyChanged(nameof(LatestAppVersion));
            }
        }
    }

    /// <summary>
    /// Plain flag with no handler; showing or hiding the banner has no side effects in this setter.
    /// </summary>
    public bool ShowAppUpdateBanner
    {
        get => showAppUpdateBanner;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(showAppUpdateBanner, value))
            {
                OnPropertyChanging(nameof(ShowAppUpdateBanner));
                showAppUpdateBanner = value;
                OnPropertyChanged(nameof(ShowAppUpdateBanner));
            }
        }
    }

    /// <summary>
    /// Backed by vpnSearchText. Every distinct edit of the search text runs OnProxyFilterChanged
    /// once.
    /// </summary>
    public string VpnSearchText
    {
        get => vpnSearchText;
        set
        {
            // The comparison is ordinal and untrimmed, so typing "abc" then "abc " counts as an
            // edit and OnProxyFilterChanged runs again with the trailing space included.
            if (!EqualityComparer<string>.Default.Equals(vpnSearchText, value))
            {
                OnPropertyChanging(nameof(VpnSearchText));
                vpnSearchText = value;
                OnProxyFilterChanged(value);
                OnPropertyChanged(nameof(VpnSearchText));
            }
        }
    }

    /// <summary>
    /// Backed by vpnCountryFilter. A change runs OnProfileFilterChanged. Because the comparison
    /// is ordinal, a change of case alone counts as a change.
    /// </summary>
    public string VpnCountryFilter
    {
        get => vpnCountryFilter;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(vpnCountryFilter, value))
            {
                OnPropertyChanging(nameof(VpnCountryFilter));
                vpnCountryFilter = value;
                OnProfileFilterChanged(value);
                OnPropertyChanged(nameof(VpnCountryFilter));
            }
        }
    }

    public string VpnLastUpdateText
    {
        get => vpnLastUpdateText;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(vpnLastUpdateText, value))
            {
                OnPropertyChanging(nameof(VpnLastUpdateText));
                vpnLastUpdateText = value;
                OnPropertyChanged(nameof(VpnLastUpdateText));
            }
        }
    }

    /// <summary>
    /// IsAppSettingsOverlayOpen and IsAccountDropdownOpen are independent flags; opening one does
    /// not close the other in these setters.
    /// </summary>
    public bool IsAppSettingsOverlayOpen
    {
        get => isAppSettingsOverlayOpen;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isAppSettingsOverlayOpen, value))
            {
                OnPropertyChanging(nameof(IsAppSettingsOverlayOpen));
                isAppSettingsOverlayOpen = value;
                OnPropertyChanged(nameof(IsAppSettingsOverlayOpen));
            }
        }
    }

    public bool IsAccountDropdownOpen
    {
        get => isAccountDropdownOpen;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isAccountDropdownOpen, value))
            {
                OnPropertyChanging(nameof(IsAccountDropdownOpen));
                isAccountDropdownOpen = value;
                OnPropertyChanged(nameof(IsAccountDropdownOpen));
            }
        }
    }

    /// <summary>
    /// Backed by expertPage. A change runs OnExpertPageChanged, and switching null to "" counts
    /// as a change.
    /// </summary>
    public string ExpertPage
    {
        get => expertPage;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(expertPage, value))
            {
                OnPropertyChanging(nameof(ExpertPage));
                expertPage = value;
                OnExpertPageChanged(value);
                OnPropertyChanged(nameof(ExpertPage));
            }
        }
    }

    public bool IsOnboardingOpen
    {
        get => isOnboardingOpen;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isOnboardingOpen, value))
            {
                OnPropertyChanging(nameof(IsOnboardingOpen));
                isOnboardingOpen = value;
                // Here PropertyChanged is raised before the settings work, so the view already
                // reflects the closed state by the time saving starts. Opening (true) never saves;
                // closing with OnboardingDone false sets it and saves; later closes find it true
                // and skip.
                OnPropertyChanged(nameof(IsOnboardingOpen));
                // Closing the onboarding marks it done, so it shows only until the user finishes it once.
                if (!value && !settings.OnboardingDone)
                {
                    // The flag is set before the save is started, so a second close while that
                    // save is still running finds OnboardingDone already true and starts no second
                    // save.
                    settings.OnboardingDone = true;
                    // SaveAsync is started and its task discarded, so the setter returns without
                    // waiting. An exception from the save is not seen by this setter, and settings
                    // keeps OnboardingDone true in memory whatever the outcome of the write.
                    _ = appSettingsStore.SaveAsync(settings);
                }
            }
        }
    }

    /// <summary>
    /// Backed by onboardingStep. No range is enforced here, so any int, including negatives, is
    /// stored and passed to OnOnboardingPageChanged.
    /// </summary>
    public int OnboardingStep
    {
        get => onboardingStep;
        set
        {
            // A move from step 2 to step 3 runs OnOnboardingPageChanged(3) once; assigning 3 again
            // is filtered out here, so a repeated value never re-triggers the page handler.
            if (!EqualityComparer<int>.Default.Equals(onboardingStep, value))
            {
                OnPropertyChanging(nameof(OnboardingStep));
                onboardingStep = value;
                OnOnboardingPageChanged(value);
                OnPropertyChanged(nameof(OnboardingStep));
            }
        }
    }
}
