/*
 * Handles the proxy and Telegram-bridge toggles and two account-cabinet actions of the main view
 * model. Each toggle wrapper sets a busy flag and drops calls made while busy or while not
 * connected. It then calls a worker that holds moduleSemaphore while it stops or starts the VPN
 * core, the system proxy, the DPI engine and the bridge. The workers keep failures in
 * vpnErrorDetail or telegramErrorDetail rather than throwing, and their semaphore-held paths end
 * in RefreshStatusTexts so the status reads those fields. The account actions need authSession and
 * valid input, run the API call through SyncAccountWithLogAsync, and report through
 * AccountCabinetHint and a toast.
 */
using System;
using System.Diagnostics;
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
    /// <summary>
    /// Turns the proxy on or off. It is reached through ToggleVpnProxyAsync, which already drops
    /// overlapping calls.
    /// </summary>
    private async Task ConnectProxyAsync(bool switchOn)
    {
        // Switching off only turns the tunnel off and, if still connected with the bridge on,
        // restarts the Telegram bridge, then returns early.
        if (!switchOn)
        {
            // Times only the core stop, and the log line below reports that time in milliseconds.
            var stopwatch = Stopwatch.StartNew();
            ProxyStatusText = StringTable.jvh();
            await StopVpnCoreAsync(false);
            AppSessionLog.Instance.Info(StringTable.jit(), $"{StringTable.jvi()}{stopwatch.ElapsedMilliseconds}{StringTable.jsu()}");

            if (ConnectionState == ConnectionState.Connected && TgWsProxyEnabled)
            {
                // The bridge starts under the semaphore; its failure is logged and kept as the
                // Telegram error detail, not thrown, so the status refresh still runs.
                await moduleSemaphore.WaitAsync();
                try
                {
                    // The progress reporter discards every message, so bridge start progress is
                    // not shown here.
                    await StartTelegramBridgeAsync(new Progress<string>(_ => { }), CancellationToken.None);
                    telegramErrorDetail = null;
                }
                catch (Exception ex)
                {
                    telegramErrorDetail = ExplainError(ex);
                    AppSessionLog.Instance.Error(StringTable.hbx(), telegramErrorDetail);
                }
                finally
                {
                    moduleSemaphore.Release();
                }
            }

            RefreshStatusTexts();
            return;
        }

        // Switching on goes on only when connected and EnsureAdminRightsAsync returns false.
        // Returning here skips the semaphore and RefreshStatusTexts.
        if (ConnectionState != ConnectionState.Connected || await EnsureAdminRightsAsync())
        {
            return;
        }

        // The same semaphore guards the DPI engine and the bridge, so proxy start or stop never
        // overlaps a change of either.
        await moduleSemaphore.WaitAsync();
        try
        {
            // In SystemProxy mode the DPI engine is started before the proxy. An exception from
            // this call, or from the stop below, is outside the inner catch, so it leaves the
            // method after the finally runs.
            if (VpnMode == VpnMode.SystemProxy)
            {
                await StartDpiBypassAsync(false);
            }

            // A proxy that is already running is stopped and the Windows system proxy restored
            // first, so a restart begins from a clean state.
            if (vpnProxy.IsRunning)
            {
                await vpnProxy.StopAsync();
                await WindowsSystemProxyService.RestoreAsync();
            }

            try
            {
                // A missing proxy or a blank URI throws into the catch below, so it gets the same
                // hint, log and toast as a failed start.
                if (SelectedProxy is null || string.IsNullOrWhiteSpace(SelectedProxy.Uri))
                {
                    throw new InvalidOperationException(StringTable.jvj());
                }

                AppSessionLog.Instance.Info(StringTable.jit(), StringTable.jvk());
                var startText = $"{StringTable.jvl()}{SelectedProxy.Name}{StringTable.gtu()}";
                // proxyStartStatus holds the start text only while the start runs. It is cleared
                // on success, on failure and again in the finally.
                proxyStartStatus = startText;
                ProxyStatusText = startText;
                StatusText = startText;

                // Only the returned mode is used, and the first tuple element is discarded.
                var (_, mode) = await StartVpnWithProgressAsync(SelectedProxy.Uri, CreateProgressReporter(null), CancellationToken.None);
                proxyStartStatus = null;
                vpnErrorDetail = null;

                if (mode == VpnMode.SystemProxy)
                {
                    // LocalProxyPort is fixed here and must match the port the started proxy listens
                    // on.
                    WindowsSystemProxyService.EnableMixedProxy(StringTable.hay(), LocalProxyPort);
                }

                // A bridge failure is caught here, so it sets only telegramErrorDetail and never
                // marks the proxy connect as failed.
                if (TgWsProxyEnabled)
                {
                    try
                    {
                        await StartTelegramBridgeAsync(new Progress<string>(_ => { }), CancellationToken.None);
                        telegramErrorDetail = null;
                    }
                    catch (Exception ex)
                    {
                        telegramErrorDetail = ExplainError(ex);
                        AppSessionLog.Instance.Error(StringTable.hbx(), telegramErrorDetail);
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the error text is kept in vpnErrorDetail and shown as the hint,
                // so the status refresh can show why the connect failed.
                proxyStartStatus = null;
                vpnErrorDetail = ExplainError(ex);
                ProxyHint = vpnErrorDetail;
                AppSessionLog.Instance.Error(StringTable.jit(), vpnErrorDetail);
                Toast.Show(StringTable.ily() + vpnErrorDetail, AppToastKind.Error);
            }
        }
        finally
        {
            // This clears it again for exceptions that skip the inner catch, such as one from
            // StartDpiBypassAsync.
            proxyStartStatus = null;
            moduleSemaphore.Release();
            RefreshStatusTexts();
        }
    }

    /// <summary>
    /// A second call while one is running is dropped, not queued. Enabling needs a connection, but
    /// disabling is allowed in any state.
    /// </summary>
    private async Task ToggleVpnProxyAsync(bool enable)
    {
        if (IsVpnToggleBusy)
            return;
        if (enable && ConnectionState != ConnectionState.Connected)
            return;

        IsVpnToggleBusy = true;
        try
        {
            await ConnectProxyAsync(enable);
        }
        finally
        {
            IsVpnToggleBusy = false;
        }
    }

    /// <summary>
    /// Starts or stops the bridge depending on startBridge. The early return for a running bridge
    /// still releases the semaphore and refreshes the status in the finally.
    /// </summary>
    private async Task RestartTelegramBridgeAsync(bool startBridge)
    {
        if (ConnectionState != ConnectionState.Connected)
            return;

        await moduleSemaphore.WaitAsync();
        try
        {
            if (startBridge)
            {
                if (telegramBridge.IsRunning)
                    return;

                try
                {
                    AppSessionLog.Instance.Info(StringTable.hbx(), StringTable.jvm());
                    await StartTelegramBridgeAsync(new Progress<string>(_ => { }), CancellationToken.None);
                    telegramErrorDetail = null;
                }
                catch (Exception ex)
                {
                    telegramErrorDetail = ExplainError(ex);
                    AppSessionLog.Instance.Error(StringTable.hbx(), telegramErrorDetail);
                }
            }
            else
            {
                AppSessionLog.Instance.Info(StringTable.hbx(), StringTable.jvn());
                // Errors from the stop are not caught here. They leave the method after the
                // semaphore is released.
                await telegramBridge.StopAsync();
                telegramErrorDetail = null;
            }
        }
        finally
        {
            moduleSemaphore.Release();
            RefreshStatusTexts();
        }
    }

    private async Task ToggleTelegramProxyAsync(bool enable)
    {
        // Unlike the VPN toggle, both directions need a connection. With IsTgToggleBusy, a second
        // call made during a change is ignored.
        if (ConnectionState != ConnectionState.Connected || IsTgToggleBusy)
            return;

        IsTgToggleBusy = true;
        try
        {
            await RestartTelegramBridgeAsync(enable);
        }
        finally
        {
            IsTgToggleBusy = false;
        }
    }

    /// <summary>
    /// Changes the account email, showing a warning with no API call when there is no session or an
    /// empty field.
    /// </summary>
    private async Task ChangeAccountEmailAsync()
    {
        var newEmail = string.Empty;
        var newPassword = string.Empty;
        if (authSession is null)
        {
            AccountCabinetHint = StringTable.jvo();
            Toast.Show(AccountCabinetHint, AppToastKind.Warning);
            return;
        }

        // The email is trimmed but the password is not, so a password of only spaces passes the
        // length check.
        newEmail = AccountNewEmail.Trim();
        newPassword = AccountEmailPassword;
        if (newEmail.Length == 0 || newPassword.Length == 0)
        {
            AccountCabinetHint = StringTable.jvp();
            Toast.Show(AccountCabinetHint, AppToastKind.Warning);
            return;
        }

        IsAccountCabinetBusy = true;
        try
        {
            var client = CreateApiClient();
            // SyncAccountWithLogAsync supplies the access token to the lambda, which performs the
            // actual change.
            await SyncAccountWithLogAsync(client,
                accessToken => client.ChangeEmailAsync(accessToken, newEmail, newPassword, CancellationToken.None),
                CancellationToken.None);
            AccountCabinetHint = StringTable.jvq();
            // Both input fields are reset only after success. On failure they keep what the user
            // typed.
            AccountNewEmail = StringTable.guh();
            AccountEmailPassword = StringTable.guh();
            Toast.Show(AccountCabinetHint, AppToastKind.Success);
        }
        catch (Exception ex)
        {
            AccountCabinetHint = AppUserErrors.FromException(ex, StringTable.jvr());
            Toast.Show(AccountCabinetHint, AppToastKind.Error);
        }
        finally
        {
            IsAccountCabinetBusy = false;
        }
    }

    private async Task SaveNicknameAsync()
    {
        if (authSession is null)
        {
            AccountCabinetHint = StringTable.jvo();
            Toast.Show(AccountCabinetHint, AppToastKind.Warning);
            return;
        }

        // A nickname of only spaces trims to length 0 and is rejected below.
        var nickname = AccountNickname.Trim();
        if (nickname.Length == 0)
        {
            AccountCabinetHint = "Введите имя";
            Toast.Show(AccountCabinetHint, AppToastKind.Warning);
            return;
        }

        IsAccountCabinetBusy = true;
        try
        {
            var client = CreateApiClient();
            await SyncAccountWithLogAsync(client,
                accessToken => client.UpdateNicknameAsync(accessToken, nickname, CancellationToken.None),
                CancellationToken.None);
            AccountCabinetHint = "Имя сохранено";
            Toast.Show(AccountCabinetHint, AppToastKind.Success);
            // The account is reloaded and the derived name and initial are announced again. If the
            // reload throws, the catch replaces the success hint with an error after the success
            // toast has already shown.
            await ReloadAccountAsync(true, default);
            OnPropertyChanged(nameof(AccountDisplayName));
            OnPropertyChanged(nameof(AccountInitial));
        }
        catch (Exception ex)
        {
            AccountCabinetHint = AppUserErrors.FromException(ex, "Не удалось сохранить имя");
            Toast.Show(AccountCabinetHint, AppToastKind.Error);
        }
        finally
        {
            IsAccountCabinetBusy = false;
        }
    }

    /// <summary>
    /// DPI updates are checked first. If that check throws, the app update check with false does
    /// not run.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartAppUpdate))]
    private async Task CheckAllUpdatesAsync()
    {
        await CheckDpiUpdatesAsync();
        await PerformAppUpdateCheckAsync(false);
    }
}
