/*
 * Runs the app-update check, the DPI update check and the account-linking flows (finishing an auth
 * session, linking by code, and signing in with login and password), writing view-model properties
 * the UI binds to. The app-update check saves an ETag and latest version in settings and sends
 * them back on the next call, so each successful check shapes the one after it. Each linking flow
 * hands its tokens to StartLinkingAsync before closing the shell overlay. Busy flags, progress and
 * command states are reset in finally blocks, so controls come back even after a failure.
 */
using GarteRio.App.Models;
using GarteRio.App.Services;
using GarteRio.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteRio.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// When silent is true, no toast is shown and errors are only logged; otherwise errors become a
    /// toast and are not logged here.
    /// </summary>
    private async Task PerformAppUpdateCheckAsync(bool silent)
    {
        // This early return skips the finally block, so no property notifications fire and the
        // banner keeps its current state.
        if (!CanCheckAppUpdate)
        {
            return;
        }

        // updateFound is read only after the finally block, so the notice or banner changes happen
        // after the UI notifications and command refresh.
        var updateFound = false;
        try
        {
            try
            {
                AppUpdateStatusKind = AppUpdateStatusKind.Checking;
                AppUpdateHint = StringTable.jvs();
                // The base URL is resolved from settings on every call, so a changed API base is
                // used by the next check.
                var baseUrl = ApiDefaults.ResolveBaseUrl(settings.AlsatroApiBaseUrl);
                var result = await appUpdater.CheckAsync(baseUrl, settings.LastAppUpdateEtag, settings.LastKnownLatestAppVersion, CancellationToken.None);
                AppVersion = result.CurrentVersion;
                AppUpdateHint = result.Summary;
                AppUpdateAvailable = result.UpdateAvailable;
                LatestAppVersion = result.LatestVersion ?? StringTable.guh();
                appUpdateDownloadUrl = result.DownloadUrl;
                lastFoundAppVersion = result.LatestVersion;
                settings.LastAppUpdateCheckUtc = DateTime.UtcNow;
                // The ETag and latest version are overwritten only when the result has non-blank
                // values, so a response without them keeps the stored ones for the next call.
                if (!string.IsNullOrWhiteSpace(result.Etag))
                {
                    settings.LastAppUpdateEtag = result.Etag;
                }

                if (!string.IsNullOrWhiteSpace(result.LatestVersion))
                {
                    settings.LastKnownLatestAppVersion = result.LatestVersion;
                }

                // If saving throws, the catch below marks the check as Error even though the
                // fields above were already updated.
                await appSettingsStore.SaveAsync(settings);

                if (result.UpdateAvailable)
                {
                    AppUpdateStatusKind = AppUpdateStatusKind.Available;
                    AppSessionLog.Instance.Info(StringTable.jvt(), string.Concat(StringTable.gzy(), result.LatestVersion));
                    updateFound = true;
                    if (!silent)
                    {
                        Toast.Show(string.Concat(StringTable.jvu(), result.LatestVersion, StringTable.hqa()), AppToastKind.Warning, 0);
                    }
                }
                else
                {
                    AppUpdateStatusKind = AppUpdateStatusKind.UpToDate;
                }
            }
            catch (Exception ex)
            {
                // The error path resets availability and the latest version, but AppVersion and
                // appUpdateDownloadUrl keep their values from the last successful check.
                AppUpdateStatusKind = AppUpdateStatusKind.Error;
                AppUpdateHint = StringTable.jvv();
                AppUpdateAvailable = false;
                LatestAppVersion = StringTable.guh();
                if (!silent)
                {
                    Toast.Show(AppUserErrors.FromException(ex, StringTable.jvw()), AppToastKind.Error, 0);
                }
                else
                {
                    AppSessionLog.Instance.Exception(StringTable.jvw(), ex, null);
                }
            }
        }
        finally
        {
            // These notifications and command refreshes run on success, failure and cancellation
            // alike, so the check buttons are re-evaluated after every attempt.
            OnPropertyChanged(StringTable.hkc());
            OnPropertyChanged(StringTable.hkd());
            OnPropertyChanged(StringTable.hke());
            CheckAppUpdateCommand.NotifyCanExecuteChanged();
            CheckAllUpdatesCommand.NotifyCanExecuteChanged();
        }

        // updateFound stays false after an error, so a failed check also hides the banner.
        if (updateFound)
        {
            ShowAppUpdateNotice();
        }
        else
        {
            ShowAppUpdateBanner = false;
        }
    }

    private async Task RunDeferredStartupChecksAsync()
    {
        // Because the catch is empty, a failure in the check or in RestartVpnPings ends the method
        // with nothing logged.
        try
        {
            await Task.Delay(eightSecondDelay);
            // The startup check runs silently and only when IsAppUpdateCheckDue reports that
            // halfHourInterval has passed.
            if (IsAppUpdateCheckDue(halfHourInterval))
            {
                await PerformAppUpdateCheckAsync(true);
            }

            RestartVpnPings();
        }
        catch
        {
        }
    }

    [RelayCommand(CanExecute = nameof(CanRunDpiUpdateCheck))]
    private async Task CheckDpiUpdatesAsync()
    {
        using var cancelSource = new CancellationTokenSource();
        // The animation runs alongside the check and is stopped through cancelSource in the
        // finally block.
        var progressTask = AnimateDpiUpdateCheckProgressAsync(cancelSource.Token);
        try
        {
            try
            {
                IsDpiUpdateCheckActive = true;
                // Progress starts at 8 and jumps to 100 on both success and failure.
                DpiUpdateCheckProgress = 8d;
                DpiUpdateCheckStatusText = StringTable.juy();
                TestProgress = StringTable.jvx();
                var result = await dpiEngine.CheckForUpdateAsync(CancellationToken.None);
                // The timestamp comes from the result, whereas the app-update check stamps
                // DateTime.UtcNow itself.
                settings.LastDpiUpdateCheckUtc = result.CheckedUtc;
                await appSettingsStore.SaveAsync(settings);
                DpiUpdateCheckProgress = 100d;
                DpiUpdateCheckStatusText = result.Summary;
                var status = result.UpdateAvailable ? DpiUpdateStatus.UpdateAvailable : DpiUpdateStatus.UpToDate;
                var toastKind = result.UpdateAvailable ? AppToastKind.Warning : AppToastKind.Success;
                ShowToastWithDpiState(result.Summary, toastKind, status, result.Summary);
            }
            catch (Exception ex)
            {
                DpiUpdateCheckProgress = 100d;
                DpiUpdateCheckStatusText = ExplainError(ex);
                ShowToastWithDpiState(ExplainError(ex), AppToastKind.Error, DpiUpdateStatus.Error, ExplainError(ex));
            }
        }
        finally
        {
            // Cancelling and then awaiting the animation stops it from writing progress after the
            // reset to 0 below. Only OperationCanceledException is swallowed; any other exception
            // from the animation propagates.
            cancelSource.Cancel();
            try
            {
                await progressTask;
            }
            catch (OperationCanceledException)
            {
            }

            // The 450 ms pause keeps the final 100 percent and summary visible before everything
            // is cleared.
            await Task.Delay(450);
            IsDpiUpdateCheckActive = false;
            DpiUpdateCheckProgress = 0d;
            DpiUpdateCheckStatusText = StringTable.guh();
            TestProgress = StringTable.guh();
        }
    }

    private async Task ReloadSettingsAsync()
    {
        // The whole settings object is replaced, so later reads see the reloaded values.
        settings = await appSettingsStore.LoadAsync();
        StartSelectedTest();
        CloseShell();
    }

    /// <summary>
    /// The completion is resolved on every path: with IsAccountLinked on success and false on
    /// failure. TrySetResult does not throw if it was already set.
    /// </summary>
    private async Task CompleteAuthSessionAsync(TaskCompletionSource<bool> completion, AuthSessionResult authResult)
    {
        try
        {
            await StartLinkingAsync(new AlsatroLinkStartResponse
            {
                AccessToken = authResult.Session.AccessToken,
                RefreshToken = authResult.Session.RefreshToken,
                Me = authResult.Me
            });
            // The auth shell is closed and cleared only after linking succeeds; on failure it
            // stays open and shows ErrorText.
            ActiveShellView = AppShellView.None;
            AuthShellVm = null;
            completion.TrySetResult(IsAccountLinked);
        }
        catch (Exception ex)
        {
            AppSessionLog.Instance.Exception(StringTable.jvy(), ex, null);
            if (AuthShellVm != null)
            {
                AuthShellVm.ErrorText = AppUserErrors.FromException(ex, StringTable.jvy());
            }

            completion.TrySetResult(false);
        }
    }

    [RelayCommand]
    private async Task LinkDeviceByCodeAsync()
    {
        if (LinkDeviceShellVm == null)
        {
            Toast.Show(StringTable.jvz(), AppToastKind.Error, 0);
            return;
        }

        // A null code becomes the fallback and is trimmed, so a whitespace-only code gets the
        // warning and is never sent.
        var code = (LinkDeviceShellVm.Code ?? StringTable.guh()).Trim();
        if (code.Length == 0)
        {
            Toast.Show(StringTable.jwa(), AppToastKind.Warning, 0);
            return;
        }

        try
        {
            // IsBusy is set before the request and cleared in finally whether linking succeeds or
            // fails.
            IsBusy = true;
            var client = CreateApiClient();
            var request = new AlsatroLinkStartRequest
            {
                Code = LinkCodeNormalizer.Normalize(code),
                Hwid = DeviceHwidService.GetOrCreate(),
                Device = new AlsatroDeviceInfo
                {
                    Os = DevicePlatform.Os,
                    OsMajor = DevicePlatform.OsMajor,
                    Model = DevicePlatform.Model
                }
            };
            var response = await client.LinkStartAsync(request, CancellationToken.None);
            await StartLinkingAsync(response);
            Toast.Show(StringTable.jwb(), AppToastKind.Success, 0);
            // The shell closes only after the link request and StartLinkingAsync both succeed.
            CloseShell();
        }
        catch (Exception ex)
        {
            Toast.Show(AppUserErrors.FromException(ex, StringTable.jwc()), AppToastKind.Error, 0);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The login shell pushes its PasswordBox text here, since a PasswordBox cannot be bound.
    /// </summary>
    public void SetLoginShellPassword(string password)
    {
        if (LoginShellVm != null)
            LoginShellVm.Password = password;
        // The command is re-evaluated on every push, so the confirm button can enable while the
        // user types.
        ConfirmLoginShellCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The login must contain more than whitespace, but the password only needs to be non-empty, so
    /// a password made of spaces is accepted.
    /// </summary>
    private bool CanConfirmLoginShell() =>
        !IsBusy && !string.IsNullOrWhiteSpace(LoginShellVm?.Login) && !string.IsNullOrEmpty(LoginShellVm?.Password);

    [RelayCommand(CanExecute = nameof(CanConfirmLoginShell))]
    private async Task ConfirmLoginShellAsync()
    {
        if (LoginShellVm == null)
        {
            Toast.Show(StringTable.jwd(), AppToastKind.Error, 0);
            return;
        }

        // Only the login is trimmed; the password is sent exactly as entered.
        var login = (LoginShellVm.Login ?? StringTable.guh()).Trim();
        var password = LoginShellVm.Password ?? StringTable.guh();
        if (login.Length == 0 || password.Length == 0)
        {
            Toast.Show(StringTable.jwe(), AppToastKind.Warning, 0);
            return;
        }

        try
        {
            // CanConfirmLoginShell reads IsBusy, so the command counts as disabled while the
            // request is in flight.
            IsBusy = true;
            var response = await CreateApiClient().LoginAsync(login, password, CancellationToken.None);
            await StartLinkingAsync(response);
            Toast.Show(StringTable.jwf(), AppToastKind.Success, 0);
            CloseShell();
        }
        catch (Exception ex)
        {
            Toast.Show(AppUserErrors.FromException(ex, StringTable.jwg()), AppToastKind.Error, 0);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
