/*
 * Starts and stops the DPI bypass engine and switches off features the account's entitlements do
 * not allow. HandleDpiToggleAsync checks the connection, admin rights and elevation, then sets a
 * busy flag around HandleConnectAsync. HandleConnectAsync runs engine start or stop under
 * moduleSemaphore, stores an explained error instead of throwing, and refreshes status texts.
 * ApplyProxyStateAsync sends VPN state down the same path, stopping bypass first in TUN mode.
 * HandleProxyToggleAsync holds isServiceAvailable true while it clears flags, then refreshes or
 * clears VPN profiles and, when connected, stops modules the account may not use.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GarteRio.App.Models;
using GarteRio.App.Services;
using GarteRio.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Appearance;

#pragma warning disable CA1416

namespace GarteRio.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private async Task HandleConnectAsync(bool switchOn)
    {
        // Nothing happens while disconnected; past the wait, the finally releases the semaphore
        // and refreshes status on every path, including the early return below.
        if (ConnectionState != ConnectionState.Connected)
            return;

        await moduleSemaphore.WaitAsync();
        try
        {
            // A false switchOn means stop: the engine is stopped and any stored error text is
            // cleared.
            if (!switchOn)
            {
                AppSessionLog.Instance.Info(StringTable.hbv(), StringTable.jvd());
                await dpiEngine.StopAsync();
                dpiErrorDetail = null;
                return;
            }

            // Switching on while the engine already runs does nothing.
            if (dpiEngine.IsRunning())
                return;

            try
            {
                AppSessionLog.Instance.Info(StringTable.hbv(), StringTable.jvb());
                // The runtime root returned here feeds the preparer, the game filter and the
                // profile start, so it must be set before them.
                dpiRuntimeRoot = await dpiEngine.EnsureReadyAsync(null, CancellationToken.None);
                InitializeRuntimeRoot();
                DpiEnvironmentPreparer.EnsureReady(dpiRuntimeRoot);
                DpiGameFilterService.Apply(dpiRuntimeRoot, DpiGameFilterEnabled);

                string? profilePath = GetEffectiveDpiProfile();
                // A missing or empty profile throws into the catch below, so the error is shown
                // rather than starting without a profile.
                if (string.IsNullOrEmpty(profilePath))
                    throw new InvalidOperationException(StringTable.jvc());

                await dpiEngine.PrepareLaunchAsync(CancellationToken.None);

                // One 90-second budget covers both starting the profile and waiting until it runs;
                // if the two together run past it, the token cancels and the failure is caught
                // below.
                using var startCts = new CancellationTokenSource(TimeSpan.FromSeconds(90));
                await dpiEngine.StartProfileAsync(dpiRuntimeRoot, profilePath, startCts.Token);
                await dpiEngine.WaitUntilRunningAsync(startCts.Token);
                dpiErrorDetail = null;
            }
            catch (Exception ex)
            {
                // Failures are not rethrown. The explained text is kept in dpiErrorDetail and shown
                // through RefreshStatusTexts.
                dpiErrorDetail = ExplainError(ex);
                AppSessionLog.Instance.Error(StringTable.hbv(), dpiErrorDetail);
            }
        }
        finally
        {
            moduleSemaphore.Release();
            RefreshStatusTexts();
        }
    }

    private async Task HandleDpiToggleAsync(bool switchOn)
    {
        // Ignored while disconnected or while another toggle is still running.
        if (ConnectionState != ConnectionState.Connected || IsDpiToggleBusy)
            return;

        // When switching on and EnsureAdminRightsAsync returns true, this call ends without
        // starting the engine.
        if (switchOn && await EnsureAdminRightsAsync())
            return;

        if (switchOn && IsElevationBlocked)
        {
            Toast.Show(StringTable.jve(), AppToastKind.Warning);
            return;
        }

        // Stops a second toggle at the busy check until this one finishes. The finally block
        // clears it even when HandleConnectAsync throws.
        IsDpiToggleBusy = true;
        try
        {
            await HandleConnectAsync(switchOn);
        }
        finally
        {
            IsDpiToggleBusy = false;
        }
    }

    private async Task ApplyProxyStateAsync(bool vpnEnabled)
    {
        // In TUN mode, enabling the VPN first stops DPI bypass, passing whether the app is
        // connected.
        if (vpnEnabled && VpnMode == VpnMode.Tun)
            await StopDpiBypassAsync(ConnectionState == ConnectionState.Connected);
        await HandleConnectAsync(vpnEnabled);
    }

    private async Task HandleProxyToggleAsync()
    {
        enforceEntitlements = true;
        AlsatroEntitlements? gate = accountProfile?.Entitlements;

        // With no account profile or no entitlements, every feature is switched off, VLESS
        // profiles are cleared and a hint is shown.
        if (gate is null)
        {
            // isServiceAvailable is true only while these flags are written; the finally resets it
            // even if a setter throws.
            isServiceAvailable = true;
            try { DpiBypassEnabled = false; TgWsProxyEnabled = false; ProxyEnabled = false; }
            finally { isServiceAvailable = false; }
            await ClearVlessProfilesAsync();
            ProxyHint = StringTable.jvf();
            RefreshStatusTexts();
            return;
        }

        isServiceAvailable = true;
        try
        {
            if (!gate.Dpi) DpiBypassEnabled = false;
            if (!gate.Telegram) TgWsProxyEnabled = false;
            // The proxy stays on if either gate.Vpn or HasVpnEntitlement allows it.
            if (!gate.Vpn && !HasVpnEntitlement()) ProxyEnabled = false;
        }
        finally { isServiceAvailable = false; }

        if (HasVpnEntitlement())
        {
            await RefreshVpnFromAccountAsync(!HasVpnServers, false);
        }
        else
        {
            CancelProxySubscriptionRefresh();
            await ClearVlessProfilesAsync();
            ProxyHint = IsAccountLinked ? StringTable.jvg() : StringTable.jvf();
        }

        // Only while connected are running modules stopped for entitlements the account lacks.
        if (ConnectionState == ConnectionState.Connected)
        {
            if (!gate.Dpi) await HandleConnectAsync(false);
            if (!gate.Telegram) await RestartTelegramBridgeAsync(false);
            if (!HasVpnEntitlement()) await ConnectProxyAsync(false);
        }

        RefreshStatusTexts();
    }
}
