/*
 * A client for the hub's HTTP API, built on a single HttpClient. Each public method builds an
 * HttpRequestMessage against a path relative to the base address and, where needed, adds a JSON
 * body serialized through the source-generated AlsatroJsonContext. It adds the bearer token if one
 * is given and the device identity headers on every request, then hands the message to one of
 * three private senders. SendCheckedAsync ignores a success body, SendForStringAsync returns the
 * raw body, and SendJsonAsync deserializes that body. Any non-success status becomes an
 * AlsatroApiException built by CreateApiException from the body's "error" and "detail" fields. The
 * two-token GetMeAsync overload adds a single refresh-and-retry round on 401.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using GarteRio.App.Models;
using JsonSourceGeneration;

namespace GarteRio.App.Services;

public sealed partial class AlsatroApiClient
{
    /// <summary>
    /// Created once in the constructor and reused for every request of this instance; it carries
    /// the base address, the timeout and the User-Agent default header.
    /// </summary>
    private readonly HttpClient _http;

    public AlsatroApiClient(string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new ArgumentException($"BaseUrl не задан в {AlsatroEndpoints.ConfigFileDescription}", nameof(baseUrl));
        }

        _http = new HttpClient(AlsatroHttp.CreateDirectHandler())
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(20)
        };
        // Default headers go on every request sent through this client; TryAddWithoutValidation
        // stores the value as given rather than parsing it into product tokens.
        _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", AlsatroAudit.UserAgent);
    }

    public async Task<AlsatroLinkStartResponse> LinkStartAsync(AlsatroLinkStartRequest request, CancellationToken ct)
    {
        // The request object is serialized as passed in, using the generated type info for that
        // type.
        var body = JsonSerializer.Serialize(request, Json.AlsatroLinkStartRequest);

        using var message = new HttpRequestMessage(HttpMethod.Post, "hub/link/start")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };

        AddDeviceIdentity(message);
        return await SendJsonAsync(message, Json.AlsatroLinkStartResponse, ct);
    }

    /// <summary>
    /// Answers with the same response type as LinkStartAsync, so both sign-in paths produce the
    /// same result shape for the caller.
    /// </summary>
    public async Task<AlsatroLinkStartResponse> LoginAsync(string login, string password, CancellationToken ct)
    {
        var body = JsonSerializer.Serialize(new LoginRequest
        {
            Login = login,
            Password = password
        }, Json.LoginApiRequest);

        using var request = new HttpRequestMessage(HttpMethod.Post, "hub/login")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };

        AddDeviceIdentity(request);
        return await SendJsonAsync(request, Json.AlsatroLinkStartResponse, ct);
    }

    /// <summary>
    /// Sends no Authorization header; the refresh token travels only in the JSON body.
    /// </summary>
    public async Task<(string AccessToken, string RefreshToken)> RefreshAsync(string refreshToken, CancellationToken ct)
    {
        var body = JsonSerializer.Serialize(new RefreshTokenRequest
        {
            RefreshToken = refreshToken
        }, Json.RefreshApiRequest);

        using var request = new HttpRequestMessage(HttpMethod.Post, "hub/refresh")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };

        AddDeviceIdentity(request);
        // The body is read as a string and parsed by hand rather than through a DTO. A missing
        // "access_token" or "refresh_token" property makes GetProperty throw KeyNotFoundException,
        // and a body that is not JSON makes Parse throw JsonException; neither is an
        // AlsatroApiException.
        var json = await SendForStringAsync(request, ct);
        using var document = JsonDocument.Parse(json);
        // A JSON null value for either token comes back as an empty string, not null.
        var accessToken = document.RootElement.GetProperty("access_token").GetString() ?? string.Empty;
        var nextRefreshToken = document.RootElement.GetProperty("refresh_token").GetString() ?? string.Empty;
        return (accessToken, nextRefreshToken);
    }

    /// <summary>
    /// Makes one attempt with no retry; a 401 reaches the caller as an AlsatroApiException with
    /// StatusCode 401.
    /// </summary>
    public async Task<AlsatroMeDto> GetMeAsync(string accessToken, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "hub/me");
        AddAuthorization(request, accessToken);
        AddDeviceIdentity(request);
        return await SendJsonAsync(request, Json.AlsatroMeDto, ct);
    }

    /// <summary>
    /// On a 401 the refresh token is spent once for a new pair and the call is retried once with
    /// it; the new pair is returned so the caller can save it. A second 401 reaches the caller.
    /// </summary>
    public async Task<(AlsatroMeDto Me, (string Access, string Refresh)? Refreshed)> GetMeAsync(
        string accessToken,
        string refreshToken,
        CancellationToken ct)
    {
        try
        {
            // A null second element tells the caller that no refresh happened and its stored pair
            // is still current.
            return (await GetMeAsync(accessToken, ct), null);
        }
        catch (AlsatroApiException ex) when (ex.StatusCode == (int)HttpStatusCode.Unauthorized)
        {
            // Only a 401 passes the exception filter; other statuses propagate unchanged. If the
            // refresh call itself fails, its exception propagates and no retry is made.
            var refreshed = await RefreshAsync(refreshToken, ct);
            return (await GetMeAsync(refreshed.AccessToken, ct), refreshed);
        }
    }

    /// <summary>
    /// Ends the session on the server; both tokens of the pair stop working.
    /// </summary>
    public async Task LogoutAsync(string accessToken, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "hub/logout");
        AddAuthorization(request, accessToken);
        AddDeviceIdentity(request);
        await SendCheckedAsync(request, ct);
    }

    /// <summary>
    /// Sends no Authorization header, so the tariff list can be fetched before sign-in.
    /// </summary>
    public async Task<IReadOnlyList<AlsatroTariffDto>> GetTariffsAsync(CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "hub/tariffs");
        AddDeviceIdentity(request);
        var list = await SendJsonAsync(request, Json.ListAlsatroTariffDto, ct);
        // A JSON "null" body yields null from SendJsonAsync, which is turned into an empty
        // collection here.
        return list ?? [];
    }

    public async Task<AlsatroCheckoutResponse> CreateCheckoutAsync(string accessToken, string tariff, CancellationToken ct)
    {
        var body = JsonSerializer.Serialize(new TariffRequest { Tariff = tariff },
            Json.CheckoutApiRequest);
        using var request = new HttpRequestMessage(HttpMethod.Post, "hub/payments/checkout")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        AddAuthorization(request, accessToken);
        AddDeviceIdentity(request);
        return await SendJsonAsync(request, Json.AlsatroCheckoutResponse, ct);
    }

    public async Task<AlsatroPaymentOrderDto> GetOrderStatusAsync(string accessToken, Guid orderId, CancellationToken ct)
    {
        // The Guid is formatted with its default form, 32 hex digits in 8-4-4-4-12 groups, as one
        // path segment.
        using var request = new HttpRequestMessage(HttpMethod.Get, $"hub/payments/orders/{orderId}");
        AddAuthorization(request, accessToken);
        AddDeviceIdentity(request);
        return await SendJsonAsync(request, Json.AlsatroPaymentOrderDto, ct);
    }

    public async Task<AlsatroSubscriptionResponse> GetSubscriptionAsync(string accessToken, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "hub/subscription");
        AddAuthorization(request, accessToken);
        AddDeviceIdentity(request);
        return await SendJsonAsync(request, Json.AlsatroSubscriptionResponse, ct);
    }

    public async Task<IReadOnlyList<AlsatroSupportTicketDto>> ListSupportTicketsAsync(string accessToken, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "hub/support/tickets");
        AddAuthorization(request, accessToken);
        AddDeviceIdentity(request);
        return await SendJsonAsync(request, Json.ListAlsatroSupportTicketDto, ct);
    }

    public async Task<AlsatroSupportTicketDto> CreateSupportTicketAsync(
        string accessToken,
        CreateSupportTicketRequest request,
        CancellationToken ct)
    {
        var body = JsonSerializer.Serialize(request, Json.CreateSupportTicketRequest);
        using var message = new HttpRequestMessage(HttpMethod.Post, "hub/support/tickets")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        AddAuthorization(message, accessToken);
        AddDeviceIdentity(message);
        return await SendJsonAsync(message, Json.AlsatroSupportTicketDto, ct);
    }

    public async Task<IReadOnlyList<AlsatroSupportMessageDto>> GetSupportMessagesAsync(
        string accessToken,
        Guid ticketId,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"hub/support/{ticketId}/messages");
        AddAuthorization(request, accessToken);
        AddDeviceIdentity(request);
        return await SendJsonAsync(request, Json.ListAlsatroSupportMessageDto, ct);
    }

    public async Task<AlsatroSupportMessageDto> ReplySupportTicketAsync(
        string accessToken,
        Guid ticketId,
        ReplySupportRequest request,
        CancellationToken ct)
    {
        var body = JsonSerializer.Serialize(request, Json.ReplySupportRequest);
        using var message = new HttpRequestMessage(HttpMethod.Post, $"hub/support/{ticketId}/messages")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        AddAuthorization(message, accessToken);
        AddDeviceIdentity(message);
        return await SendJsonAsync(message, Json.AlsatroSupportMessageDto, ct);
    }

    public async Task<AlsatroSupportMessageDto> SendSupportLogsAsync(
        string accessToken,
        Guid ticketId,
        string logs,
        CancellationToken ct)
    {
        // Reuses the reply request type with only Logs set and posts it to the "logs" path rather
        // than "messages".
        var request = new ReplySupportRequest { Logs = logs };
        var body = JsonSerializer.Serialize(request, Json.ReplySupportRequest);
        using var message = new HttpRequestMessage(HttpMethod.Post, $"hub/support/{ticketId}/logs")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        AddAuthorization(message, accessToken);
        AddDeviceIdentity(message);
        return await SendJsonAsync(message, Json.AlsatroSupportMessageDto, ct);
    }

    public async Task<AlsatroSupportTicketDto> CloseSupportTicketAsync(string accessToken, Guid ticketId, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"hub/support/{ticketId}/close");
        AddAuthorization(request, accessToken);
        AddDeviceIdentity(request);
        return await SendJsonAsync(request, Json.AlsatroSupportTicketDto, ct);
    }

    public async Task<int> GetSupportUnreadCountAsync(string accessToken, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "hub/support/unread-count");
        AddAuthorization(request, accessToken);
        AddDeviceIdentity(request);
        var dto = await SendJsonAsync(request, Json.AlsatroUnreadCountDto, ct);
        // Only the count is taken from the response DTO.
        return dto.Count;
    }

    public async Task RequestPasswordResetAsync(string accessToken, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "hub/password/request-reset");
        AddAuthorization(request, accessToken);
        AddDeviceIdentity(request);
        await SendCheckedAsync(request, ct);
    }

    public async Task ChangeEmailAsync(string accessToken, string newEmail, string password, CancellationToken ct)
    {
        var body = JsonSerializer.Serialize(new EmailChangeRequest
        {
            NewEmail = newEmail,
            Password = password
        }, Json.ChangeEmailApiRequest);

        using var request = new HttpRequestMessage(HttpMethod.Post, "hub/me/email")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };

        AddAuthorization(request, accessToken);
        AddDeviceIdentity(request);
        await SendCheckedAsync(request, ct);
    }

    public async Task UpdateNicknameAsync(string accessToken, string nickname, CancellationToken ct)
    {
        var body = JsonSerializer.Serialize(new NicknameRequest
        {
            Nickname = nickname
        }, Json.UpdateNicknameApiRequest);

        using var request = new HttpRequestMessage(HttpMethod.Post, "hub/me/nickname")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };

        AddAuthorization(request, accessToken);
        AddDeviceIdentity(request);
        await SendCheckedAsync(request, ct);
    }

    public async Task DeleteAccountAsync(string accessToken, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, "hub/me");
        AddAuthorization(request, accessToken);
        AddDeviceIdentity(request);
        await SendCheckedAsync(request, ct);
    }

    /// <summary>
    /// Runs without an access token; the address is the only input.
    /// </summary>
    public async Task ResendVerificationAsync(string email, CancellationToken ct)
    {
        var body = JsonSerializer.Serialize(new EmailRequest
        {
            Email = email
        }, Json.ResendVerificationApiRequest);

        using var request = new HttpRequestMessage(HttpMethod.Post, "hub/resend-verification")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };

        AddDeviceIdentity(request);
        await SendCheckedAsync(request, ct);
    }

    public async Task<IReadOnlyList<AlsatroNotificationDto>> ListNotificationsAsync(
        string accessToken,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "hub/notifications");
        AddAuthorization(request, accessToken);
        AddDeviceIdentity(request);
        var list = await SendJsonAsync(request, Json.ListAlsatroNotificationDto, ct);
        return list ?? [];
    }

    public async Task DismissNotificationAsync(string accessToken, Guid id, CancellationToken ct)
    {
        // id.ToString() gives the same default Guid form used by the interpolated paths above.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"hub/notifications/{id.ToString()}/dismiss");
        AddAuthorization(request, accessToken);
        AddDeviceIdentity(request);
        await SendCheckedAsync(request, ct);
    }

    /// <summary>
    /// For calls whose success response has no content to read; any non-success status becomes a
    /// AlsatroApiException.
    /// </summary>
    private async Task SendCheckedAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The using disposes the response whether it succeeds or throws. On success the body is
        // never read.
        using var response = await _http.SendAsync(request, ct);
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The error body is read only to build the exception message.
        var body = await response.Content.ReadAsStringAsync(ct);
        throw CreateApiException(response.StatusCode, body);
    }

    private async Task<string> SendForStringAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read before the status check, so an error response's content is still
        // available to CreateApiException.
        using var response = await _http.SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            throw CreateApiException(response.StatusCode, body);
        }

        return body;
    }

    /// <summary>
    /// A JSON "null" body comes back as null, which the list calls turn into an empty list.
    /// </summary>
    private async Task<T> SendJsonAsync<T>(HttpRequestMessage request, JsonTypeInfo<T> typeInfo, CancellationToken ct)
    {
        var body = await SendForStringAsync(request, ct);
        // A body whose JSON does not match the target type makes Deserialize throw JsonException,
        // which propagates rather than becoming an AlsatroApiException.
        return JsonSerializer.Deserialize(body, typeInfo)!;
    }

    /// <summary>
    /// A single static instance of the generated context serves all requests; its type-info
    /// properties replace reflection-based serialization.
    /// </summary>
    private static readonly AlsatroJsonContext Json = AlsatroJsonContext.Default;

    /// <summary>
    /// Builds the exception message from the response body. With {"error":"Bad tariff"} the message
    /// is "Bad tariff". With {"detail":"Token expired"} the detail contains a space and is promoted
    /// to the message. With {"detail":"not_found"} it is not promoted, so the message falls back to
    /// the HTTP status text and "not_found" is kept only as the detail.
    /// </summary>
    private static AlsatroApiException CreateApiException(HttpStatusCode statusCode, string body)
    {
        string? error = null;
        string? detail = null;
        // Any parse failure is swallowed and the fallback message is used instead. This covers an
        // HTML or empty body, a root that is an array (TryGetProperty throws), or an "error" value
        // that is a number (GetString throws).
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("error", out var errorElement))
            {
                error = errorElement.GetString();
            }

            if (document.RootElement.TryGetProperty("detail", out var detailElement))
            {
                detail = detailElement.GetString();
                // Only a detail that looks like a sentence replaces a missing or blank error.
                // Single-token codes stay out of the message but still travel in the detail.
                if (string.IsNullOrWhiteSpace(error) && detail is not null && detail.Contains(' '))
                {
                    error = detail;
                }
            }
        }
        catch
        {
        }

        // Falls back to a message carrying the numeric status, e.g. 502 gives "Alsatro API вернул
        // HTTP 502", so the exception text is never null.
        error ??= $"Alsatro API вернул HTTP {(int)statusCode}";
        // The status is passed as its integer value, which is what the 401 filter in GetMeAsync
        // compares against. An "error" of "" stays "", because ??= replaces only null.
        return new AlsatroApiException(error, (int)statusCode, detail);
    }

    private static void AddAuthorization(HttpRequestMessage request, string accessToken)
    {
        // A null, empty or whitespace token adds no header, so the request goes out
        // unauthenticated and the server decides the outcome.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
    }

    private static void AddDeviceIdentity(HttpRequestMessage request)
    {
        // The device id is fetched on each request and sent under two header names with the same
        // value.
        var hwid = DeviceHwidService.GetOrCreate();
        // TryAddWithoutValidation reports failure by returning false, not by throwing, so a header
        // that cannot be added is simply missing from the request.
        request.Headers.TryAddWithoutValidation("X-Alsatro-Device-Id", hwid);
        request.Headers.TryAddWithoutValidation("X-HWID", hwid);
        request.Headers.TryAddWithoutValidation("X-Device-OS", DevicePlatform.Os);
        request.Headers.TryAddWithoutValidation("X-OS-Major", DevicePlatform.OsMajor.ToString());
        request.Headers.TryAddWithoutValidation("X-Device-Model", DevicePlatform.Model);
    }
}
