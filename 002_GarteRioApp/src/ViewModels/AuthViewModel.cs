/*
 * Sign-in view model whose submit command either normalizes and checks a link code or trims and
 * checks login and password, then awaits AuthSessionService and raises Authenticated with the
 * result. IsBusy blocks a second submit and drives SubmitButtonText and CanSubmit. Failures become
 * user-facing text in ErrorText. Two other commands open pages through the shell.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarteRio.App.Services;
using GarteRio.Text;

namespace GarteRio.App.ViewModels;

public sealed partial class AuthViewModel : ObservableObject
{
    private readonly AuthSessionService sessions = new();
    [ObservableProperty] private string login = StringTable.guh();
    [ObservableProperty] private string password = StringTable.guh();
    [ObservableProperty] private string linkCode = StringTable.guh();
    [ObservableProperty] private string errorText = StringTable.guh();
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool useLinkCode;

    public string SubmitButtonText => IsBusy ? StringTable.guj() : StringTable.gui();
    public bool CanSubmit => !IsBusy;

    public event Action<AuthSessionResult>? Authenticated;
    /// <summary>
    /// The generated IsBusy setter calls this hook; without it, bindings to the two computed
    /// properties would not refresh.
    /// </summary>
    partial void OnIsBusyChanged(bool value) { OnPropertyChanged(nameof(SubmitButtonText)); OnPropertyChanged(nameof(CanSubmit)); }

    [RelayCommand]
    private async Task SubmitAsync()
    {
        ErrorText = StringTable.guh();
        // Guards against re-entry while a submit is awaiting, though ErrorText has already been
        // cleared by then.
        if (IsBusy) return;
        try
        {
            // Set inside try so early returns and exceptions all pass through finally, which
            // clears it.
            IsBusy = true;
            AuthSessionResult result;
            if (UseLinkCode)
            {
                var code = LinkCodeNormalizer.Normalize(LinkCode);
                // Codes under 8 characters after normalizing never reach the service; length 0
                // gets one message, length 5 another.
                if (code.Length < 8) { ErrorText = code.Length == 0 ? AppUserErrors.Format(StringTable.hqi()) : AppUserErrors.Format(StringTable.hqd()); return; }
                result = await sessions.LinkAsync(code, default);
            }
            else
            {
                // A null Login is replaced before Trim; Password is not trimmed, only rejected
                // when blank.
                var trimmedLogin = (Login ?? StringTable.guh()).Trim();
                if (trimmedLogin.Length == 0 || string.IsNullOrWhiteSpace(Password)) { ErrorText = AppUserErrors.Format(StringTable.hqj()); return; }
                result = await sessions.LoginAsync(trimmedLogin, Password, default);
            }
            // Reached only when the service call returned without throwing.
            Authenticated?.Invoke(result);
        }
        catch (Exception ex) { ErrorText = AppUserErrors.FromException(ex, StringTable.juw()); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void OpenRegister()
    {
        // Shell execution hands the target to the system's default handler; a failure shows in
        // ErrorText.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(StringTable.gum()) { UseShellExecute = true }); }
        catch (Exception ex) { ErrorText = AppUserErrors.FromException(ex, StringTable.gwa()); }
    }

    [RelayCommand]
    private void OpenWebsite()
    {
        // Same pattern as OpenRegister, with its own error text.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(StringTable.guo()) { UseShellExecute = true }); }
        catch (Exception ex) { ErrorText = AppUserErrors.FromException(ex, StringTable.gwb()); }
    }
}
