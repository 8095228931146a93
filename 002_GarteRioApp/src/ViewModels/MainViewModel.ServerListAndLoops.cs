/*
 * Rebuilds the proxy list from stored profiles, runs the account cabinet commands for password
 * reset and verification resend, works out which subscription address to download, and runs two
 * background loops. ReloadProxyItemsAsync reads profiles from the store and corrects their display
 * names, writing back only when a name changed, then restores the selection and refreshes the
 * properties that depend on it. The subscription address is looked for in turn in configured
 * addresses, the cached account profile, a freshly fetched profile and the subscription endpoint,
 * and is null when none gives one. The two loops run until their token is cancelled: one reloads
 * the account every hourlyInterval, the other checks for app updates on the dispatcher every
 * twelveHourInterval.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using GarteRio.App.Models;
using GarteRio.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui;
using L = GarteRio.Text.StringTable;

namespace GarteRio.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private async Task ReloadProxyItemsAsync()
    {
        var profiles = await vlessConfigStore.LoadAsync();
        // The list is cleared and rebuilt entirely from the store, so items that are no longer
        // stored disappear.
        ProxyProfiles.Clear();
        var changed = false;
        foreach (var profile in profiles)
        {
            var (uriChanged, parsedDisplayName) = ProxyUriParser.ResolveDisplayName(profile);
            // The comparison is ordinal, so a name that differs only in letter case still counts
            // as changed and is saved.
            if (!string.Equals(profile.Name, parsedDisplayName, StringComparison.Ordinal))
            {
                profile.Name = parsedDisplayName;
                changed = true;
            }

            var item = ProxyUriParser.ToDisplayItem(profile);
            item.IsActive = profile.IsActive;
            // The ping column shows a dash until LoadPingsAsync fills in a measured value.
            item.PingDisplay = L.Line_Dash();
            CountryFlagImageService.LoadInto(item);
            ProxyProfiles.Add(item);
        }

        // The store is rewritten only when at least one name was corrected.
        if (changed)
            await vlessConfigStore.SaveAsync(profiles);

        OnPropertyChanged(L.Prop_HasProxyProfileRows());
        RefreshProxyPingsCommand.NotifyCanExecuteChanged();
        // Pings load in the background without being awaited, so the selection and labels below
        // update straight away.
        _ = LoadPingsAsync();

        // The active profile is preferred, then the first row; on an empty list this is null and
        // the selection is cleared.
        var pick = ProxyProfiles.FirstOrDefault(p => p.IsActive) ?? ProxyProfiles.FirstOrDefault();
        // syncingProxySelection stays set while SelectedProxy is assigned, so handlers that check the flag can
        // tell this is a programmatic sync and not a user pick.
        syncingProxySelection = true;
        SelectedProxy = pick;
        syncingProxySelection = false;
        // These labels depend on SelectedProxy, so they are raised only after the synced
        // assignment.
        OnPropertyChanged(L.Prop_ControlActionLabel());
        OnPropertyChanged(L.Prop_ControlKeyActionLabel());
        OnPropertyChanged(L.Prop_SelectedProxyDetails());
        RebuildVpnCountryOptions();
        proxyProfilesView.View?.Refresh();
        NotifyTariffPropertiesChanged();
        RefreshStatusTexts();
    }

    [RelayCommand]
    private async Task SendPasswordResetAsync()
    {
        // A reset needs an access token, which only an existing session provides.
        if (authSession is null)
        {
            AccountCabinetHint = L.Hint_AccountNeedLogin();
            Toast.Show(AccountCabinetHint, AppToastKind.Warning);
            return;
        }

        IsAccountCabinetBusy = true;
        try
        {
            var apiClient = CreateApiClient();
            // The reset request is passed as a callback that receives an access token, and
            // SyncAccountWithLogAsync supplies that token.
            await SyncAccountWithLogAsync(
                apiClient,
                accessToken => apiClient.RequestPasswordResetAsync(accessToken, CancellationToken.None),
                CancellationToken.None);
            AccountCabinetHint = L.Hint_PasswordResetSent();
            Toast.Show(AccountCabinetHint, AppToastKind.Success);
        }
        catch (Exception ex)
        {
            AccountCabinetHint = AppUserErrors.FromException(ex, L.Hint_PasswordResetFailed());
            Toast.Show(AccountCabinetHint, AppToastKind.Error);
        }
        finally
        {
            IsAccountCabinetBusy = false;
        }
    }

    [RelayCommand]
    private async Task ResendVerificationAsync()
    {
        // The profile email wins unless it is blank. For example, a profile email of "  " falls
        // back to AccountEmail, and the result is trimmed.
        var email = (string.IsNullOrWhiteSpace(accountProfile?.Email) ? AccountEmail : accountProfile.Email).Trim();
        if (email.Length == 0)
        {
            AccountCabinetHint = L.Hint_AccountEmailEmpty();
            Toast.Show(AccountCabinetHint, AppToastKind.Warning);
            return;
        }

        IsAccountCabinetBusy = true;
        try
        {
            await CreateApiClient().ResendVerificationAsync(email, CancellationToken.None);
            AccountCabinetHint = L.Hint_AccountResendOk();
            Toast.Show(AccountCabinetHint, AppToastKind.Success);
        }
        catch (Exception ex)
        {
            AccountCabinetHint = AppUserErrors.FromException(ex, L.Hint_AccountResendFailed());
            Toast.Show(AccountCabinetHint, AppToastKind.Error);
        }
        finally
        {
            IsAccountCabinetBusy = false;
        }
    }

    private async Task<string?> ResolvePreferredSubscriptionDownloadUrlAsync(bool forceRefresh)
    {
        if (!forceRefresh)
        {
            // When no refresh is forced, a configured subscription address whose host
            // IsSupportedSubscriptionHost rejects is used as is. Addresses on supported hosts fall
            // through to the account's own address.
            var configuredUrl = settings.ProxySubscriptionUrls.FirstOrDefault(VlessSubscriptionService.IsSubscriptionUrl)?.Trim();
            if (!string.IsNullOrWhiteSpace(configuredUrl) && !IsSupportedSubscriptionHost(configuredUrl))
                return configuredUrl;
        }

        if (VlessSubscriptionService.IsSubscriptionUrl(accountProfile?.VlessSubscriptionUrl))
            return await ResolveSubscriptionUrlAsync(accountProfile!.VlessSubscriptionUrl!.Trim());

        // Without VPN entitlement or a session there is nothing to query, so no address is
        // returned.
        if (!EntitlementVpn || authSession is null)
            return null;

        var apiClient = CreateApiClient();
        // This replaces the cached accountProfile field, so later readers see the fresh profile as
        // well.
        accountProfile = await FetchMeAsync(apiClient, CancellationToken.None);
        await LoadPingsAsync();

        if (accountProfile is not null &&
            VlessSubscriptionService.IsSubscriptionUrl(accountProfile.VlessSubscriptionUrl))
        {
            return await ResolveSubscriptionUrlAsync(accountProfile.VlessSubscriptionUrl!.Trim());
        }

        // Failures from the subscription endpoint are logged and end in null rather than reaching
        // the caller.
        try
        {
            var sub = await apiClient.GetSubscriptionAsync(authSession.AccessToken, CancellationToken.None);
            // The type is matched case-insensitively, and the endpoint's address is used only when
            // it is a subscription address.
            if (string.Equals(sub.Type, L.SubscriptionTypeVless(), StringComparison.OrdinalIgnoreCase) &&
                VlessSubscriptionService.IsSubscriptionUrl(sub.Url))
            {
                return await ResolveSubscriptionUrlAsync(sub.Url.Trim());
            }
        }
        catch (Exception ex)
        {
            AppSessionLog.Instance.Exception(L.Log_AppInfoVlessUrlFailed(), ex, null);
        }

        return null;
    }

    /// <summary>
    /// The subscription address in the form the subscription service fetches, or null when it is
    /// not one.
    /// </summary>
    private static Task<string?> ResolveSubscriptionUrlAsync(string url) =>
        Task.FromResult(VlessSubscriptionService.NormalizeSubscriptionUrl(url));

    private async Task RestartDpiEngineAsync()
    {
        // Stopping the engine and starting it again applies the current profile and settings afresh.
        await HandleConnectAsync(false);
        await HandleConnectAsync(true);
    }

    private async Task ResumeConnectAfterRelaunchAsync()
    {
        if (!AdminRelauncher.IsResumeLaunch())
            return;

        // The relaunched process waits for its parent to exit before connecting, and connects only
        // if the command currently allows it.
        await AdminRelauncher.WaitForParentExitAsync();
        if (ConnectCommand.CanExecute(null))
            await ConnectCommand.ExecuteAsync(null);
    }

    private async Task RunAccountRefreshLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so the first reload runs one interval after start.
                // Cancellation during the delay ends the loop quietly.
                await Task.Delay(hourlyInterval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            await ReloadAccountAsync(true, cancellationToken);
        }
    }

    private async Task RunAppUpdateCheckLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            // PeriodicTimer first ticks one interval after creation. Cancellation throws
            // OperationCanceledException, which the empty catch turns into a quiet exit.
            using var timer = new PeriodicTimer(twelveHourInterval);
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                if (IsAppUpdateCheckDue(twelveHourInterval))
                    await await Application.Current.Dispatcher.InvokeAsync(CheckAppUpdateSilentlyAsync, DispatcherPriority.Background);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
