/*
 * Adds the main view model's steps for resuming a connection, refreshing VPN servers from the
 * account, relaunching with admin rights, updating the DPI engine and polling a pending payment.
 * Each method first checks view-model state and returns early when its preconditions fail, then
 * reports through StatusText and toasts. VPN refreshes share a two-minute throttle timestamp and a
 * semaphore, so overlapping calls are dropped rather than queued. Elevation saves the current mode
 * settings before attempting the relaunch. Payment polling checks the order every fifteen seconds
 * until the status matches, the pending id disappears, cancellation occurs or 40 attempts pass.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Controls;
using GarteRio.App.Models;
using GarteRio.App.Services;
using GarteRio.Text;

namespace GarteRio.App.ViewModels;

public partial class MainViewModel : ObservableObject {
    [RelayCommand]
    private async Task TogglSimpleServerPickerAsync()
    {
        // The flag is toggled first, and closing the picker returns without loading anything.
        IsSimpleServerPickerOpen = !IsSimpleServerPickerOpen;
        if (!IsSimpleServerPickerOpen)
        {
            return;
        }

        // Countries are built before and after LoadPingsAsync, so the list appears at once and is
        // rebuilt once pings are loaded.
        BuildSimpleCountries();
        await LoadPingsAsync();
        BuildSimpleCountries();
    }

    private async Task ResumeConnectionAsync(bool isStartup)
    {
        // Prevents starting a second connection while one is in progress or already active.
        if (ConnectionState is ConnectionState.Connecting or ConnectionState.Connected)
        {
            return;
        }

        // With none of the three features enabled there is nothing to connect.
        if (!DpiBypassEnabled && !ProxyEnabled && !TgWsProxyEnabled)
        {
            return;
        }

        StatusText = isStartup ? StringTable.jzl() : StringTable.jzk();
        await ConnectAsync();
    }

    private async Task RefreshVpnFromAccountAsync(bool force, bool interactive)
    {
        if (!CanRefreshVpnFromAccount)
        {
            return;
        }

        // Non-forced calls within two minutes of the last stamp are skipped; a call 90 seconds
        // after the previous one returns here.
        if (!force && DateTime.UtcNow - lastVpnRefreshUtc < TimeSpan.FromMinutes(2))
        {
            return;
        }

        // The stamp is set before the semaphore check, so a call rejected as busy still counts
        // toward the two-minute window.
        lastVpnRefreshUtc = DateTime.UtcNow;
        // A zero timeout makes this a non-blocking attempt: if another refresh holds the
        // semaphore, this call returns instead of waiting.
        if (!await vpnRefreshSemaphore.WaitAsync(0))
        {
            return;
        }

        try
        {
            await ImportAccountServersAsync(interactive, CancellationToken.None);
        }
        finally
        {
            // Releasing in finally keeps a failed import from leaving the semaphore held and
            // blocking every later refresh.
            vpnRefreshSemaphore.Release();
        }
    }

    private async Task ApplyAccountSubscriptionAsync()
    {
        if (!EntitlementVpn || accountProfile == null)
        {
            return;
        }

        // Only a URL that is non-blank after normalization is resolved.
        var subscriptionUrl = VlessSubscriptionService.NormalizeSubscriptionUrl(accountProfile.VlessSubscriptionUrl);
        if (string.IsNullOrWhiteSpace(subscriptionUrl))
        {
            return;
        }

        await ResolveSubscriptionUrlAsync(subscriptionUrl);
    }

    private async Task<bool> EnsureAdminRightsAsync()
    {
        // Returns false when admin is not needed, an earlier attempt was declined or failed, or
        // the process is already elevated; true only when an elevated relaunch started.
        if (!NeedsAdmin || elevationPending || DpiHiddenLauncher.IsRunningAsAdministrator())
        {
            return false;
        }

        if (!settings.SkipAdminRelaunchPrompt)
        {
            var confirmed = await ConfirmAsync(StringTable.jzm(), StringTable.jzn(), StringTable.jzo(), false, true);
            if (!confirmed)
            {
                // Setting elevationPending on decline makes later calls return early without
                // prompting again.
                elevationPending = true;
                StatusText = StringTable.gxi();
                Toast.Show(StringTable.jzp(), AppToastKind.Warning, 0);
                return false;
            }

            // The don't-ask choice is stored only after the user confirms.
            if (ConfirmDontAsk)
            {
                settings.SkipAdminRelaunchPrompt = true;
            }
        }

        StatusText = StringTable.jzq();
        // UI state is copied into settings and saved before relaunching, because this process is
        // asked to exit right after a successful relaunch.
        settings.ProxyEnabled = ProxyEnabled;
        settings.DpiBypassEnabled = DpiBypassEnabled;
        settings.VpnMode = VpnMode;
        settings.UiExpertMode = IsExpertMode;
        settings.SimpleMode = SimpleMode;
        settings.SimpleServerCountry = SimpleServerCountry;
        await appSettingsStore.SaveAsync(settings, default);

        if (AdminRelauncher.TryRelaunchElevated())
        {
            // The exit callback may be null; returning true tells the caller that elevation is
            // under way.
            exitForElevationRequested?.Invoke();
            return true;
        }

        elevationPending = true;
        StatusText = StringTable.gxi();
        Toast.Show(StringTable.jzr(), AppToastKind.Warning, 0);
        return false;
    }

    private async Task UpdateDpiEngineAsync()
    {
        // Updating is refused while connected with DPI running.
        if (ConnectionState == ConnectionState.Connected && IsDpiRunning)
        {
            Toast.Show(StringTable.jzx(), AppToastKind.Warning, 0);
            return;
        }

        try
        {
            IsBusy = true;
            StatusText = StringTable.jzy();
            // Engine progress messages are routed to ReportTestStatus for display.
            IProgress<string> progress = new Progress<string>(ReportTestStatus);
            // The returned folder becomes the DPI runtime root.
            dpiRuntimeRoot = await dpiEngine.EnsureReadyAsync(progress, CancellationToken.None);
            // Falls back to a string-table text when no version can be read, and that text is then
            // saved as the installed tag.
            EngineVersion = ReadInstalledEngineVersion() ?? StringTable.jxq();
            settings.InstalledEngineTag = EngineVersion;
            await appSettingsStore.SaveAsync(settings, default);
            RefreshProfileRanks(false);
            var message = string.Concat(StringTable.jzz(), EngineVersion);
            ShowToastWithDpiState(message, AppToastKind.Success, DpiUpdateStatus.UpToDate, string.Concat(StringTable.jtm(), EngineVersion, StringTable.gth()));
        }
        catch (Exception ex)
        {
            ShowToastWithDpiState(ex.Message, AppToastKind.Error, DpiUpdateStatus.Error, ExplainError(ex));
        }
        finally
        {
            IsBusy = false;
            // Status text is reset only when disconnected, so an active connection's status is
            // kept.
            if (ConnectionState == ConnectionState.Disconnected)
            {
                StatusText = StringTable.hcm();
            }

            TestProgress = StringTable.guh();
        }
    }

    private async Task PollPendingPaymentAsync(CancellationToken cancellationToken)
    {
        // At most 40 polls, 15 seconds apart, which is about ten minutes in total.
        for (var attempt = 0; attempt < 40 && !cancellationToken.IsCancellationRequested; attempt++)
        {
            try
            {
                // The delay comes first, so the first status check happens 15 seconds after
                // polling starts.
                await Task.Delay(TimeSpan.FromSeconds(15), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // Stops once the session or its pending order id is gone, for example after it was
            // cleared elsewhere.
            var pendingOrderId = authSession?.PendingOrderId;
            if (!pendingOrderId.HasValue)
            {
                return;
            }

            try
            {
                var client = CreateApiClient();
                var order = await SyncAccountWithLogAsync(client, token => client.GetOrderStatusAsync(token, pendingOrderId.Value, cancellationToken), cancellationToken);
                if (string.Equals(order.Status, StringTable.kaa(), StringComparison.OrdinalIgnoreCase))
                {
                    // The pending id is cleared and saved before the account reloads, so this flow
                    // is not repeated.
                    authSession.PendingOrderId = null;
                    await alsatroAuthStore.SaveAsync(authSession, default);
                    HasPendingPayment = false;
                    await ReloadAccountAsync(false, default);
                    Toast.Show(StringTable.kab(), AppToastKind.Success, 0);
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                // Other errors are logged and the loop moves on to the next attempt.
                AppSessionLog.Instance.Exception(StringTable.kac(), ex, null);
            }
        }
    }

}
