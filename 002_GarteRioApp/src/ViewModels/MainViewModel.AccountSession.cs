/*
 * Handles account-session and connection actions for the main view model: commands for the DPI
 * hint and header button, toggling the current expert page's module or the proxy connection, and
 * picking a proxy for simple mode. Account calls go through SyncAccountWithLogAsync or
 * TryGetMeWithSessionAsync. Both read the shared authSession, and on a 401 they call
 * RefreshSessionAsync once and retry with the access token it stored back into that session.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarteRio.App.Models;
using GarteRio.App.Services;
using GarteRio.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteRio.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [RelayCommand]
    private async Task DismissDpiFirstRunHintAsync()
    {
        // The flag is set before saving so the persisted settings include it; the three
        // notifications then make bound views refresh.
        settings.DpiFirstRunHintDismissed = true;
        await appSettingsStore.SaveAsync(settings, default);
        OnPropertyChanged(StringTable.hmo());
        OnPropertyChanged(StringTable.jwv());
        OnPropertyChanged(StringTable.hmp());
    }

    [RelayCommand(CanExecute = nameof(CanRunDpiHeaderAction))]
    private async Task DpiHeaderActionAsync()
    {
        // One button serves two actions: it installs an update when one is shown as available,
        // otherwise it checks for one.
        if (ShowDpiUpdateAvailable)
        {
            await UpdateDpiEngineAsync();
        }
        else
        {
            await CheckDpiUpdatesAsync();
        }
    }

    private async Task EnsureSimpleProxySelectedAsync()
    {
        var allProfiles = ProxyProfiles.ToList();
        // With no profiles loaded, the account is refreshed once and the list re-read; if it is
        // still empty, the selection is left unchanged.
        if (allProfiles.Count == 0)
        {
            await RefreshVpnFromAccountAsync(true, false);
            allProfiles = ProxyProfiles.ToList();
            if (allProfiles.Count == 0)
                return;
        }

        // Outside auto mode only profiles matching the chosen simple country are candidates; if
        // none match, all profiles are used.
        var proxyProfiles = IsSimpleAuto ? allProfiles : allProfiles.Where(MatchesSimpleCountry).ToList();
        if (proxyProfiles.Count == 0)
            proxyProfiles = allProfiles;

        // Pings are loaded only when no candidate has one, so PickBestProxy has something to rank
        // by.
        if (proxyProfiles.All(HasNoPing))
            await LoadPingsAsync();

        var best = PickBestProxy(proxyProfiles);
        // The selection changes only when the best profile differs both by reference and by Id, so
        // an equal profile raises no change.
        if (best is not null && !ReferenceEquals(best, SelectedProxy) && best.Id != SelectedProxy?.Id)
            SelectedProxy = best;

        BuildSimpleCountries();
        NotifySimpleProperties();
    }

    private async Task CheckAccountLinkAsync(bool requireLinkedAccount)
    {
        // Nothing happens when no link is required or one already exists.
        if (!requireLinkedAccount || IsAccountLinked)
            return;

        if (await RequestAuthenticationAsync())
            return;

        // After a failed first attempt this logs and tries once more; the second result is not
        // checked.
        AppSessionLog.Instance.Info(StringTable.juw(), StringTable.jww());
        await RequestAuthenticationAsync();
    }

    private async Task StopVpnCoreAsync(bool keepRunning)
    {
        // With keepRunning true, services and the subscription refresh are left alone.
        if (keepRunning)
            return;

        CancelProxySubscriptionRefresh();
        await Task.Run(StopServicesAsync);
    }

    private async Task SyncAccountWithLogAsync(
        AlsatroApiClient api,
        Func<string, Task> request,
        CancellationToken ct)
    {
        // Wraps a request with no result so it shares the generic overload's retry and logging.
        await SyncAccountWithLogAsync<object>(api, async token =>
        {
            await request(token);
            return null!;
        }, ct);
    }

    /// <summary>
    /// Runs an account request with the stored access token. A 401 refreshes the session once and
    /// repeats the request with the new token; failures are logged and rethrown.
    /// </summary>
    private async Task<T> SyncAccountWithLogAsync<T>(
        AlsatroApiClient api,
        Func<string, Task<T>> request,
        CancellationToken ct)
    {
        try
        {
            if (authSession is null)
                throw new InvalidOperationException(StringTable.jxb());
            try
            {
                // The access token is read from authSession on each call, so the retry below picks
                // up the refreshed one.
                return await request(authSession.AccessToken);
            }
            catch (AlsatroApiException ex) when (ex.StatusCode == 401)
            {
                // If the refresh fails, the original 401 is rethrown.
                if (!await RefreshSessionAsync(api, ct))
                    throw;
                // A second 401 here is not retried again; the outer handler logs and rethrows it.
                return await request(authSession.AccessToken);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation passes through unlogged; every other failure, including the
            // missing-session error, is logged and then rethrown.
            AppSessionLog.Instance.Exception(nameof(SyncAccountWithLogAsync), ex);
            throw;
        }
    }

    /// <summary>
    /// The session refresh its callers retry after: the refresh token buys
    /// a new token pair, which is stored. False when there is nothing to refresh or the server
    /// refuses.
    /// </summary>
    private async Task<bool> RefreshSessionAsync(AlsatroApiClient api, CancellationToken ct)
    {
        // Returns false without a network call when there is no session or the refresh token is
        // blank.
        if (authSession is null || string.IsNullOrWhiteSpace(authSession.RefreshToken))
            return false;
        try
        {
            var (accessToken, refreshToken) = await api.RefreshAsync(authSession.RefreshToken, ct);
            authSession.AccessToken = accessToken;
            authSession.RefreshToken = refreshToken;
            authSession.SavedAtUtc = DateTime.UtcNow;
            await alsatroAuthStore.SaveAsync(authSession, ct);
            return true;
        }
        catch (AlsatroApiException ex)
        {
            // Only API errors become false; other exceptions propagate to the caller.
            AppSessionLog.Instance.Exception(nameof(RefreshSessionAsync), ex);
            return false;
        }
    }

    [RelayCommand]
    private async Task ToggleExpertModuleAsync()
    {
        // Ignored while the module is busy, so repeated clicks cannot overlap.
        if (ExpertModuleBusy)
            return;

        var page = ExpertPage;
        if (page == StringTable.gxq())
        {
            await ToggleSimpleAccelAsync();
        }
        else if (page == StringTable.gyr())
        {
            await ToggleConnectionAsync();
        }
        else if (page == StringTable.hdu())
        {
            // Sets the flag to the opposite of whether the Tg service is currently running.
            TgWsProxyEnabled = !IsTgRunning;
        }

        NotifySimpleProperties();
        NotifyExpertPageProperties();
    }

    [RelayCommand]
    private async Task ToggleConnectionAsync()
    {
        if (IsProxyRunning)
        {
            // While DPI or Tg services still run, only the proxy flag is cleared instead of a full
            // disconnect.
            if (IsDpiRunning || IsTgRunning)
            {
                ProxyEnabled = false;
                return;
            }

            await DisconnectCommand.ExecuteAsync(null);
            return;
        }

        // A locked VPN, or a missing VPN entitlement while entitlements are enforced, shows
        // renewal instead of connecting.
        if (IsSimpleVpnLocked || (!EntitlementVpn && EntitlementsEnforced))
        {
            await ShowRenewalCommand.ExecuteAsync(null);
            return;
        }

        if (IsConnected)
        {
            ProxyEnabled = true;
            return;
        }

        // DPI bypass is turned off before connecting; the connect runs only if its command can
        // execute.
        DpiBypassEnabled = false;
        ProxyEnabled = true;
        if (ConnectCommand.CanExecute(null))
            await ConnectCommand.ExecuteAsync(null);
    }

    private async Task<AlsatroMeDto?> TryGetMeWithSessionAsync(AlsatroApiClient api, CancellationToken ct)
    {
        if (authSession is null)
            return null;

        try
        {
            return await api.GetMeAsync(authSession.AccessToken, ct);
        }
        catch (AlsatroApiException ex) when (ex.StatusCode == 401)
        {
            // At most one refresh and retry; a failed refresh yields null, and any other exception
            // propagates.
            var retry = await RefreshSessionAsync(api, ct);
            if (!retry)
                return null;
            return await api.GetMeAsync(authSession.AccessToken, ct);
        }
    }
}
