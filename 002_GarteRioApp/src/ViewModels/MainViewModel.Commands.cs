/*
 * Account and payment commands for the main view model, plus a ping measurement for a proxy
 * profile. The shell commands first load data, then open a shell view and await
 * CreateShellCloseWaiter, then reload. Any work after that await runs only once the shell has
 * closed. Several commands first close the account dropdown and try to restore the session when no
 * account is linked.
 */
using System.Diagnostics;
using GarteRio.App.Models;
using GarteRio.App.Services;
using GarteRio.Text;
using CommunityToolkit.Mvvm.Input;

namespace GarteRio.App.ViewModels;

public partial class MainViewModel
{
    [RelayCommand]
    private async Task SignOutAsync()
    {
        IsAccountDropdownOpen = false;
        if (ConnectionState == ConnectionState.Connected)
            await DisconnectSafeAsync();

        // Navigation to logout happens only after any active connection has been torn down.
        await AppNavigator.LogoutAsync();
    }

    [RelayCommand]
    private async Task ManageServiceLinksAsync()
    {
        var serviceLinks = new ServiceLinksViewModel(appSettingsStore);
        await serviceLinks.LoadAsync();
        ServiceLinksShellVm = serviceLinks;
        OpenShell(AppShellView.ServiceLinks);
        await CreateShellCloseWaiter();
        // Settings are read again only after the shell closes, before the selected test restarts.
        settings = await appSettingsStore.LoadAsync();
        StartSelectedTest();
    }

    private async Task OpenAccountCabinetAsync()
    {
        IsAccountDropdownOpen = false;

        if (!IsAccountLinked)
        {
            await RestoreAccountSessionAsync();
            // If restoring the session still leaves no linked account, the cabinet is not opened.
            if (!IsAccountLinked)
                return;
        }

        // All account data is loaded before OpenShell, so the cabinet opens already filled.
        await ReloadAccountAsync(false, default);
        await LoadSupportUnreadAndNoticesAsync(default);
        LoadAccountFields();
        await LoadMobileVpnSubscriptionAsync(default);

        OpenShell(AppShellView.Account);
        await CreateShellCloseWaiter();

        await ReloadAccountAsync(true, default);
    }

    /// <summary>
    /// Fills the cabinet's edit fields from the account; the e-mail change fields start empty.
    /// </summary>
    private void LoadAccountFields()
    {
        AccountNickname = accountProfile?.Nickname ?? StringTable.guh();
        AccountNewEmail = StringTable.guh();
        AccountEmailPassword = StringTable.guh();
    }

    [RelayCommand]
    private async Task openPendingPaymentAsync()
    {
        if (!IsAccountLinked)
        {
            Toast.Show(StringTable.jxj(), AppToastKind.Warning);
            return;
        }

        // A call while the dropdown is already open returns without reloading the account.
        if (IsAccountDropdownOpen)
            return;

        await ReloadAccountAsync(true, default);
        IsAccountDropdownOpen = true;
    }

    [RelayCommand]
    private async Task syncAccountStateAsync()
    {
        IsAccountDropdownOpen = false;

        if (!IsAccountLinked)
        {
            await RestoreAccountSessionAsync();
            return;
        }

        await ReloadAccountAsync(false, default);
    }

    [RelayCommand]
    private async Task gerarFaturaPixAsync(string? nivel)
    {
        // The level is trimmed and lowercased, so the check ignores case and surrounding spaces. A
        // null level goes through the same comparison using StringTable.guh().
        var nivelSel = (nivel ?? StringTable.guh()).Trim().ToLowerInvariant();
        var planoAlsatro =
            nivelSel == StringTable.gyv()
            || nivelSel == StringTable.gys();

        if (!planoAlsatro)
        {
            Toast.Show(StringTable.jxk(), AppToastKind.Error);
            return;
        }

        var c = CreateApiClient();
        if (authSession == null)
        {
            Toast.Show(AppUserErrors.Format(StringTable.hqs()), AppToastKind.Warning);
            return;
        }

        try
        {
            IsBusy = true;
            var inv = await CreateCheckoutAsync(c, nivelSel, CancellationToken.None);
            // The order id is saved and HasPendingPayment is set before the payment URL is
            // checked. A rejected URL therefore still leaves the pending order stored, and the
            // catch block shows the error toast.
            authSession.PendingOrderId = inv.OrderId;
            await alsatroAuthStore.SaveAsync(authSession);
            HasPendingPayment = true;

            if (!ApiDefaults.TryGetSafePaymentUrl(inv.ConfirmationUrl, out var urlPagamento))
                throw new InvalidOperationException(StringTable.jxl());
            // UseShellExecute hands the URL to the system's default handler.
            Process.Start(new ProcessStartInfo(urlPagamento) { UseShellExecute = true });

            Toast.Show(StringTable.jxm(), AppToastKind.Success);
            RestartSubscriptionRefresh();
        }
        catch (Exception ex)
        {
            Toast.Show(AppUserErrors.FromException(ex, StringTable.jxn()), AppToastKind.Error);
        }
        finally
        {
            // Runs on both success and failure, so IsBusy never stays set.
            IsBusy = false;
        }
    }

    private static async Task MeasureProxyPingAsync(ProxyProfileItem profile)
    {
        // A profile with no host or with a port of zero or less gets a placeholder, and no network
        // call is made.
        if (string.IsNullOrEmpty(profile.Host) || profile.Port <= 0)
        {
            await InvokeOnUiThreadAsync(new PingDisplayUpdater { Profile = profile }.SetPlaceholder);
            return;
        }

        // The transport tag is matched case-insensitively and passed on as serverSpeaksTcp.
        var isTcp = profile.TransportTag.Equals(StringTable.iws(), StringComparison.OrdinalIgnoreCase);
        var pingDisplay = await TcpPingService.PingDisplayAsync(profile.Host, profile.Port, serverSpeaksTcp: isTcp);

        await InvokeOnUiThreadAsync(new PingDisplayUpdater { Profile = profile, displayText = pingDisplay }.SetText);
    }
}
