namespace GarteRio.App.Services;

/// <summary>
/// Takes the app to the signed-out state: the stored session is dropped, then LoggedOut tells the
/// view model to forget the account it shows.
/// </summary>
public static class AppNavigator
{
    public static event Action? LoggedOut;

    public static async Task LogoutAsync()
    {
        await new AlsatroAuthStore().ClearAsync();
        LoggedOut?.Invoke();
    }
}
