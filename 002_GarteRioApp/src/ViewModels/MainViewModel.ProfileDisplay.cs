/*
 * Turns the account profile from the account API into a tariff key, entitlement flags and the
 * Russian texts that the account panel binds to. It also holds the small commands around that
 * panel, the site links and app updates. ResolveTariffKey reads the profile's Tariff, then Plan,
 * then TariffDisplay, then the admin and unlimited flags, and HasPaidAccess, the entitlement
 * checks and ApplyAccountState all build on its key. The profile sits in the shared accountProfile
 * field, which FetchMeAsync and StartLinkingAsync set, so ApplyAccountState has to run after them
 * to show the new state. The background loops for payment polling, VPN pings and proxy
 * subscriptions each own one CancellationTokenSource field, which is cancelled and replaced before
 * a new loop starts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using GarteRio.App.Models;
using GarteRio.App.Services;
using GarteRio.Text;
using Application = System.Windows.Application;

namespace GarteRio.App.ViewModels
{
    /// <summary>
    /// Фрагмент: подпись тарифа в аккаунте и отображение состояния входа в UI.
    /// </summary>
    public partial class MainViewModel
    {
        // Tariff keys in the form NormalizeTariff gives them. The free tag is also the "no
        // subscription" value that the account reload compares the previous tariff with; the basic
        // and standard keys are the two plans the checkout command accepts (MainViewModel.Commands.cs).
        private static readonly string GarteRioFreeTierTag = StringTable.TariffNoSubscription();
        private static readonly string GarteRioTierTokenBasic = StringTable.gyv();
        private static readonly string GarteRioTierTokenStandard = StringTable.gys();
        private const string GarteRioTierTokenTooling = "tooling";
        private const string GarteRioTierTokenVpn = "vpn";

        /// <summary>
        /// Expiry date patterns: Primary has a four-digit year for the long line and Short a
        /// two-digit year for compact labels. BuildAccountSummary uses RuCultureName, while
        /// ApplyAccountState passes the same culture name as a literal.
        /// </summary>
        private static class GarteRioDateTimeDisplayFormats
        {
            public const string Primary = "dd.MM.yyyy";
            public const string Short = "dd.MM.yy";
            public const string RuCultureName = "ru-RU";
        }

        // The site pages live under the account API's base URL (AppSettings.AlsatroApiBaseUrl).
        private static class GarteRioWebConstants
        {
            public static string HubTariffCatalogHttpUrl(string baseUrl) => baseUrl + "/tariffs";
            public static string AccountProfileHttpUrl(string baseUrl) => baseUrl + "/account";
        }

        /// <summary>
        /// Null, empty or whitespace-only input maps to the free tag, so callers compare against
        /// that tag instead of checking for null. Any other value is trimmed and lowered, so " VPN
        /// " becomes "vpn".
        /// </summary>
        private static string NormalizeTariff(string? tariff)
        {
            if (!string.IsNullOrWhiteSpace(tariff))
            {
                return tariff.Trim().ToLowerInvariant();
            }

            return GarteRioFreeTierTag;
        }

        /// <summary>
        /// A cascade over the profile fields in which the first non-free result wins. A missing
        /// profile is treated as free.
        /// </summary>
        private string ResolveTariffKey()
        {
            if (accountProfile == null)
            {
                return GarteRioFreeTierTag;
            }

            // Tariff is read first, and any non-free value is returned as it is, including keys
            // that no check below knows.
            string fromTag = NormalizeTariff(accountProfile.Tariff);
            if (fromTag != GarteRioFreeTierTag)
            {
                return fromTag;
            }

            // Plan is read next. The plan "vpn" is translated to the standard key instead of being
            // returned unchanged.
            fromTag = NormalizeTariff(accountProfile.Plan);
            if (fromTag == GarteRioTierTokenVpn)
            {
                return GarteRioTierTokenStandard;
            }

            if (fromTag != GarteRioFreeTierTag)
            {
                return fromTag;
            }

            // The human display name is the last text fallback. It is trimmed, compared
            // case-insensitively with exact names first, and then searched for key substrings.
            string display = (accountProfile.TariffDisplay ?? string.Empty).Trim();
            if (display.Equals("VPN", StringComparison.OrdinalIgnoreCase))
            {
                return GarteRioTierTokenStandard;
            }

            if (display.Equals("VPN + инструменты", StringComparison.OrdinalIgnoreCase))
            {
                return GarteRioTierTokenBasic;
            }

            if (display.Equals("Бесплатный", StringComparison.OrdinalIgnoreCase))
            {
                return GarteRioTierTokenTooling;
            }

            if (display.Contains(GarteRioTierTokenStandard, StringComparison.OrdinalIgnoreCase))
            {
                return GarteRioTierTokenStandard;
            }

            if (display.Contains(GarteRioTierTokenTooling, StringComparison.OrdinalIgnoreCase))
            {
                return GarteRioTierTokenTooling;
            }

            // With no usable tariff text, the flags decide. An admin whose subscription is
            // unlimited or not yet expired gets tooling, and so does any user with the unlimited
            // flag.
            if (accountProfile.IsAdmin && (accountProfile.IsSubscriptionUnlimited || (accountProfile.ExpiresAtUtc.HasValue && accountProfile.ExpiresAtUtc.Value > DateTime.UtcNow)))
            {
                return GarteRioTierTokenTooling;
            }

            if (accountProfile.IsSubscriptionUnlimited)
            {
                return GarteRioTierTokenTooling;
            }

            // Nothing matched, so the account is shown as free.
            return GarteRioFreeTierTag;
        }

        /// <summary>
        /// The unlimited flag grants access before the tariff is even resolved. Otherwise the key
        /// must be non-free and the expiry must be strictly in the future in UTC, so a paid key
        /// with a null expiry counts as unpaid. Example: key standard with an expiry one hour ago
        /// gives false.
        /// </summary>
        private bool HasPaidAccess()
        {
            if (accountProfile == null)
            {
                return false;
            }

            if (accountProfile.IsSubscriptionUnlimited)
            {
                return true;
            }

            string tag = ResolveTariffKey();
            if (tag == GarteRioFreeTierTag)
            {
                return false;
            }

            return accountProfile.ExpiresAtUtc.HasValue && accountProfile.ExpiresAtUtc.Value > DateTime.UtcNow;
        }

        /// <summary>
        /// A Dpi flag from the server wins even without paid access. Otherwise paid access with the
        /// basic, standard or tooling key is needed, so an unknown paid key such as "pro" gives
        /// false.
        /// </summary>
        private bool HasDpiEntitlement()
        {
            if (accountProfile?.Entitlements.Dpi == true)
            {
                return true;
            }

            if (!HasPaidAccess())
            {
                return false;
            }

            string tag = ResolveTariffKey();
            return tag == GarteRioTierTokenBasic || tag == GarteRioTierTokenStandard || tag == GarteRioTierTokenTooling;
        }

        /// <summary>
        /// Narrower than the DPI rule because basic is left out. A paid basic account gets DPI true
        /// but VPN false.
        /// </summary>
        private bool HasVpnEntitlement()
        {
            if (accountProfile?.Entitlements.Vpn == true)
            {
                return true;
            }

            if (!HasPaidAccess())
            {
                return false;
            }

            string tag = ResolveTariffKey();
            return tag == GarteRioTierTokenStandard || tag == GarteRioTierTokenTooling;
        }

        /// <summary>
        /// Ordinal, case-sensitive comparison, so normalized keys should be passed in. It returns
        /// true when either the tag or the DPI flag differs.
        /// </summary>
        private static bool IsStatusChanged(string oldTag, string newTag, bool oldDpi, bool newDpi)
        {
            return !string.Equals(oldTag, newTag, StringComparison.Ordinal) || oldDpi != newDpi;
        }

        /// <summary>
        /// GET me with the stored session (refreshed once on 401). Returns null when the session is no
        /// longer accepted; other failures reach the caller.
        /// </summary>
        private async Task<AlsatroMeDto?> FetchMeAsync(AlsatroApiClient api, CancellationToken cancellationToken)
        {
            // The result is written to accountProfile in both outcomes, so later tariff checks see
            // the server state. A 401 clears the profile instead of keeping a stale one, and any
            // other exception leaves the field unchanged.
            try
            {
                AlsatroMeDto? me = await TryGetMeWithSessionAsync(api, cancellationToken);
                accountProfile = me;
                return me;
            }
            catch (AlsatroApiException ex) when (ex.StatusCode == 401)
            {
                accountProfile = null;
                return null;
            }
        }

        /// <summary>
        /// Completes sign-in after a login, link or auth-shell response: the tokens are stored (an
        /// order still pending from before is kept), the profile is shown with its entitlement gates,
        /// polling starts and the VPN server list is fetched from the account.
        /// </summary>
        private async Task StartLinkingAsync(AlsatroLinkStartResponse start)
        {
            // The stored session is loaded before it is overwritten so that its pending order id
            // carries across the new sign-in. Without this step, that id would be lost from the
            // saved session.
            AlsatroAuthSession? existing = await alsatroAuthStore.LoadAsync();
            authSession = new AlsatroAuthSession
            {
                AccessToken = start.AccessToken,
                RefreshToken = start.RefreshToken,
                PendingOrderId = existing?.PendingOrderId,
                SavedAtUtc = DateTime.UtcNow,
            };
            await alsatroAuthStore.SaveAsync(authSession);
            // The profile comes with the link response itself, so no extra GET is made. It is
            // assigned before the gating and polling steps that follow.
            accountProfile = start.Me;
            IsAccountLinked = true;
            ApplyEntitlementGates();
            StartAuthPolling();
            await RefreshVpnFromAccountAsync(true, false);
        }

        /// <summary>
        /// The signed-out branch resets every bound text and entitlement and returns early.
        /// tariffKey is used as given and not recomputed, so it should match the current
        /// accountProfile.
        /// </summary>
        private void ApplyAccountState(string tariffKey, bool signedIn)
        {
            if (!signedIn || accountProfile == null)
            {
                AccountEmail = "Нет аккаунта";
                AccountTariffName = "Не выполнен вход";
                SubscriptionPaidUntilText = "Подписка не оформлена";
                SubscriptionShortText = "Нет аккаунта";
                SubscriptionStatusText = "Войдите в аккаунт, чтобы продлить подписку";
                SubscriptionIsActive = false;
                IsCurrentTariffBasic = false;
                IsCurrentTariffPremium = false;
                EntitlementDpi = false;
                EntitlementTelegram = false;
                EntitlementVpn = false;
                ShowEmailVerifyBanner = false;
                SupportUnreadCount = 0;
                NotifyTariffPropertiesChanged();
                NotifyAccountChanged();
                return;
            }

            CultureInfo ru = CultureInfo.GetCultureInfo("ru-RU");
            // A null email shows the no-account text. The tariff name falls back from the display
            // name to the plan, and then to "Бесплатный".
            AccountEmail = accountProfile.Email?.Trim() ?? "Нет аккаунта";
            AccountTariffName = !string.IsNullOrWhiteSpace(accountProfile.TariffDisplay)
                ? accountProfile.TariffDisplay!
                : string.IsNullOrWhiteSpace(accountProfile.Plan)
                    ? "Бесплатный"
                    : accountProfile.Plan!;
            IsCurrentTariffBasic = tariffKey == GarteRioTierTokenBasic;
            IsCurrentTariffPremium = tariffKey == GarteRioTierTokenStandard || tariffKey == GarteRioTierTokenTooling;
            // Each flag ORs the server flag with the tariff-based check. Telegram reuses the DPI
            // rule instead of a rule of its own.
            EntitlementDpi = accountProfile.Entitlements.Dpi || HasDpiEntitlement();
            EntitlementTelegram = accountProfile.Entitlements.Telegram || HasDpiEntitlement();
            bool vpn = accountProfile.Entitlements.Vpn || HasVpnEntitlement();
            // A further VPN fallback that relies on the caller's tariffKey rather than on a
            // freshly resolved key. A standard or tooling key still needs paid access.
            if (!vpn)
            {
                vpn = (tariffKey == GarteRioTierTokenStandard || tariffKey == GarteRioTierTokenTooling) && HasPaidAccess();
            }

            EntitlementVpn = vpn;
            NotifyTariffPropertiesChanged();
            // Unlimited is checked before expiry, so an unlimited profile with a null expiry still
            // shows as active.
            if (accountProfile.IsSubscriptionUnlimited)
            {
                SubscriptionPaidUntilText = "Подписка без срока";
                SubscriptionShortText = "Без срока";
                SubscriptionStatusText = "Подписка оформлена";
                SubscriptionIsActive = true;
                NotifyAccountChanged();
                return;
            }

            // A null expiry, a free key or an empty key shows the free-tier texts, even when the
            // server sent an expiry date.
            if (!accountProfile.ExpiresAtUtc.HasValue || tariffKey == GarteRioFreeTierTag || tariffKey == string.Empty)
            {
                SubscriptionPaidUntilText = "Подписка не оформлена";
                SubscriptionShortText = "Бесплатный тариф";
                SubscriptionStatusText = "Оформите тариф через сайт";
                SubscriptionIsActive = false;
                NotifyAccountChanged();
                return;
            }

            // Expiry is converted to local time before formatting and before the comparison with
            // DateTime.Now, so the shown date follows the user's clock. An expiry exactly equal to
            // now counts as expired.
            DateTime localExpires = accountProfile.ExpiresAtUtc.Value.ToLocalTime();
            string dateOnly = localExpires.ToString(GarteRioDateTimeDisplayFormats.Primary, ru);
            string shortRu = localExpires.ToString(GarteRioDateTimeDisplayFormats.Short, ru);
            bool isActive = localExpires > DateTime.Now;

            SubscriptionPaidUntilText = isActive ? $"Действует до {dateOnly}" : $"Истекла {dateOnly}";
            SubscriptionShortText = isActive ? $"Продлена до {shortRu}" : $"Закончилась {shortRu}";
            SubscriptionStatusText = isActive ? "Подписка активна" : "Подписка истекла";
            SubscriptionIsActive = isActive;

            NotifyAccountChanged();
        }

        /// <summary>
        /// Raises only the two tariff flags. The texts are raised by NotifyTariffPropertiesChanged.
        /// </summary>
        private void NotifyAccountChanged()
        {
            OnPropertyChanged(nameof(IsCurrentTariffBasic));
            OnPropertyChanged(nameof(IsCurrentTariffPremium));
        }

        /// <summary>
        /// Builds "tier · expiry" followed by the email part. The tier falls back from the display
        /// name to the plan to the sign-in text, and the expiry becomes the no-term text, a short
        /// ru-RU date or the free-tier text.
        /// </summary>
        private static string BuildAccountSummary(AlsatroMeDto me)
        {
            string tierText = !string.IsNullOrWhiteSpace(me.TariffDisplay)
                ? me.TariffDisplay!
                : string.IsNullOrWhiteSpace(me.Plan)
                    ? "Не выполнен вход"
                    : me.Plan!;
            string expiry = me.IsSubscriptionUnlimited
                ? "Без срока"
                : me.ExpiresAtUtc.HasValue
                    ? me.ExpiresAtUtc.Value.ToLocalTime().ToString(
                        GarteRioDateTimeDisplayFormats.Short,
                        global::System.Globalization.CultureInfo.GetCultureInfo(GarteRioDateTimeDisplayFormats.RuCultureName))
                    : "Бесплатный тариф";
            string who = string.IsNullOrWhiteSpace(me.Email) ? "Нет аккаунта" : " · " + me.Email;
            return tierText + " · " + expiry + who;
        }

        [RelayCommand]
        private void OpenWebsite()
        {
            // UseShellExecute lets the shell open the URL in the default browser. Without it,
            // Process.Start treats the URL as a file to execute.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(GarteRioWebConstants.HubTariffCatalogHttpUrl(ApiDefaults.ResolveBaseUrl(settings.AlsatroApiBaseUrl)))
            {
                UseShellExecute = true,
            });
        }

        /// <summary>
        /// Cancels and disposes the previous loop before starting a new one, so at most one loop
        /// owns dnsCancellation. The loop polls the pending payment order until it is paid.
        /// </summary>
        private void RestartSubscriptionRefresh()
        {
            dnsCancellation?.Cancel();
            dnsCancellation?.Dispose();
            dnsCancellation = new CancellationTokenSource();
            _ = PollPendingPaymentAsync(dnsCancellation.Token);
        }

        private async Task<AlsatroCheckoutResponse?> CreateCheckoutAsync(AlsatroApiClient api, string planKey, CancellationToken cancellationToken)
        {
            // The call goes through SyncAccountWithLogAsync, which supplies the access token to
            // the lambda, and planKey is passed on unchanged. ConfigureAwait(true) resumes on the
            // captured UI context.
            return await SyncAccountWithLogAsync(api, token => api.CreateCheckoutAsync(token, planKey, cancellationToken), cancellationToken)
                .ConfigureAwait(true);
        }

        [RelayCommand]
        private void OpenSupportPage()
        {
            // The dropdown closes before the browser launches. A launch failure becomes an error
            // toast instead of an exception.
            IsAccountDropdownOpen = false;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(GarteRioWebConstants.AccountProfileHttpUrl(ApiDefaults.ResolveBaseUrl(settings.AlsatroApiBaseUrl)))
                {
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                Toast.Show("Не удалось открыть сайт: " + ex.Message, AppToastKind.Error);
            }
        }

        /// <summary>
        /// The first call only opens the dropdown and refreshes the avatar. A second call while it
        /// is open closes it.
        /// </summary>
        [RelayCommand]
        private async Task openAccountDropdownAsync()
        {
            // Generated async commands disallow concurrent runs by default. A click while this
            // reload is still awaited is therefore ignored rather than closing the dropdown.
            if (!IsAccountDropdownOpen)
            {
                IsAccountDropdownOpen = true;
                await ReloadAccountAsync(false, default);
                return;
            }

            IsAccountDropdownOpen = false;
        }

        [RelayCommand]
        private void CloseAccountDropdown() => IsAccountDropdownOpen = false;

        [RelayCommand]
        private void ShowSettings()
        {
            // Works as a toggle: it closes the shell when Settings is already the active view.
            if (ActiveShellView == AppShellView.Settings)
            {
                CloseShell();
                return;
            }

            OpenShell(AppShellView.Settings);
        }

        [RelayCommand]
        private void ShowVersionToast() =>
            Toast.Show("Текущая версия GarteRio: " + AppVersion, AppToastKind.Info);

        private void RestartVpnPings()
        {
            // The same cancel, dispose and replace sequence as the other loops, so only one ping
            // run is tied to a live source.
            refreshVpnPingsCts?.Cancel();
            refreshVpnPingsCts?.Dispose();
            refreshVpnPingsCts = new CancellationTokenSource();
            _ = LoadPingsAsync();
        }

        /// <summary>
        /// Returns true when no check was ever recorded. Otherwise it compares the elapsed UTC time
        /// with the interval, so for a 24 h interval and a check 23 h ago it gives false. A
        /// last-check time in the future gives a negative span and also false.
        /// </summary>
        private bool IsAppUpdateCheckDue(TimeSpan interval)
        {
            DateTime? lastCheck = settings.LastAppUpdateCheckUtc;
            if (!lastCheck.HasValue)
            {
                return true;
            }

            return DateTime.UtcNow - lastCheck.Value >= interval;
        }

        /// <summary>
        /// The toolkit re-queries CanExecute only on NotifyCanExecuteChanged. A change to
        /// IsAppUpdateBusy or to the status kind must raise that call for the button to follow.
        /// </summary>
        public bool CanCheckAppUpdate => !IsAppUpdateBusy && AppUpdateStatusKind != AppUpdateStatusKind.Checking;
        public bool IsAppUpdateChecking => AppUpdateStatusKind == AppUpdateStatusKind.Checking;
        /// <summary>
        /// The status line appears only for the three outcome kinds. Checking and any other kind
        /// hide it.
        /// </summary>
        public bool ShowAppUpdateStatus =>
            AppUpdateStatusKind is AppUpdateStatusKind.UpToDate
                or AppUpdateStatusKind.Error
                or AppUpdateStatusKind.Available;

        [RelayCommand(CanExecute = nameof(CanCheckAppUpdate))]
        private Task CheckAppUpdateAsync() => PerformAppUpdateCheckAsync(false);

        private void ShowAppUpdateNotice()
        {
            // A dismissed banner stays hidden on later calls. The banner text is refreshed on
            // every call, but the toast appears only once because of appUpdateToastShown.
            if (!AppUpdateAvailable || appUpdateBannerDismissed)
            {
                return;
            }

            AppUpdateHint = "Доступна версия " + LatestAppVersion + ". Нажмите кнопку сверху, чтобы обновить GarteRio.";
            ShowAppUpdateBanner = true;
            if (!appUpdateToastShown)
            {
                appUpdateToastShown = true;
                Toast.Show("Доступна версия "
                    + LatestAppVersion + ".", AppToastKind.Warning);
            }
        }

        [RelayCommand]
        private void DismissAppUpdateBanner()
        {
            appUpdateBannerDismissed = true;
            ShowAppUpdateBanner = false;
        }

        /// <summary>
        /// Installs the release already found by a check. With none, it only asks the user to retry.
        /// The package is downloaded with progress, then applied; applying restarts the app.
        /// </summary>
        public async Task InstallAppUpdateFromPromptAsync(Window? dialog)
        {
            if (!AppUpdateAvailable || string.IsNullOrWhiteSpace(appUpdateDownloadUrl))
            {
                AppUpdateHint = "Попробуйте нажать повторно";
                return;
            }

            IsAppUpdateBusy = true;
            try
            {
                // Progress<double> created here posts its callbacks to the captured UI context, so
                // SetAppUpdateProgress can update bound properties.
                string package = await appUpdater.DownloadUpdatePackageAsync(appUpdateDownloadUrl, LatestAppVersion, new Progress<double>(SetAppUpdateProgress));
                // The dialog closes only after the download succeeds. A failed download leaves the
                // prompt open with the error hint.
                if (dialog is Wpf.Ui.Controls.FluentWindow window)
                {
                    window.DialogResult = true;
                    window.Close();
                }

                // A false result means the package was not applied and the app keeps running, so
                // the user is asked to retry.
                if (!await appUpdater.ApplyUpdatePackageAndRestartAsync(package))
                {
                    AppUpdateHint = "Попробуйте нажать повторно";
                }
            }
            catch (Exception ex)
            {
                AppUpdateHint = "Не удалось скачать обновление: " + ex.Message;
                Toast.Show("Не удалось скачать обновление: " + ex.Message, AppToastKind.Error);
            }
            finally
            {
                // Runs in finally, so the busy flag clears after both success and failure.
                IsAppUpdateBusy = false;
            }
        }

        private void NotifyTariffPropertiesChanged()
        {
            OnPropertyChanged(nameof(AccountEmail));
            OnPropertyChanged(nameof(AccountTariffName));
            OnPropertyChanged(nameof(SubscriptionPaidUntilText));
            OnPropertyChanged(nameof(SubscriptionShortText));
            OnPropertyChanged(nameof(SubscriptionStatusText));
            OnPropertyChanged(nameof(SubscriptionIsActive));
            // Both commands are re-queried so that their availability follows the new account
            // state.
            RefreshVpnServersCommand.NotifyCanExecuteChanged();
            RefreshProxyPingsCommand.NotifyCanExecuteChanged();
        }

        private void CancelProxySubscriptionRefresh()
        {
            // Cancel, dispose and then null the source, so repeated calls are harmless and later
            // checks find no live source.
            proxySubscriptionCts?.Cancel();
            proxySubscriptionCts?.Dispose();
            proxySubscriptionCts = null;
        }

        /// <summary>
        /// Any running loop is always cancelled first. A new loop starts only when VPN is entitled
        /// and at least one configured URL counts as a subscription URL.
        /// </summary>
        private void StartProxySubscriptionRefresh()
        {
            CancelProxySubscriptionRefresh();
            if (!EntitlementVpn)
            {
                return;
            }

            if (!settings.ProxySubscriptionUrls.Any(VlessSubscriptionService.IsSubscriptionUrl))
            {
                return;
            }

            proxySubscriptionCts = new CancellationTokenSource();
            _ = RefreshProxySubscriptionsAsync(proxySubscriptionCts.Token);
        }

        private async Task RefreshProxySubscriptionsAsync(CancellationToken cancellationToken)
        {
            try
            {
                // The first refresh comes 90 seconds after start and later ones every 36 hours. A
                // cancellation during either delay ends the loop silently through the catch below.
                await Task.Delay(TimeSpan.FromSeconds(90), cancellationToken);
                await RefreshVpnFromAccountAsync(true, false);

                while (!cancellationToken.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromHours(36), cancellationToken);
                    await RefreshVpnFromAccountAsync(true, false);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private static bool IsSupportedSubscriptionHost(string url)
        {
            // A trimmed absolute URI is required, so relative or malformed input gives false.
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri? uri))
            {
                return false;
            }

            string host = uri.Host;
            // Exact host comparison, so subdomains and any other host are rejected.
            return host == "sub.hub.example" || host == "sub2.hub.example";
        }

        private void SetProxyHint(string hint, bool force)
        {
            // The hint is written only when forced or when no VPN servers exist, so a loaded
            // server list is not covered by a hint message.
            if (force || !HasVpnServers)
            {
                ProxyHint = hint;
                OnPropertyChanged(nameof(ProxyHint));
            }
        }
    }
}
