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
    /// Stored in vpnFilterPlaceholder, so any code that reads that field directly sees this status
    /// text. The ordinal string comparison below means null and "" count as different values, and
    /// each change between them raises notifications.
    /// </summary>
    public string DpiStatusText
    {
        get => vpnFilterPlaceholder;
        set
        {
            // An equal value returns before either notification, so the view is not refreshed for
            // an assignment that changes nothing.
            if (!EqualityComparer<string>.Default.Equals(vpnFilterPlaceholder, value))
            {
                OnPropertyChanging(nameof(DpiStatusText));
                vpnFilterPlaceholder = value;
                OnPropertyChanged(nameof(DpiStatusText));
            }
        }
    }

    public string ProxyStatusText
    {
        get => vpnCountryPlaceholder;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(vpnCountryPlaceholder, value))
            {
                OnPropertyChanging(nameof(ProxyStatusText));
                vpnCountryPlaceholder = value;
                OnPropertyChanged(nameof(ProxyStatusText));
            }
        }
    }

    /// <summary>
    /// Backed by isPingRunning. Writing that field directly skips OnDpiBypassStateChanged and
    /// leaves the view stale.
    /// </summary>
    public bool IsDpiRunning
    {
        get => isPingRunning;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isPingRunning, value))
            {
                OnPropertyChanging(nameof(IsDpiRunning));
                // The field is assigned before the handler runs, so the handler sees the new value
                // through the property. The view is notified only after the handler returns. Any
                // property the handler sets raises its own PropertyChanged before this one.
                isPingRunning = value;
                // The handler runs only on a real transition. Setting the same value twice calls
                // it once.
                OnDpiBypassStateChanged(value);
                OnPropertyChanged(nameof(IsDpiRunning));
            }
        }
    }

    /// <summary>
    /// Backed by isFavorite. A change here runs OnDpiFilterStateChanged, which is not the handler
    /// that IsDpiRunning calls.
    /// </summary>
    public bool IsProxyRunning
    {
        get => isFavorite;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isFavorite, value))
            {
                OnPropertyChanging(nameof(IsProxyRunning));
                isFavorite = value;
                // Runs between the field write and PropertyChanged. An exception here leaves the
                // field changed but the view un-notified.
                OnDpiFilterStateChanged(value);
                OnPropertyChanged(nameof(IsProxyRunning));
            }
        }
    }

    /// <summary>
    /// Written by hand because its handler name, OnProxyEnabledChanged, is taken by the IsBusy
    /// handler in MainViewModel.6.cs.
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
                ApplyProxyEnabled(value);
                OnPropertyChanged(nameof(ProxyEnabled));
            }
        }
    }

    public string TelegramStatusText
    {
        get => vpnLoadingText;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(vpnLoadingText, value))
            {
                OnPropertyChanging(nameof(TelegramStatusText));
                vpnLoadingText = value;
                OnPropertyChanged(nameof(TelegramStatusText));
            }
        }
    }

    /// <summary>
    /// Backed by isSupportOpen. Each change runs OnTgWsStateChanged before the view is told.
    /// </summary>
    public bool IsTgRunning
    {
        get => isSupportOpen;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isSupportOpen, value))
            {
                OnPropertyChanging(nameof(IsTgRunning));
                isSupportOpen = value;
                OnTgWsStateChanged(value);
                OnPropertyChanged(nameof(IsTgRunning));
            }
        }
    }

    public string TelegramEngineVersion
    {
        get => vpnUpdateText;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(vpnUpdateText, value))
            {
                OnPropertyChanging(nameof(TelegramEngineVersion));
                vpnUpdateText = value;
                OnPropertyChanged(nameof(TelegramEngineVersion));
            }
        }
    }

    /// <summary>
    /// Backed by vpnRefreshEnabled. The value is stored before ApplyAutoUpdateDpiComponents runs,
    /// so a failed apply still leaves the new value in place.
    /// </summary>
    public bool AutoUpdateDpiComponents
    {
        get => vpnRefreshEnabled;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(vpnRefreshEnabled, value))
            {
                OnPropertyChanging(nameof(AutoUpdateDpiComponents));
                vpnRefreshEnabled = value;
                ApplyAutoUpdateDpiComponents(value);
                OnPropertyChanged(nameof(AutoUpdateDpiComponents));
            }
        }
    }

    /// <summary>
    /// Backed by showProxyTiles. ApplyAutostartDpiEnabled runs only when the value differs from the
    /// stored one.
    /// </summary>
    public bool AutostartDpiEnabled
    {
        get => showProxyTiles;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(showProxyTiles, value))
            {
                OnPropertyChanging(nameof(AutostartDpiEnabled));
                showProxyTiles = value;
                ApplyAutostartDpiEnabled(value);
                OnPropertyChanged(nameof(AutostartDpiEnabled));
            }
        }
    }

    /// <summary>
    /// Backed by showTelegramTiles. ApplyMinimizeToTrayOnClose runs only on an actual change.
    /// </summary>
    public bool MinimizeToTrayOnClose
    {
        get => showTelegramTiles;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(showTelegramTiles, value))
            {
                OnPropertyChanging(nameof(MinimizeToTrayOnClose));
                showTelegramTiles = value;
                ApplyMinimizeToTrayOnClose(value);
                OnPropertyChanged(nameof(MinimizeToTrayOnClose));
            }
        }
    }

    /// <summary>
    /// Backed by isLinkDeviceOpen. ApplyStartMinimizedToTray runs only on an actual change.
    /// </summary>
    public bool StartMinimizedToTray
    {
        get => isLinkDeviceOpen;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isLinkDeviceOpen, value))
            {
                OnPropertyChanging(nameof(StartMinimizedToTray));
                isLinkDeviceOpen = value;
                ApplyStartMinimizedToTray(value);
                OnPropertyChanged(nameof(StartMinimizedToTray));
            }
        }
    }

    /// <summary>
    /// Backed by proxyHintText. Each change of the hint runs OnStatusLabelChanged.
    /// </summary>
    public string DpiUpdateHint
    {
        get => proxyHintText;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(proxyHintText, value))
            {
                OnPropertyChanging(nameof(DpiUpdateHint));
                proxyHintText = value;
                OnStatusLabelChanged(value);
                OnPropertyChanged(nameof(DpiUpdateHint));
            }
        }
    }

    /// <summary>
    /// The default comparer for the enum compares underlying values, so assigning the current
    /// status does nothing and skips OnDpiUpdateStatusChanged.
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

    /// <summary>
    /// OnCheckDpiUpdatesStateChanged runs on each start/stop transition, not on repeated
    /// assignments of the same state.
    /// </summary>
    public bool IsDpiUpdateCheckActive
    {
        get => isDpiUpdateCheckActive;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isDpiUpdateCheckActive, value))
            {
                OnPropertyChanging(nameof(IsDpiUpdateCheckActive));
                isDpiUpdateCheckActive = value;
                OnCheckDpiUpdatesStateChanged(value);
                OnPropertyChanged(nameof(IsDpiUpdateCheckActive));
            }
        }
    }

    /// <summary>
    /// Backed by downloadProgress. EqualityComparer&lt;double&gt; treats NaN as equal to NaN, so
    /// assigning NaN repeatedly raises one notification. Values that differ only slightly, such as
    /// 0.5 and 0.5000001, each notify.
    /// </summary>
    public double DpiUpdateCheckProgress
    {
        get => downloadProgress;
        set
        {
            if (!EqualityComparer<double>.Default.Equals(downloadProgress, value))
            {
                OnPropertyChanging(nameof(DpiUpdateCheckProgress));
                downloadProgress = value;
                OnPropertyChanged(nameof(DpiUpdateCheckProgress));
            }
        }
    }

    public string DpiUpdateCheckStatusText
    {
        get => telegramHintText;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(telegramHintText, value))
            {
                OnPropertyChanging(nameof(DpiUpdateCheckStatusText));
                telegramHintText = value;
                OnPropertyChanged(nameof(DpiUpdateCheckStatusText));
            }
        }
    }

    public string AccountStatusText
    {
        get => accountSubtitle;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(accountSubtitle, value))
            {
                OnPropertyChanging(nameof(AccountStatusText));
                accountSubtitle = value;
                OnPropertyChanged(nameof(AccountStatusText));
            }
        }
    }

    /// <summary>
    /// Backed by isPaymentPending. A change here runs OnDpiSettingsChanged before the view sees the
    /// new value.
    /// </summary>
    public bool IsAccountLinked
    {
        get => isPaymentPending;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isPaymentPending, value))
            {
                OnPropertyChanging(nameof(IsAccountLinked));
                isPaymentPending = value;
                OnDpiSettingsChanged(value);
                OnPropertyChanged(nameof(IsAccountLinked));
            }
        }
    }

    public bool ShowAccountSection
    {
        get => isOfferVisible;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isOfferVisible, value))
            {
                OnPropertyChanging(nameof(ShowAccountSection));
                isOfferVisible = value;
                OnPropertyChanged(nameof(ShowAccountSection));
            }
        }
    }

    /// <summary>
    /// Backed by isNewsVisible and has no handler; the change only notifies the view.
    /// </summary>
    public bool HasPendingPayment
    {
        get => isNewsVisible;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isNewsVisible, value))
            {
                OnPropertyChanging(nameof(HasPendingPayment));
                isNewsVisible = value;
                OnPropertyChanged(nameof(HasPendingPayment));
            }
        }
    }

    public bool ShowPayBasic
    {
        get => isDnsEnabled;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isDnsEnabled, value))
            {
                OnPropertyChanging(nameof(ShowPayBasic));
                isDnsEnabled = value;
                OnPropertyChanged(nameof(ShowPayBasic));
            }
        }
    }

    public bool ShowPayPremium
    {
        get => isTunnelActive;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isTunnelActive, value))
            {
                OnPropertyChanging(nameof(ShowPayPremium));
                isTunnelActive = value;
                OnPropertyChanged(nameof(ShowPayPremium));
            }
        }
    }

    public string PayBasicLabel
    {
        get => onboardingTitle;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(onboardingTitle, value))
            {
                OnPropertyChanging(nameof(PayBasicLabel));
                onboardingTitle = value;
                OnPropertyChanged(nameof(PayBasicLabel));
            }
        }
    }

    public string PayPremiumLabel
    {
        get => onboardingText;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(onboardingText, value))
            {
                OnPropertyChanging(nameof(PayPremiumLabel));
                onboardingText = value;
                OnPropertyChanged(nameof(PayPremiumLabel));
            }
        }
    }

    public string AccountEmail
    {
        get => proxyStatusText;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(proxyStatusText, value))
            {
                OnPropertyChanging(nameof(AccountEmail));
                proxyStatusText = value;
                OnPropertyChanged(nameof(AccountEmail));
            }
        }
    }

    public string AccountTariffName
    {
        get => telegramStatusText;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(telegramStatusText, value))
            {
                OnPropertyChanging(nameof(AccountTariffName));
                telegramStatusText = value;
                OnPropertyChanged(nameof(AccountTariffName));
            }
        }
    }

    public string SubscriptionPaidUntilText
    {
        get => serviceTitleText;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(serviceTitleText, value))
            {
                OnPropertyChanging(nameof(SubscriptionPaidUntilText));
                serviceTitleText = value;
                OnPropertyChanged(nameof(SubscriptionPaidUntilText));
            }
        }
    }

    public string SubscriptionShortText
    {
        get => serviceStatusText;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(serviceStatusText, value))
            {
                OnPropertyChanging(nameof(SubscriptionShortText));
                serviceStatusText = value;
                OnPropertyChanged(nameof(SubscriptionShortText));
            }
        }
    }

    public string SubscriptionStatusText
    {
        get => serviceFooterText;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(serviceFooterText, value))
            {
                OnPropertyChanging(nameof(SubscriptionStatusText));
                serviceFooterText = value;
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

    /// <summary>
    /// The three entitlement flags are independent. Only EntitlementVpn runs a handler.
    /// </summary>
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

    /// <summary>
    /// Backed by isAboutOpen. A change here runs OnDpiRefreshChanged.
    /// </summary>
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

    public string AppVersion
    {
        get => rankTitleText;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(rankTitleText, value))
            {
                OnPropertyChanging(nameof(AppVersion));
                rankTitleText = value;
                OnPropertyChanged(nameof(AppVersion));
            }
        }
    }

    public string AppUpdateHint
    {
        get => rankStatusText;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(rankStatusText, value))
            {
                OnPropertyChanging(nameof(AppUpdateHint));
                rankStatusText = value;
                OnPropertyChanged(nameof(AppUpdateHint));
            }
        }
    }

    public bool AppUpdateAvailable
    {
        get => isSaveBusy;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isSaveBusy, value))
            {
                OnPropertyChanging(nameof(AppUpdateAvailable));
                isSaveBusy = value;
                OnPropertyChanged(nameof(AppUpdateAvailable));
            }
        }
    }

    /// <summary>
    /// Backed by isRestartPending. A change here runs OnAppUpdateAvailabilityChanged, not a handler
    /// tied to AppUpdateAvailable.
    /// </summary>
    public bool IsAppUpdateBusy
    {
        get => isRestartPending;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isRestartPending, value))
            {
                OnPropertyChanging(nameof(IsAppUpdateBusy));
                isRestartPending = value;
                OnAppUpdateAvailabilityChanged(value);
                OnPropertyChanged(nameof(IsAppUpdateBusy));
            }
        }
    }

    /// <summary>
    /// OnAppUpdateStatusChanged runs after the field is stored and before the view is notified.
    /// </summary>
    public AppUpdateStatusKind AppUpdateStatusKind
    {
        get => appUpdateStatus;
        set
        {
            if (!EqualityComparer<AppUpdateStatusKind>.Default.Equals(appUpdateStatus, value))
            {
                OnPropertyChanging(nameof(AppUpdateStatusKind));
                appUpdateStatus = value;
                OnAppUpdateStatusChanged(value);
                OnPropertyChanged(nameof(AppUpdateStatusKind));
            }
        }
    }

    /// <summary>
    /// Same double comparison as DpiUpdateCheckProgress: NaN repeats are suppressed, and any
    /// bit-level difference notifies.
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

    public string LatestAppVersion
    {
        get => rankHintText;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(rankHintText, value))
            {
                OnPropertyChanging(nameof(LatestAppVersion));
                rankHintText = value;
                OnPropertyChanged(nameof(LatestAppVersion));
            }
        }
    }

    public bool ShowAppUpdateBanner
    {
        get => isAppUpdating;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isAppUpdating, value))
            {
                OnPropertyChanging(nameof(ShowAppUpdateBanner));
                isAppUpdating = value;
                OnPropertyChanged(nameof(ShowAppUpdateBanner));
            }
        }
    }

    /// <summary>
    /// Backed by rankFooterText. Every distinct edit of the search text runs OnProxyFilterChanged
    /// once.
    /// </summary>
    public string VpnSearchText
    {
        get => rankFooterText;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(rankFooterText, value))
            {
                OnPropertyChanging(nameof(VpnSearchText));
                rankFooterText = value;
                OnProxyFilterChanged(value);
                OnPropertyChanged(nameof(VpnSearchText));
            }
        }
    }

    /// <summary>
    /// Backed by defaultRegionLabel. A change runs OnProfileFilterChanged. Because the comparison
    /// is ordinal, a change of case alone counts as a change.
    /// </summary>
    public string VpnCountryFilter
    {
        get => defaultRegionLabel;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(defaultRegionLabel, value))
            {
                OnPropertyChanging(nameof(VpnCountryFilter));
                defaultRegionLabel = value;
                OnProfileFilterChanged(value);
                OnPropertyChanged(nameof(VpnCountryFilter));
            }
        }
    }

    public string VpnLastUpdateText
    {
        get => defaultRegionText;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(defaultRegionText, value))
            {
                OnPropertyChanging(nameof(VpnLastUpdateText));
                defaultRegionText = value;
                OnPropertyChanged(nameof(VpnLastUpdateText));
            }
        }
    }

    public bool IsAppSettingsOverlayOpen
    {
        get => isCheckBusy;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isCheckBusy, value))
            {
                OnPropertyChanging(nameof(IsAppSettingsOverlayOpen));
                isCheckBusy = value;
                OnPropertyChanged(nameof(IsAppSettingsOverlayOpen));
            }
        }
    }

    public bool IsAccountDropdownOpen
    {
        get => isPublicIpShown;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isPublicIpShown, value))
            {
                OnPropertyChanging(nameof(IsAccountDropdownOpen));
                isPublicIpShown = value;
                OnPropertyChanged(nameof(IsAccountDropdownOpen));
            }
        }
    }

    /// <summary>
    /// Backed by sessionHeader. A change runs OnMainTabNameChanged, and switching null to "" counts
    /// as a change.
    /// </summary>
    public string ExpertPage
    {
        get => sessionHeader;
        set
        {
            if (!EqualityComparer<string>.Default.Equals(sessionHeader, value))
            {
                OnPropertyChanging(nameof(ExpertPage));
                sessionHeader = value;
                OnMainTabNameChanged(value);
                OnPropertyChanged(nameof(ExpertPage));
            }
        }
    }

    public bool IsOnboardingOpen
    {
        get => isViewReady;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(isViewReady, value))
            {
                OnPropertyChanging(nameof(IsOnboardingOpen));
                isViewReady = value;
                OnPropertyChanged(nameof(IsOnboardingOpen));
                // Closing the onboarding marks it done, so it shows only until the user finishes it once.
                if (!value && !settings.OnboardingDone)
                {
                    settings.OnboardingDone = true;
                    _ = appSettingsStore.SaveAsync(settings);
                }
            }
        }
    }

    /// <summary>
    /// Backed by activeTabIndex. No range is enforced here, so any int, including negatives, is
    /// stored and passed to OnOnboardingPageChanged.
    /// </summary>
    public int OnboardingStep
    {
        get => activeTabIndex;
        set
        {
            if (!EqualityComparer<int>.Default.Equals(activeTabIndex, value))
            {
                OnPropertyChanging(nameof(OnboardingStep));
                activeTabIndex = value;
                OnOnboardingPageChanged(value);
                OnPropertyChanged(nameof(OnboardingStep));
            }
        }
    }
}
