/*
 * Runs the zapret DPI benchmark, the service tests and the account and proxy commands behind the
 * main window. The benchmark and the service tests share IsBusy and IsDpiBenchmarkActive, which
 * switch each other's commands off. Benchmark results go into settings, are saved through
 * appSettingsStore and are reflected in the profile ranks. Account flows open a shell and wait for
 * it to close or finish. They reload account data before and after the shell is shown.
 */
using System.Windows;
using GarteRio.App.Models;
using GarteRio.App.Services;
using GarteRio.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GarteRio.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>Подбор лучшего конфига zapret DPI с полосой хода и тостом после него.</summary>
    private async Task RunDpiBenchmarkAsync(IProgress<string> progress)
    {
        // Every exit, including the early return and a rethrown exception, goes through the
        // finally block that releases this semaphore, so a later benchmark waiting here is never
        // left blocked.
        await this.benchmarkSemaphore.WaitAsync(CancellationToken.None);
        this.IsDpiBenchmarkActive = true;
        this.DpiBenchmarkPercent = 0;
        this.DpiBenchmarkEtaText = StringTable.jyx();
        try
        {
            WindowsSystemProxyService.RestoreOnStartup();
            // The ready directory is cached in dpiRuntimeRoot, so EnsureReadyAsync runs only
            // when that field is null or empty.
            var baseDir = string.IsNullOrEmpty(this.dpiRuntimeRoot)
                ? await this.dpiEngine.EnsureReadyAsync(progress, CancellationToken.None)
                : this.dpiRuntimeRoot;
            this.dpiRuntimeRoot = baseDir;
            // An existing connection is dropped before RunAllAsync starts, so the configs are
            // tested without the active session.
            if (this.ConnectionState == ConnectionState.Connected)
            {
                progress.Report(StringTable.jyy());
                await this.DisconnectSafeAsync();
                this.Toast.Show(StringTable.jyz(), AppToastKind.Info);
            }

            var (bestName, dpiCandidates) = await this.zapretBenchmark.RunAllAsync(
                baseDir,
                this.MergedTargets,
                progress,
                CancellationToken.None,
                this.CreateBenchmarkProgress());
            // With no winner, the ranks are still applied and a warning is shown, but nothing in
            // settings is changed or saved.
            if (bestName is null)
            {
                this.ApplyProfileRanks(dpiCandidates);
                this.Toast.Show(StringTable.jza(), AppToastKind.Warning);
                return;
            }

            // The winner is matched by a case-insensitive suffix of its path; for example,
            // bestName "a.bat" matches "C:\run\a.bat". If no row matches, 0 is stored for both
            // counts.
            var winnerRow = dpiCandidates.FirstOrDefault(x =>
                x.FileName.EndsWith(bestName, StringComparison.OrdinalIgnoreCase));
            // The winner becomes both the recorded best config and the selected profile, and it is
            // saved before the ranks are updated.
            this.settings.BestZapretConfigFileName = bestName;
            this.settings.BestZapretHttpOk = winnerRow?.HttpOk ?? 0;
            this.settings.BestZapretPingOk = winnerRow?.PingOk ?? 0;
            this.settings.LastBenchmarkUtc = DateTime.UtcNow;
            this.settings.SelectedDpiProfileFileName = bestName;
            await this.appSettingsStore.SaveAsync(this.settings);

            this.ApplyProfileRanks(dpiCandidates);
            WpfUi.Invoke(this.NotifyDpiStateChanged);
            this.Toast.Show(StringTable.jzb(), AppToastKind.Success);
        }
        catch (Exception ex)
        {
            // The error is logged and rethrown; RunDpiBenchmark catches it and shows
            // ExplainError's text in TestProgress.
            AppSessionLog.Instance.Exception(StringTable.jys(), ex);
            throw;
        }
        finally
        {
            this.IsDpiBenchmarkActive = false;
            this.DpiBenchmarkPercent = 0;
            this.DpiBenchmarkEtaText = StringTable.guh();
            this.benchmarkSemaphore.Release();
        }
    }

    /// <summary>
    /// While the service tests hold IsBusy, or a benchmark is running, this command cannot execute.
    /// </summary>
    private bool CanRunDpiBenchmark() => !IsBusy && !IsDpiBenchmarkActive;

    [RelayCommand(CanExecute = nameof(CanRunDpiBenchmark))]
    private async Task RunDpiBenchmark()
    {
        try
        {
            await RunDpiBenchmarkAsync(new Progress<string>(ReportTestProgress));
        }
        catch (Exception ex)
        {
            TestProgress = ExplainError(ex);
        }
    }

    [RelayCommand(CanExecute = nameof(CanRunTests))]
    private async Task RunServiceTestsAsync()
    {
        // Setting IsBusy also makes CanRunDpiBenchmark false, so the two runs cannot overlap
        // through the commands.
        IsBusy = true;
        try
        {
            var progress = new Progress<string>(ReportTestProgress);
            // Only the standard mode uses MergedTargets; the other mode runs the DPI checkers on
            // ServiceChecks alone.
            if (SelectedTestMode == ServiceTestMode.Standard)
                await this.serviceTester.RunStandardAsync(ServiceChecks, progress, CancellationToken.None, MergedTargets);
            else
                await this.serviceTester.RunDpiCheckersAsync(ServiceChecks, progress, CancellationToken.None);
            // Progress is cleared only on success; on failure TestProgress keeps the explained
            // error.
            ClearTestProgress();
        }
        catch (Exception ex)
        {
            TestProgress = ExplainError(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Выбор страны сервера в простом режиме и проверка авторизации.</summary>
    [RelayCommand]
    private async Task SelectSimpleServerCountryAsync(string? country)
    {
        // A null country falls back to StringTable.guh(). The account link is checked before a
        // server is picked.
        this.SimpleServerCountry = country ?? StringTable.guh();
        this.IsSimpleServerPickerOpen = false;
        await this.CheckAccountLinkAsync(true);
        // The best server of the chosen country (of all of them for Auto) becomes the selected one.
        await this.EnsureSimpleProxySelectedAsync();
    }

    /// <summary>Делает профиль прокси активным; если он уже активен — ничего не меняет.</summary>
    private async Task<bool> ActivateProxyProfileAsync(ProxyProfileItem profile)
    {
        var profiles = await this.vlessConfigStore.LoadAsync();
        // The profile is looked up again in freshly loaded data by Id. If its Id is not stored,
        // the check yields false, every stored profile is set inactive and true is still returned.
        if (profiles.FirstOrDefault(x => x.Id == profile.Id)?.IsActive ?? false)
            return false;

        foreach (var item in profiles)
            item.IsActive = item.Id == profile.Id;

        await this.vlessConfigStore.SaveAsync(profiles);
        await this.ReloadProxyItemsAsync();
        return true;
    }

    /// <summary>Меню аккаунта: без привязки — обновление подписок, иначе открыть/закрыть с подгрузкой данных.</summary>
    [RelayCommand]
    private async Task ToggleAccountDropdownAsync()
    {
        // Without a linked account the menu never opens; the session restore runs instead.
        if (!this.IsAccountLinked)
        {
            this.IsAccountDropdownOpen = false;
            await this.RestoreAccountSessionAsync();
            return;
        }

        if (this.IsAccountDropdownOpen)
        {
            this.IsAccountDropdownOpen = false;
            return;
        }

        // Account data is reloaded before the dropdown is shown.
        await this.ReloadAccountAsync(false, default);
        this.IsAccountDropdownOpen = true;
    }

    [RelayCommand]
    private async Task ShowUpdatePromptAsync()
    {
        // Does nothing unless an update is available.
        if (this.AppUpdateAvailable)
            await WpfUi.InvokeAsync(this.OpenUpdateShell);
    }

    private async Task<bool> RequestAuthenticationAsync()
    {
        var authVm = new AuthViewModel();
        var tcs = new TaskCompletionSource<bool>();
        // The auth session finishes when Authenticated fires, or with false when the shell is
        // closed without signing in; until then the awaiting caller stays suspended.
        authVm.Authenticated += result => this.CompleteAuthSessionAsync(tcs, result);
        this.AuthShellVm = authVm;
        this.OpenShell(AppShellView.Auth);
        // TrySetResult is a no-op if Authenticated already completed the task. The continuation
        // runs however the close waiter ends.
        _ = this.CreateShellCloseWaiter().ContinueWith(_ => tcs.TrySetResult(false), TaskScheduler.Default);
        return await tcs.Task;
    }

    /// <summary>Показывает обязательные уведомления сервиса и отмечает их прочитанными.</summary>
    private async Task ShowMandatoryNotificationsAsync(AlsatroApiClient apiClient, CancellationToken cancellationToken)
    {
        var notifications = await this.SyncAccountWithLogAsync<IReadOnlyList<AlsatroNotificationDto>>(
            apiClient,
            accessToken => apiClient.ListNotificationsAsync(accessToken, cancellationToken),
            cancellationToken);

        // Mandatory notifications are shown one at a time as modal boxes, each waiting for the
        // previous one to close.
        foreach (var n in notifications.Where(x => x.IsMandatory))
        {
            if (MessageBox.Show(n.Body, n.Title, MessageBoxButton.OK, MessageBoxImage.Information) != MessageBoxResult.OK)
                continue;

            // A failed dismissal is swallowed, so the remaining notifications are still shown, and
            // that one stays undismissed on the server.
            try
            {
                await this.SyncAccountWithLogAsync(
                    apiClient,
                    accessToken => apiClient.DismissNotificationAsync(accessToken, n.Id, cancellationToken),
                    cancellationToken);
            }
            catch
            {
            }
        }
    }

    [RelayCommand]
    private async Task ShowRenewalAsync()
    {
        this.IsAccountDropdownOpen = false;
        await this.ReloadAccountAsync(false, default);
        // The second reload, called with true, runs only after the renewal shell has closed.
        this.OpenShell(AppShellView.Renewal);
        await this.CreateShellCloseWaiter();
        await this.ReloadAccountAsync(true, default);
    }
}
