/*
 * Drives the simple-mode VPN and acceleration toggles, opens the support shell, starts the
 * Telegram bridge and VPN core, stops all services, and imports share links into the stored
 * profile list. The toggles mostly flip DpiBypassEnabled and ProxyEnabled, and call ConnectCommand
 * or DisconnectCommand only when nothing is connected or nothing else would stay running. The two
 * toggles share accelWantedBesideVpn, which records that acceleration should stay on alongside the
 * VPN.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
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
    /// The support command is unavailable while IsBusy is set.
    /// </summary>
    private bool CanShowSupport() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanShowSupport))]
    private async Task ShowSupportAsync()
    {
        try
        {
            // Without a linked account the user is warned and the stored session is restored; if
            // that still fails, the command ends with no further message.
            if (!IsAccountLinked || authSession is null)
            {
                Toast.Show(
                    Loc.Tr(
                        "MainVm_SupportSignInTitle",
                        "Сначала подключите аккаунт в настройках"),
                    AppToastKind.Warning);
                await RestoreAccountSessionAsync();
                // Checked again after restoring the stored session, because the account may have
                // been linked elsewhere.
                if (!IsAccountLinked || authSession is null)
                    return;
            }

            // The service receives the token getter as a delegate, not a token value.
            var api = new SupportApiService(settings.AlsatroApiBaseUrl, RequireAccessTokenAsync);
            // The log text is passed as a delegate, so it is read whenever the support view calls
            // it, not when the shell opens.
            SupportShellVm = new SupportViewModel(api, () => AppSessionLog.Instance.GetText());
            OpenShell(AppShellView.Support);
        }
        catch (Exception ex)
        {
            // Any exception, including one from the session restore, ends as an error toast
            // instead of leaving the command.
            Toast.Show(
                AppUserErrors.FromException(ex, Loc.Tr("MainVm_SupportOpenErr", "Не удалось открыть поддержку.")),
                AppToastKind.Error);
        }
    }

    [RelayCommand]
    private async Task ToggleSimpleAccelAsync()
    {
        if (IsSimpleAccelOn)
        {
            // Turning acceleration off: if the VPN proxy or Telegram bridge is still running, only
            // DPI bypass is switched off; the full disconnect happens only when DPI is the sole
            // running service.
            accelWantedBesideVpn = false;
            if (!IsDpiRunning)
                return;

            if (IsProxyRunning || IsTgRunning)
            {
                DpiBypassEnabled = false;
                return;
            }

            await DisconnectCommand.ExecuteAsync(null);
            return;
        }

        // Turning it on is refused when entitlements are enforced and DPI is not entitled; the
        // renewal screen opens instead.
        if (!EntitlementDpi && EntitlementsEnforced)
        {
            await ShowRenewalCommand.ExecuteAsync(null);
            return;
        }

        accelWantedBesideVpn = true;
        if (IsConnected)
        {
            // While connected with the proxy running in the default VPN mode, DpiBypassEnabled is
            // left as is, although accelWantedBesideVpn has already been set.
            if (IsProxyRunning && EffectiveVpnMode == default)
                return;

            DpiBypassEnabled = true;
            return;
        }

        // Not connected: DPI starts on its own with the proxy off.
        ProxyEnabled = false;
        DpiBypassEnabled = true;
        if (ConnectCommand.CanExecute(null))
            await ConnectCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task ToggleSimpleConnectionAsync()
    {
        // Taps during Connecting are ignored, so two toggles cannot run at once.
        if (ConnectionState == ConnectionState.Connecting)
            return;

        if (IsSimpleVpn)
            await ToggleSimpleVpnAsync();
        else
            await ToggleSimpleAccelAsync();

        NotifySimpleProperties();
    }

    [RelayCommand]
    private async Task ToggleSimpleVpnAsync()
    {
        if (IsSimpleVpnOn)
        {
            // Turning the VPN off while acceleration was wanted beside it but DPI is not running:
            // DPI bypass is enabled and the proxy dropped, so acceleration replaces the VPN
            // instead of a disconnect.
            if (accelWantedBesideVpn && !IsDpiRunning)
            {
                DpiBypassEnabled = true;
                if (ProxyEnabled)
                    ProxyEnabled = false;
                return;
            }

            // With DPI or the Telegram bridge still running, only the proxy is switched off.
            if (IsDpiRunning || IsTgRunning)
            {
                ProxyEnabled = false;
                return;
            }

            await DisconnectCommand.ExecuteAsync(null);
            return;
        }

        if (IsSimpleVpnLocked)
        {
            await ShowRenewalCommand.ExecuteAsync(null);
            return;
        }

        await CheckAccountLinkAsync(true);
        if (IsConnected)
        {
            // Joining a live session: a running DPI bypass is remembered, so turning the VPN off
            // later brings it back.
            accelWantedBesideVpn |= IsDpiRunning;
            ProxyEnabled = true;
            return;
        }

        // A fresh VPN-only start clears the acceleration wish and DPI bypass.
        accelWantedBesideVpn = false;
        DpiBypassEnabled = false;
        ProxyEnabled = true;
        if (ConnectCommand.CanExecute(null))
            await ConnectCommand.ExecuteAsync(null);
    }

    private async Task StartTelegramBridgeAsync(IProgress<string> progress, CancellationToken cancellationToken)
    {
        await telegramBridge.StartAsync(settings, appSettingsStore, progress, cancellationToken, GetProxyAddress());
        // The upstream probe runs on the thread pool and is not awaited, so the bridge start
        // returns right away.
        _ = Task.Run(ProbeUpstreamsThenRefreshAsync);
    }

    /// <summary>
    /// Starts the VPN core for the share link in the mode that applies now (system proxy while
    /// elevation is pending), with the routing profile and the per-app filter from the settings.
    /// </summary>
    private async Task<(bool Started, VpnMode Mode)> StartVpnWithProgressAsync(string uri, IProgress<string> progress, CancellationToken cancellationToken)
    {
        var mode = EffectiveVpnMode;
        // Maps the setting string; any value other than "include" or "exclude", including null,
        // means All.
        var filterMode = settings.VpnAppFilterMode switch
        {
            "include" => VpnAppFilterMode.OnlySelected,
            "exclude" => VpnAppFilterMode.ExceptSelected,
            _ => VpnAppFilterMode.All,
        };
        await vpnProxy.StartAsync(uri, mode, VpnRoutingProfile, progress, cancellationToken, new VpnAppFilter(filterMode, VpnApps.ToList()));
        // Started is vpnProxy.IsRunning after StartAsync returns; Mode is the mode captured before
        // starting.
        return (vpnProxy.IsRunning, mode);
    }

    private async Task StopAllAsync()
    {
        AppSessionLog.Instance.Info(StringTable.StopAllLogArea(), StringTable.StopAllStarting());
        var stopwatch = Stopwatch.StartNew();
        // The three stops run concurrently, so the logged time is that of the slowest. If one
        // throws, WhenAll rethrows and the error clearing and final log are skipped.
        var dpiStop = dpiEngine.StopAsync();
        var tunnelStop = StopVpnCoreAsync(false);
        var telegramStop = telegramBridge.StopAsync();
        await Task.WhenAll(dpiStop, tunnelStop, telegramStop);
        ClearErrorDetails();
        AppSessionLog.Instance.Info(
            StringTable.StopAllLogArea(),
            $"{StringTable.StopAllDonePrefix()}{stopwatch.ElapsedMilliseconds}{StringTable.MillisecondsSuffix()}");
    }

    private async Task ActivateProfileAndRestartAsync(ProxyProfileItem profile)
    {
        // A restart happens only when activation succeeded and a proxy connection is live.
        if (await ActivateProxyProfileAsync(profile) && ConnectionState == ConnectionState.Connected && ProxyEnabled)
        {
            AppSessionLog.Instance.Info(
                StringTable.ProxyLogArea(),
                StringTable.ProxyRestartPrefix() + SelectedProxy?.Name + StringTable.ProxyRestartSuffix());
            await ConnectProxyAsync(true);
        }
    }

    private async Task<int> ImportShareLinksAsync(IReadOnlyList<string> shareLinks, bool replaceExisting)
    {
        // Unsupported links are dropped and duplicates removed case-insensitively; an empty result
        // returns 0 without touching stored profiles.
        shareLinks = shareLinks
            .Where(ProxyUriValidator.IsSupportedShareLink)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (shareLinks.Count == 0)
            return 0;

        shareLinks = SubscriptionCuration.Curate(shareLinks, out var dropped);
        if (dropped > 0)
        {
            AppSessionLog.Instance.Info(
                StringTable.SubscriptionLogArea(),
                $"{StringTable.CurationDroppedPrefix()}{dropped}{StringTable.CurationKeptInfix()}{shareLinks.Count}");
        }

        var profiles = await vlessConfigStore.LoadAsync();
        // The active link is remembered so that a replacement can keep it active.
        var activeUri = profiles.FirstOrDefault(p => p.IsActive)?.Uri;

        if (replaceExisting)
        {
            // Replace mode rebuilds the list from the links. The active flag follows a
            // case-insensitive match, otherwise the first link: with "A" active and ["B", "a"]
            // imported, "a" becomes active.
            profiles = shareLinks
                .Select((uri, _) => new VlessProfile
                {
                    Name = ResolveProfileName(uri),
                    Uri = uri,
                    IsActive = string.Equals(uri, activeUri, StringComparison.OrdinalIgnoreCase),
                })
                .ToList();
            if (!profiles.Any(p => p.IsActive) && profiles.Count > 0)
                profiles[0].IsActive = true;
        }
        else
        {
            // Append mode skips links already stored, ignoring case; the first new link becomes
            // active only if no profile was active.
            var knownUris = profiles.Select(p => p.Uri).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var hasActive = profiles.Any(p => p.IsActive);
            foreach (var link in shareLinks)
            {
                if (knownUris.Contains(link))
                    continue;

                var makeActive = !hasActive;
                profiles.Add(new VlessProfile { Name = ResolveProfileName(link), Uri = link, IsActive = makeActive });
                if (makeActive)
                    hasActive = true;
                knownUris.Add(link);
            }
        }

        await vlessConfigStore.SaveAsync(profiles);
        await ReloadProxyItemsAsync();
        // Returns the total stored count, not the number added.
        return profiles.Count;
    }
}
