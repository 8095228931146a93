/*
 * Gives the app one async method per support-ticket operation, each a single request to the
 * Alsatro API. Every method builds a new AlsatroApiClient from the stored base URL, awaits the
 * token delegate, then passes the token, its own arguments and the cancellation token to the
 * matching client call. The two readonly fields set in the constructor are the only shared state,
 * so calls don't depend on each other's order.
 */
using GarteRio.App.Models;

namespace GarteRio.App.Services;

/// <summary>
/// Thin wrapper over AlsatroApiClient: each public call fetches a token through the supplied
/// delegate and builds a fresh client for that one request, so no client or token is held between
/// calls.
/// </summary>
public sealed class SupportApiService
{
    /// <summary>
    /// Set once from ApiDefaults.ResolveBaseUrl, and every client is built from it.
    /// </summary>
    private readonly string _baseUrl;
    /// <summary>
    /// Called with the caller's cancellation token, and the string it returns is sent as the token
    /// on each request.
    /// </summary>
    private readonly Func<CancellationToken, Task<string>> _getAccessTokenAsync;

    public SupportApiService(string baseUrl, Func<CancellationToken, Task<string>> getAccessTokenAsync)
    {
        _baseUrl = ApiDefaults.ResolveBaseUrl(baseUrl);
        _getAccessTokenAsync = getAccessTokenAsync;
    }

    private async Task<AlsatroApiClient> CreateApiClientAsync(CancellationToken ct)
    {
        // The delegate is awaited here and its result dropped, so with GetTokenAsync it runs twice
        // per public call; an exception or cancellation from it ends the call before a client is
        // created.
        _ = await _getAccessTokenAsync(ct).ConfigureAwait(false);
        return new AlsatroApiClient(_baseUrl);
    }

    private Task<string> GetTokenAsync(CancellationToken ct) => _getAccessTokenAsync(ct);

    /// <summary>
    /// ConfigureAwait(false) on each await, here and below, lets continuations resume without the
    /// captured synchronization context.
    /// </summary>
    public async Task<IReadOnlyList<AlsatroSupportTicketDto>> ListTicketsAsync(CancellationToken ct)
    {
        var api = await CreateApiClientAsync(ct).ConfigureAwait(false);
        var token = await GetTokenAsync(ct).ConfigureAwait(false);
        return await api.ListSupportTicketsAsync(token, ct).ConfigureAwait(false);
    }

    public async Task<AlsatroSupportTicketDto> CreateTicketAsync(CreateSupportTicketRequest request, CancellationToken ct)
    {
        var api = await CreateApiClientAsync(ct).ConfigureAwait(false);
        var token = await GetTokenAsync(ct).ConfigureAwait(false);
        return await api.CreateSupportTicketAsync(token, request, ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<AlsatroSupportMessageDto>> GetMessagesAsync(Guid ticketId, CancellationToken ct)
    {
        var api = await CreateApiClientAsync(ct).ConfigureAwait(false);
        var token = await GetTokenAsync(ct).ConfigureAwait(false);
        return await api.GetSupportMessagesAsync(token, ticketId, ct).ConfigureAwait(false);
    }

    public async Task<AlsatroSupportMessageDto> ReplyAsync(Guid ticketId, ReplySupportRequest request, CancellationToken ct)
    {
        var api = await CreateApiClientAsync(ct).ConfigureAwait(false);
        var token = await GetTokenAsync(ct).ConfigureAwait(false);
        return await api.ReplySupportTicketAsync(token, ticketId, request, ct).ConfigureAwait(false);
    }

    public async Task SendLogsAsync(Guid ticketId, string logs, CancellationToken ct)
    {
        var api = await CreateApiClientAsync(ct).ConfigureAwait(false);
        var token = await GetTokenAsync(ct).ConfigureAwait(false);
        // The client's result is discarded, so callers see only completion or an exception.
        _ = await api.SendSupportLogsAsync(token, ticketId, logs, ct).ConfigureAwait(false);
    }

    public async Task<AlsatroSupportTicketDto> CloseTicketAsync(Guid ticketId, CancellationToken ct)
    {
        var api = await CreateApiClientAsync(ct).ConfigureAwait(false);
        var token = await GetTokenAsync(ct).ConfigureAwait(false);
        return await api.CloseSupportTicketAsync(token, ticketId, ct).ConfigureAwait(false);
    }

    public async Task<int> GetUnreadCountAsync(CancellationToken ct)
    {
        var api = await CreateApiClientAsync(ct).ConfigureAwait(false);
        var token = await GetTokenAsync(ct).ConfigureAwait(false);
        return await api.GetSupportUnreadCountAsync(token, ct).ConfigureAwait(false);
    }
}
