/*
 * Connects, disconnects and logs out for the main window, in several steps. ConnectAsync first
 * checks that a mode, entitlements, a proxy profile, admin rights and a DPI profile are all in
 * place, and stops at the first one missing. It then starts DPI bypass, the proxy and the Telegram
 * bridge in turn through a ConnectDiagnostics helper and gathers their errors. The result counts
 * as connected if any enabled part is running. Otherwise everything is stopped and the gathered
 * errors become the status. The stop helpers share the suppressToggleHandlers flag and the busy
 * flags, and each clears its setting, saves the settings and refreshes the status texts.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarteRio.Text;
using GarteRio.App.Models;
using GarteRio.App.Services;

namespace GarteRio.App.ViewModels;

public partial class MainViewModel
{
    [RelayCommand(CanExecute = nameof(CanConnect))]
    private async Task ConnectAsync()
    {
        // The helper keeps a back-reference to this view model and runs each part's start step,
        // returning an error string or null.
        var diagnostics = new ConnectDiagnostics { ViewModel = this };
        // Cleared on every attempt, so a value left over from an earlier attempt does not carry
        // into this one.
        elevationPending = false;
        if (!DpiBypassEnabled && !ProxyEnabled && !TgWsProxyEnabled)
        {
            StatusText = StringTable.SelectModeFirst();
            Toast.Show(StatusText, GarteRio.App.Models.AppToastKind.Warning);
            return;
        }

        // When ValidateEntitlements returns false the attempt ends here and state stays unchanged;
        // that method is expected to set any user message itself.
        if (!ValidateEntitlements())
        {
            return;
        }

        if (ProxyEnabled && SelectedProxy is null)
        {
            // Tab index 1 is where a proxy profile is picked, so the user is taken there to choose
            // one.
            MainTabIndex = 1;
            ProxyHint = StringTable.ProxySelectProfileHint();
            RefreshStatusTexts();
            return;
        }

        // A true result ends this attempt before the runtime root is set up or any state changes.
        if (await EnsureAdminRightsAsync())
        {
            return;
        }

        InitializeRuntimeRoot();

        if (DpiBypassEnabled && string.IsNullOrEmpty(GetEffectiveDpiProfile()))
        {
            // Tab 0 holds the DPI game selection that the missing profile hint refers to.
            MainTabIndex = 0;
            TestProgress = StringTable.DpiGameNotFoundHint();
            RefreshStatusTexts();
            return;
        }

        if (ProxyEnabled && VpnMode == VpnMode.SystemProxy)
        {
            // This runs after the DPI profile check above, so when it turns DPI on here, the DPI
            // branch below sees DpiBypassEnabled set.
            await StartDpiBypassAsync(false);
        }

        StatusText = StringTable.Connecting();
        ConnectionState = ConnectionState.Connecting;
        IsBusy = true;
        RefreshStatusTexts();

        // Gives the dispatcher a turn, so the Connecting state and busy flag can show before the
        // slower start work begins.
        await Task.Yield();

        AppSessionLog.Instance.Info(
            StringTable.SessionLogSource(),
            $"Connect requested | dpi={DpiBypassEnabled} proxy={ProxyEnabled} tgWs={TgWsProxyEnabled}");
        // Status lines from the part helpers are routed through Progress, which posts them back on
        // the context it was created on.
        diagnostics.Progress = new Progress<string>(diagnostics.ReportStatus);

        var errors = new List<string>();
        try
        {
            if (DpiBypassEnabled && IsElevationBlocked)
            {
                errors.Add(StringTable.DpiElevationRequired());
            }
            else if (DpiBypassEnabled)
            {
                var dpiError = await diagnostics.ConnectDpiAsync();
                if (dpiError is not null)
                {
                    errors.Add(dpiError);
                }
            }

            if (ProxyEnabled)
            {
                var vpnError = await diagnostics.ConnectProxyAsync();
                if (vpnError is not null)
                {
                    errors.Add(vpnError);
                }
            }
            else
            {
                // With the proxy off, ConnectProxyAsync is still awaited, and any error it returns
                // is collected like the others.
                var vpnStopError = await diagnostics.ConnectProxyAsync();
                if (vpnStopError is not null)
                {
                    errors.Add(vpnStopError);
                }
            }

            if (TgWsProxyEnabled)
            {
                var tgWsError = await diagnostics.ConnectTelegramAsync();
                if (tgWsError is not null)
                {
                    errors.Add(tgWsError);
                }
            }

            // A partial start counts as success. For example, if DPI runs but the proxy failed,
            // the state becomes Connected and the proxy error in errors is not shown.
            var anyRunning = (DpiBypassEnabled && dpiEngine.IsRunning())
                || (ProxyEnabled && vpnProxy.IsRunning)
                || (TgWsProxyEnabled && telegramBridge.IsRunning);
            if (!anyRunning)
            {
                // Stops anything half-started before the Error state is set.
                await StopAllAsync();
                ConnectionState = ConnectionState.Error;
                RefreshStatusTexts();
                // Every error is joined with the separator for the status line, but the toast
                // shows only the first one.
                StatusText = errors.Count > 0
                    ? string.Join(StringTable.Separator(), errors)
                    : StringTable.ConnectionFailed();
                if (errors.Count > 0)
                {
                    Toast.Show(errors[0], GarteRio.App.Models.AppToastKind.Error);
                }

                return;
            }

            ConnectionState = ConnectionState.Connected;
            RefreshStatusTexts();
            AppSessionLog.Instance.Info(StringTable.SessionLogSource(), BuildStatusText());

            if (ProxyEnabled)
            {
                StartProxyDiagnostics();
            }

            // The setup dialog is offered only while the bridge is really running and the user has
            // not dismissed it before.
            if (TgWsProxyEnabled && telegramBridge.IsRunning && !settings.TelegramSetupDialogDismissed)
            {
                var proxy = BuildTelegramConnection();
                // The dialog is raised through the dispatcher so it is created on the UI thread.
                await Application.Current.Dispatcher.InvokeAsync(() => ShowTelegramSetup(proxy));
            }
        }
        catch (Exception ex)
        {
            AppSessionLog.Instance.Exception(StringTable.SessionLogSource(), ex);
            // Any throw during the start stops all parts, so nothing is left running in the Error
            // state.
            await StopAllAsync();
            ConnectionState = ConnectionState.Error;
            StatusText = ExplainError(ex);
            Toast.Show(StatusText, GarteRio.App.Models.AppToastKind.Error);
            RefreshStatusTexts();
        }
        finally
        {
            // Runs on every path, including the early return when nothing started.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CopyDiagnosticsAsync()
    {
        await AppSessionLog.Instance.ExportCopyAsync();
        Toast.Show(StringTable.DiagnosticsCopied(), GarteRio.App.Models.AppToastKind.Success);
    }

    [RelayCommand]
    private async Task CrmLogoutAsync()
    {
        // Without an auth session there is no account to log out of, so the user is only warned.
        if (authSession is null)
        {
            AccountCabinetHint = StringTable.CrmLogoutCheckoutRequired();
            Toast.Show(AccountCabinetHint, GarteRio.App.Models.AppToastKind.Warning);
            return;
        }

        if (!await ConfirmAsync(
                StringTable.CrmLogoutTitle(),
                StringTable.CrmLogoutMessage(),
                StringTable.CrmLogoutConfirm()))
        {
            return;
        }

        try
        {
            IsAccountCabinetBusy = true;
            var client = CreateApiClient();
            // The logout call is given no cancellation token, so it runs to completion or throws
            // into the catch below.
            await SyncAccountWithLogAsync(client, token => client.LogoutAsync(token), CancellationToken.None);
            if (ConnectionState == ConnectionState.Connected)
            {
                // DisconnectSafeAsync stops the connection only when it is fully Connected before
                // the shell closes.
                await DisconnectSafeAsync();
            }

            CloseShell();
            await Services.AppNavigator.LogoutAsync();
            Toast.Show(StringTable.CrmLogoutCompleted(), GarteRio.App.Models.AppToastKind.Info);
        }
        catch (Exception ex)
        {
            // Any failure in the API call, the disconnect or the navigation becomes a user
            // message, and the shell stays open if the throw came before CloseShell.
            AccountCabinetHint = Services.AppUserErrors.FromException(ex, StringTable.CrmLogoutErrorGeneric());
            Toast.Show(AccountCabinetHint, GarteRio.App.Models.AppToastKind.Error);
        }
        finally
        {
            IsAccountCabinetBusy = false;
        }
    }

    private async Task StopDpiBypassAsync(bool showHint = false)
    {
        // Returns early only when the switch is off and the engine is idle, so a stray running
        // engine is still stopped.
        if (!DpiBypassEnabled && !dpiEngine.IsRunning())
        {
            return;
        }

        IsDpiToggleBusy = true;
        // Set while DpiBypassEnabled is changed here, and cleared again in finally even if
        // StopAsync throws.
        suppressToggleHandlers = true;
        try
        {
            if (dpiEngine.IsRunning())
            {
                // The engine is stopped before the switch and the stored setting are cleared.
                await dpiEngine.StopAsync();
            }

            if (DpiBypassEnabled)
            {
                DpiBypassEnabled = false;
            }

            settings.DpiBypassEnabled = false;
            // The save task is discarded, not awaited, so a failed save is not seen here.
            _ = appSettingsStore.SaveAsync(settings);
            dpiErrorDetail = null;
            if (showHint)
            {
                ProxyHint = StringTable.DpiStoppedHint();
            }
        }
        finally
        {
            suppressToggleHandlers = false;
            IsDpiToggleBusy = false;
            RefreshStatusTexts();
            NotifyStatusChanged();
        }
    }

    /// <summary>
    /// Switches DPI bypass on beside a VPN in system-proxy mode: the proxy carries only the chosen
    /// sites, so the bypass serves the rest (see ConnectAsync). In TUN mode all traffic goes
    /// through the tunnel and this is not called. Skipped when the account has no DPI right; the
    /// DpiBypassEnabled handler saves the switch and starts the engine on a live connection. With
    /// showHint the user is told why the bypass came on.
    /// </summary>
    private Task StartDpiBypassAsync(bool showHint = false)
    {
        if (DpiBypassEnabled || (EntitlementsEnforced && !EntitlementDpi))
            return Task.CompletedTask;

        DpiBypassEnabled = true;
        if (showHint)
            ProxyHint = "Обход DPI включён: через ВПН идут только выбранные сайты.";
        return Task.CompletedTask;
    }

    private async Task StopProxyAsync(bool showHint = false)
    {
        if (!ProxyEnabled && !vpnProxy.IsRunning)
        {
            return;
        }

        IsVpnToggleBusy = true;
        suppressToggleHandlers = true;
        try
        {
            if (ProxyEnabled)
            {
                ProxyEnabled = false;
            }

            settings.ProxyEnabled = false;
            _ = appSettingsStore.SaveAsync(settings);
            await StopVpnCoreAsync(false);
            vpnErrorDetail = null;
            if (showHint)
            {
                ProxyHint = StringTable.ProxyStoppedHint();
            }
        }
        finally
        {
            suppressToggleHandlers = false;
            IsVpnToggleBusy = false;
            RefreshStatusTexts();
            NotifyStatusChanged();
        }
    }

    /// <summary>
    /// The state is set to Disconnected before StopAllAsync, so the UI shows the change at once,
    /// even if stopping takes time or throws.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDisconnect))]
    private async Task DisconnectAsync()
    {
        IsBusy = true;
        ConnectionState = ConnectionState.Disconnected;
        RefreshStatusTexts();
        try
        {
            await StopAllAsync();
        }
        finally
        {
            IsBusy = false;
            RefreshStatusTexts();
        }
    }

    private async Task DisconnectSafeAsync()
    {
        // Connecting, Error and Disconnected states are all left alone; only a live connection is
        // stopped.
        if (ConnectionState != ConnectionState.Connected)
        {
            return;
        }

        await DisconnectAsync();
    }
}
