/*
 * Keeps the Alsatro sign-in session. It resolves the API base URL from saved settings, gets tokens
 * by password login, by link code or by restoring a stored session, and writes them to the local
 * auth store. Every network step runs inside NetworkConnectivityGuard with a new AlsatroApiClient
 * built from the resolved URL. Login and linking share PersistAndResolveAsync, which carries any
 * PendingOrderId over from the previously stored session. ClearAsync removes the stored session,
 * after which TryRestoreAsync returns null.
 */
using GarteRio.App.Models;

namespace GarteRio.App.Services;

/// <summary>Состояние входа в Alsatro.</summary>
public sealed class AuthSessionService
{
    private readonly AlsatroAuthStore _store = new();
    private readonly AppSettingsStore _settingsStore = new();

    public async Task<string> GetApiBaseUrlAsync(CancellationToken ct = default)
    {
        var settings = await _settingsStore.LoadAsync(ct).ConfigureAwait(false);
        // The stored setting is not used as is; ApiDefaults.ResolveBaseUrl turns it into the URL
        // that every client in this class is built with.
        return ApiDefaults.ResolveBaseUrl(settings.AlsatroApiBaseUrl);
    }

    public async Task<AuthSessionResult> TryRestoreAsync(CancellationToken ct = default)
    {
        var baseUrl = await GetApiBaseUrlAsync(ct).ConfigureAwait(false);
        var session = await _store.LoadAsync(ct).ConfigureAwait(false);
        // Returns null without any network call when no session has been saved.
        if (session is null)
            return null;

        return await NetworkConnectivityGuard.ExecuteWithNetworkRepairAsync(
            async token =>
            {
                var api = new AlsatroApiClient(baseUrl);
                var (me, refreshed) = await api
                    .GetMeAsync(session.AccessToken, session.RefreshToken, token)
                    .ConfigureAwait(false);

                // A non-null refreshed pair replaces both stored tokens and copies PendingOrderId
                // over, so the next restore starts from the newer tokens.
                if (refreshed is not null)
                {
                    session = new AlsatroAuthSession
                    {
                        AccessToken = refreshed.Value.Access,
                        RefreshToken = refreshed.Value.Refresh,
                        PendingOrderId = session.PendingOrderId,
                        SavedAtUtc = DateTime.UtcNow,
                    };
                    await _store.SaveAsync(session, token).ConfigureAwait(false);
                }

                return new AuthSessionResult(session, me);
            },
            ct)
            .ConfigureAwait(false);
    }

    public async Task<AuthSessionResult> LoginAsync(
        string login,
        string password,
        CancellationToken ct = default)
    {
        var baseUrl = await GetApiBaseUrlAsync(ct).ConfigureAwait(false);

        return await NetworkConnectivityGuard.ExecuteWithNetworkRepairAsync(
            async token =>
            {
                var api = new AlsatroApiClient(baseUrl);
                // Only the login is trimmed; the password is sent exactly as given.
                var response = await api.LoginAsync(login.Trim(), password, token).ConfigureAwait(false);
                return await PersistAndResolveAsync(response, token).ConfigureAwait(false);
            },
            ct)
            .ConfigureAwait(false);
    }

    /// <summary>Привязка по кодам панели — тихий вход без логина и пароля.</summary>
    public async Task<AuthSessionResult> LinkAsync(string code, CancellationToken ct = default)
    {
        var baseUrl = await GetApiBaseUrlAsync(ct).ConfigureAwait(false);

        return await NetworkConnectivityGuard.ExecuteWithNetworkRepairAsync(
            async token =>
            {
                var api = new AlsatroApiClient(baseUrl);
                var request = new AlsatroLinkStartRequest
                {
                    Code = LinkCodeNormalizer.Normalize(code),
                    Hwid = DeviceHwidService.GetOrCreate(),
                    Device = new AlsatroDeviceInfo
                    {
                        Os = DevicePlatform.Os,
                        OsMajor = DevicePlatform.OsMajor,
                        Model = DevicePlatform.Model,
                    },
                };

                var response = await api.LinkStartAsync(request, token).ConfigureAwait(false);
                return await PersistAndResolveAsync(response, token).ConfigureAwait(false);
            },
            ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Clears only the stored tokens and leaves the settings store with the API URL untouched.
    /// </summary>
    public Task ClearAsync() => _store.ClearAsync();

    private async Task<AuthSessionResult> PersistAndResolveAsync(
        AlsatroLinkStartResponse response,
        CancellationToken ct)
    {
        // The previous session is read before it is overwritten so that its PendingOrderId
        // survives; with no previous session it becomes null.
        var existing = await _store.LoadAsync(ct).ConfigureAwait(false);
        var session = new AlsatroAuthSession
        {
            AccessToken = response.AccessToken,
            RefreshToken = response.RefreshToken,
            PendingOrderId = existing?.PendingOrderId,
            SavedAtUtc = DateTime.UtcNow,
        };

        await _store.SaveAsync(session, ct).ConfigureAwait(false);
        return new AuthSessionResult(session, response.Me);
    }
}
