/*
 * Startup and account refresh for the main view model. InitializeAsync prepares the DPI runtime,
 * either updating it every time or only checking for updates and installing when no profiles exist
 * yet. It then stores the engine version in settings and applies the environment and game filter,
 * and its finally block may resume the connection. ReloadAccountAsync refetches the account into
 * the shared accountProfile field, reapplies the entitlement gates and refreshes pings,
 * subscription refresh and support notices. Overlapping reloads are dropped rather than queued.
 * ImportAccountServersAsync pulls VLESS share links from the subscription URL and imports them as
 * servers.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarteRio.App.Models;
using GarteRio.App.Services;
using GarteRio.Text;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarteRio.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The outer try/finally runs the status reset and autostart even when setup fails. The inner
    /// catch turns any failure into status text and TestProgress detail, and still calls
    /// InitializeRuntimeRoot.
    /// </summary>
    public async Task InitializeAsync(bool forceStart)
    {
        try
        {
            try
            {
                StatusText = StringTable.StatusPreparing();
                IProgress<string> progress = new Progress<string>(ReportTestProgress);
                string runtimeRoot = dpiEngine.RuntimeRoot;
                // Computed before any update runs, so it reflects what was already on disk. Only
                // the branch without auto-update reads it.
                bool hasProfiles = Directory.Exists(runtimeRoot) && dpiEngine.DiscoverProfiles().Count > 0;
                if (settings.AutoUpdateDpiComponents)
                {
                    dpiRuntimeRoot = await dpiEngine.EnsureReadyAsync(progress, CancellationToken.None);
                    DpiUpdateHint = StringTable.DpiComponentsUpdated();
                }
                else
                {
                    DpiUpdateCheckResult check = await dpiEngine.CheckForUpdateAsync(CancellationToken.None);
                    // The check time is recorded even when nothing is newer, and is persisted by
                    // the SaveAsync call further down.
                    settings.LastDpiUpdateCheckUtc = check.CheckedUtc;
                    if (check.UpdateAvailable)
                    {
                        SetDpiUpdateState(DpiUpdateStatus.UpdateAvailable, check.Summary);
                    }
                    else if (!string.IsNullOrEmpty(check.InstalledTag))
                    {
                        SetDpiUpdateState(DpiUpdateStatus.UpToDate, check.Summary);
                    }

                    // Existing profiles let the current root be reused without a download. With
                    // none, the runtime is installed even though auto-update is off, since nothing
                    // could run otherwise.
                    if (hasProfiles)
                    {
                        dpiRuntimeRoot = runtimeRoot;
                    }
                    else
                    {
                        progress.Report(StringTable.StatusCheckingUpdates());
                        dpiRuntimeRoot = await dpiEngine.EnsureReadyAsync(progress, CancellationToken.None);
                    }
                }

                // Fallback chain: with no readable version and no installed tag, EngineVersion
                // becomes the InstallMissing text, and that text is also saved as
                // InstalledEngineTag.
                EngineVersion = ReadInstalledEngineVersion() ?? dpiEngine.GetInstalledTag() ?? StringTable.InstallMissing();
                settings.InstalledEngineTag = EngineVersion;
                await appSettingsStore.SaveAsync(settings, default);
                InitializeRuntimeRoot();
                DpiEnvironmentPreparer.EnsureReady(dpiRuntimeRoot);
                DpiGameFilterService.Apply(dpiRuntimeRoot, DpiGameFilterEnabled);
                if (DpiUpdateStatus == DpiUpdateStatus.Unknown && !string.IsNullOrWhiteSpace(EngineVersion) && EngineVersion != StringTable.SettingsNotInstalled())
                {
                    SetDpiUpdateState(DpiUpdateStatus.UpToDate, StringTable.SettingsVersionLabelPrefix() + EngineVersion);
                }

                // A benchmark runs only if auto-select is on, no best config is stored, and a
                // previous benchmark time exists.
                if (AutoSelectBestProfile && string.IsNullOrEmpty(settings.BestZapretConfigFileName) && settings.LastBenchmarkUtc.HasValue)
                {
                    await RunDpiBenchmarkAsync(progress);
                }

                if (EntitlementVpn || settings.ProxyEnabled)
                {
                    // Not awaited, so pre-warming runs in the background and its failures are not
                    // seen here.
                    vpnProxy.PreWarmAsync(CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                StatusText = StringTable.StatusInitFailed();
                TestProgress = ExplainError(ex);
                InitializeRuntimeRoot();
            }
        }
        finally
        {
            // Whenever the state is disconnected, the status becomes Ready here, even after a
            // failure. The error detail stays in TestProgress.
            if (ConnectionState == ConnectionState.Disconnected)
            {
                StatusText = StringTable.StatusReady();
            }

            // Exceptions from ResumeConnectionAsync are not caught here and reach the caller of
            // InitializeAsync.
            if (settings.AutostartDpiEnabled && settings.DpiBypassEnabled && Environment.GetEnvironmentVariable(StringTable.AutostartSkipVariable()) != StringTable.AutostartSkipValue())
            {
                await ResumeConnectionAsync(forceStart);
            }
        }
    }

    /// <summary>
    /// Shows the account and its entitlements, then applies the gates to the three switches.
    /// </summary>
    private void ApplyEntitlementGates()
    {
        // The account counts as linked only when the flag is set and a profile is loaded. The
        // proxy toggle handling is started without being awaited.
        ApplyAccountState(ResolveTariffKey(), IsAccountLinked && accountProfile != null);
        _ = HandleProxyToggleAsync();
    }

    private async Task LoadSupportUnreadAndNoticesAsync(CancellationToken cancellationToken)
    {
        SupportRequestContext context = new SupportRequestContext();
        context.CancelToken = cancellationToken;
        // Without a session or profile, the unread count is reset to zero and no request is made.
        if (authSession == null || accountProfile == null)
        {
            SupportUnreadCount = 0;
            return;
        }

        try
        {
            context.SupportApiClient = CreateApiClient();
            // Failures here are only logged, never shown to the user.
            SupportUnreadCount = await SyncAccountWithLogAsync<int>(context.SupportApiClient, context.FetchSupportUnreadCount, context.CancelToken);
            await ShowMandatoryNotificationsAsync(context.SupportApiClient, context.CancelToken);
        }
        catch (Exception ex)
        {
            AppSessionLog.Instance.Exception(StringTable.SupportUnreadLogSource(), ex, null);
        }
    }

    private async Task ReloadAccountAsync(bool suppressStatus, CancellationToken cancellationToken)
    {
        if (authSession == null)
        {
            return;
        }

        // A zero timeout means a second concurrent reload returns at once instead of waiting. The
        // early return sits outside the try, so Release only runs after a successful acquire.
        if (!await accountReloadSemaphore.WaitAsync(0, cancellationToken))
        {
            return;
        }

        try
        {
            // Captured before accountProfile is overwritten, so the old and new tariff and VPN
            // entitlement can be compared.
            string? previousTariff = NormalizeTariff(accountProfile?.Tariff);
            bool previousVpn = accountProfile != null && accountProfile.Entitlements.Vpn;
            AlsatroApiClient client = CreateApiClient();
            try
            {
                accountProfile = await FetchMeAsync(client, cancellationToken);
                // A null profile is treated as lost access: polling stops, the account is unlinked
                // and the gates are reapplied.
                if (accountProfile == null)
                {
                    StopAuthPolling();
                    if (!suppressStatus)
                    {
                        AccountStatusText = StringTable.MainAccountStatusAccessLost();
                    }

                    IsAccountLinked = false;
                    ApplyEntitlementGates();
                    RestartSubscriptionRefresh();
                    return;
                }

                AccountStatusText = BuildAccountSummary(accountProfile);
                ApplyEntitlementGates();
                ShowEmailVerifyBanner = accountProfile != null && !accountProfile.EmailVerified;
                // Pings are awaited before the subscription refresh restarts. The support load is
                // started without awaiting and shares the same token.
                await LoadPingsAsync();
                RestartSubscriptionRefresh();
                _ = LoadSupportUnreadAndNoticesAsync(cancellationToken);
                string tariff = NormalizeTariff(accountProfile.Tariff);
                bool vpnEntitlement = accountProfile.Entitlements.Vpn;
                if (IsStatusChanged(previousTariff, tariff, previousVpn, vpnEntitlement))
                {
                    // Example: when the status is not suppressed and the previous tariff was the
                    // no-subscription value, the change is neither toasted nor logged.
                    if (suppressStatus || previousTariff != StringTable.TariffNoSubscription())
                    {
                        // The display name is preferred, with the normalized tariff key as
                        // fallback.
                        string label = !string.IsNullOrWhiteSpace(accountProfile.TariffDisplay) ? accountProfile.TariffDisplay : tariff;
                        Toast.Show(StringTable.MainToastEntitlementRefreshed() + label, AppToastKind.Success);
                        AppSessionLog.Instance.Info(
                            StringTable.EntitlementsLogSource(),
                            $"{StringTable.EntitlementLogPrefix()}{previousTariff}{StringTable.EntitlementLogTariffSeparator()}{tariff}{StringTable.EntitlementLogVpnSeparator()}{vpnEntitlement}");
                    }
                }
            }
            catch (Exception ex)
            {
                AppSessionLog.Instance.Exception(StringTable.MainAccountStatusCheckErrorPrefix(), ex, null);
                // In suppressed mode an error leaves the status text and gates untouched. If the
                // fetch threw, accountProfile still holds the old profile because the assignment
                // never ran.
                if (!suppressStatus)
                {
                    AccountStatusText = AppUserErrors.FromException(ex, StringTable.MainAccountStatusCheckErrorPrefix());
                    ApplyEntitlementGates();
                }
            }
        }
        finally
        {
            accountReloadSemaphore.Release();
        }
    }

    private async Task LoadPingsAsync()
    {
        ProfileSwitchGate pingGate = new ProfileSwitchGate();
        // A snapshot, so changes to ProxyProfiles during the awaits below do not affect this pass.
        var profiles = ProxyProfiles.ToList();
        if (profiles.Count == 0)
        {
            return;
        }

        // The first six are measured all at once and the rest through a gate of three. Example:
        // with 10 profiles, 6 run together, then the other 4 with at most 3 at a time.
        var firstProfiles = profiles.Take(6).ToList();
        await Task.WhenAll(firstProfiles.Select(MeasureProxyPingAsync));
        pingGate.Gate = new SemaphoreSlim(3);
        try
        {
            await Task.WhenAll(profiles.Skip(6).Select(pingGate.MeasurePingAsync));
        }
        finally
        {
            // Disposed only after every gated measurement has finished.
            pingGate.Gate?.Dispose();
        }
    }

    private async Task<bool> ImportAccountServersAsync(bool reportErrors, CancellationToken cancellationToken)
    {
        // Returns before IsVpnServersLoading is set, so the flag is not touched on this path.
        if (authSession == null || !HasVpnEntitlement())
        {
            return false;
        }

        try
        {
            IsVpnServersLoading = true;
            // The hint is shown only when errors are reported and no servers exist yet.
            if (reportErrors && !HasVpnServers)
            {
                ProxyHint = StringTable.HomeVpnServerListHint();
            }

            string subscriptionUrl = await ResolvePreferredSubscriptionDownloadUrlAsync(reportErrors);
            if (string.IsNullOrWhiteSpace(subscriptionUrl))
            {
                SetProxyHint(StringTable.MainProxyLogSubUrlMissing(), reportErrors);
                return false;
            }

            var links = await VlessSubscriptionService.FetchVlessUrisAsync(subscriptionUrl, cancellationToken);
            int imported = await ImportShareLinksAsync(links, true);
            SetProxyHint(
                imported <= 0
                    ? StringTable.MainProxyLogSubNoServers()
                    : $"{StringTable.MainProxyLogSubParsedServersPrefix()}{imported}{StringTable.MainProxyLogSubParsedServersSuffix()}",
                reportErrors);

            // The periodic subscription refresh starts only while the proxy is enabled and already
            // running.
            if (imported > 0 && ProxyEnabled && vpnProxy.IsRunning)
            {
                StartProxySubscriptionRefresh();
            }

            if (imported > 0)
            {
                RefreshVpnUpdateText();
            }

            return imported > 0;
        }
        catch (Exception ex)
        {
            // The exception message is sanitized before logging, and the user gets a separate
            // friendly text.
            AppSessionLog.Instance.Error(StringTable.MainAccountLoadServersErrorPrefix(), StringTable.MainProxyLogSubUpdateErrorLogPrefix() + SanitizeDetail(ex.Message));
            SetProxyHint(AppUserErrors.FromException(ex, StringTable.MainAccountLoadServersErrorPrefix()), reportErrors);
            return false;
        }
        finally
        {
            // Cleared on every path after being set, including the early return for a missing URL.
            IsVpnServersLoading = false;
        }
    }

    /// <summary>
    /// Forwards to ImportAccountServersAsync, with forceFlag passed as its reportErrors argument.
    /// </summary>
    private async Task<bool> ApplyTariffAsync(bool forceFlag, CancellationToken cancellationToken)
    {
        return await ImportAccountServersAsync(forceFlag, cancellationToken);
    }
}
