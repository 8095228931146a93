/*
 * Integration tests that drive AlsatroApiClient against a real server process that
 * AlsatroServerFixture starts once and shares across the whole class. Each test first makes its
 * own account with SignUpAsync: it registers through the panel endpoint with the fixture's Admin
 * client, then signs in through the client under test. Because the server is shared, tests never
 * rely on global state and pick their own records by id. The fixture's Admin helpers do the
 * operator-side steps a test needs between client calls, such as marking an order paid, moving the
 * server clock, issuing a link code or reading the mail log.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GarteRio.App.Models;
using GarteRio.App.Services;
using GarteRio.Text;
using JsonSourceGeneration;
using Xunit;

namespace GarteRio.Tests;

/// <summary>
/// xUnit builds one fixture for every test in this class and disposes it after the last one, so all
/// tests talk to the same server process.
/// </summary>
public class AccountTests : IClassFixture<AlsatroServerFixture>
{
    private const string Password = "secret-1";
    private readonly AlsatroServerFixture server;
    private readonly AlsatroApiClient api;

    public AccountTests(AlsatroServerFixture server)
    {
        this.server = server;
        // The fixture's URL is passed through ApiDefaults.ResolveBaseUrl rather than used raw, so
        // the client is built the way its own resolver shapes a base address.
        api = new AlsatroApiClient(ApiDefaults.ResolveBaseUrl(server.BaseUrl));
    }

    [Fact]
    public async Task SignInWithLoginAndPasswordOpensTheAccount()
    {
        // The session from LoginAsync already carries a Me record; the separate GetMeAsync call
        // checks that the returned access token really opens the same account.
        var (email, session) = await SignUpAsync();

        var me = await api.GetMeAsync(session.AccessToken, default);

        Assert.Equal(email, session.Me!.Email);
        Assert.Equal(session.Me.UserId, me.UserId);
    }

    [Fact]
    public async Task ApiErrorsBecomeAlsatroApiExceptionsWithStatusAndCode()
    {
        var (email, _) = await SignUpAsync();

        var error = await Assert.ThrowsAsync<AlsatroApiException>(() => api.LoginAsync(email, "wrong-password", default));

        // Both values come from the server's error reply, so a wrong password must surface as this
        // exception type rather than as a plain HTTP failure.
        Assert.Equal(401, error.StatusCode);
        Assert.Equal("invalid_credentials", error.Code);
    }

    [Fact]
    public async Task ThisPcIsLinkedWithACodeFromThePanelOnce()
    {
        var (email, session) = await SignUpAsync();
        // The panel issues the code for the signed-in user. Before sending it is lowercased and a
        // dash is put after its fourth character, so Normalize must undo both: a code ABCDEFGH is
        // sent in as abcd-efgh.
        var code = await server.LinkCodeAsync(session.AccessToken);
        var request = new AlsatroLinkStartRequest
        {
            Code = LinkCodeNormalizer.Normalize(code.ToLowerInvariant().Insert(4, "-")),
            Hwid = DeviceHwidService.GetOrCreate(),
            Device = new AlsatroDeviceInfo { Os = DevicePlatform.Os, OsMajor = DevicePlatform.OsMajor, Model = DevicePlatform.Model },
        };

        var linked = await api.LinkStartAsync(request, default);

        Assert.Equal(email, linked.Me!.Email);
        Assert.Equal(email, (await api.GetMeAsync(linked.AccessToken, default)).Email);
        // Reusing the identical request is answered with 400, so a link code works only once.
        Assert.Equal(400, (await Assert.ThrowsAsync<AlsatroApiException>(() => api.LinkStartAsync(request, default))).StatusCode);
    }

    [Fact]
    public async Task AnExpiredAccessTokenIsRefreshedOnceAndTheNewPairReturned()
    {
        var (email, session) = await SignUpAsync();
        // Moves the server's clock 16 minutes ahead so the access token from sign-up counts as
        // expired on the next call.
        await server.AdvanceClockAsync(TimeSpan.FromMinutes(16));

        // This overload also takes the refresh token and returns the new pair in Refreshed when it
        // had to refresh on the way.
        var (me, refreshed) = await api.GetMeAsync(session.AccessToken, session.RefreshToken, default);

        Assert.Equal(email, me.Email);
        Assert.NotNull(refreshed);
        // The fresh access token is still valid, so no refresh happens and Refreshed comes back
        // null.
        Assert.Null((await api.GetMeAsync(refreshed.Value.Access, refreshed.Value.Refresh, default)).Refreshed);
        // The old pair is spent: its refresh is refused and nothing is retried again.
        var spent = await Assert.ThrowsAsync<AlsatroApiException>(() => api.GetMeAsync(session.AccessToken, session.RefreshToken, default));
        Assert.Equal(401, spent.StatusCode);
    }

    [Fact]
    public async Task ACheckoutStaysUnpaidUntilMarkedPaidThenTheAccountHasTheTariff()
    {
        var (_, session) = await SignUpAsync();
        // The tariff id returned by StringTable.gys() must be listed and purchasable before a
        // checkout for it can be made.
        Assert.Contains(await api.GetTariffsAsync(default), t => t.Id == StringTable.gys() && t.Purchasable);

        var checkout = await api.CreateCheckoutAsync(session.AccessToken, StringTable.gys(), default);
        var order = await api.GetOrderStatusAsync(session.AccessToken, checkout.OrderId, default);
        var me = await api.GetMeAsync(session.AccessToken, default);

        // Before payment the order status differs from StringTable.kaa() (compared ignoring case),
        // no entitlement is on and there is no expiry date.
        Assert.NotEqual(StringTable.kaa(), order.Status, StringComparer.OrdinalIgnoreCase);
        Assert.False(me.Entitlements.Vpn || me.Entitlements.Dpi);
        Assert.Null(me.ExpiresAtUtc);

        // Payment is simulated on the operator side; the client only sees its effect through the
        // next status and account reads.
        await server.MarkPaidAsync(checkout.OrderId);
        order = await api.GetOrderStatusAsync(session.AccessToken, checkout.OrderId, default);
        me = await api.GetMeAsync(session.AccessToken, default);

        Assert.Equal(StringTable.kaa(), order.Status, ignoreCase: true);
        Assert.Equal(StringTable.gys(), me.Tariff);
        Assert.True(me.Entitlements.Vpn && me.Entitlements.Dpi && me.Entitlements.Telegram);
        // After payment the account must run for more than 29 more days from now.
        Assert.True(me.ExpiresAtUtc > DateTime.UtcNow.AddDays(29));
    }

    [Fact]
    public async Task TheMobileVpnLinkAndQrComeWithAVpnTariff()
    {
        var (_, session) = await SignUpAsync();
        // With no VPN tariff the subscription endpoint answers 403.
        Assert.Equal(403, (await Assert.ThrowsAsync<AlsatroApiException>(() => api.GetSubscriptionAsync(session.AccessToken, default))).StatusCode);
        await server.MarkPaidAsync((await api.CreateCheckoutAsync(session.AccessToken, StringTable.gys(), default)).OrderId);

        var subscription = await api.GetSubscriptionAsync(session.AccessToken, default);

        Assert.Equal(StringTable.SubscriptionTypeVless(), subscription.Type);
        // Fetching the subscription URL directly must return exactly the base64 content the API
        // reported.
        Assert.Equal(subscription.ContentBase64, await server.Admin.GetStringAsync(subscription.Url));
        // The decoded QR image must start with the four-byte PNG file signature.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, Convert.FromBase64String(subscription.QrPngBase64!)[..4]);
    }

    [Fact]
    public async Task SupportTicketsRunThroughTheSupportService()
    {
        var (_, session) = await SignUpAsync();
        // The token provider ignores its argument and always hands back this session's access
        // token.
        var support = new SupportApiService(server.BaseUrl, _ => Task.FromResult(session.AccessToken));

        var ticket = await support.CreateTicketAsync(new CreateSupportTicketRequest { Subject = "VPN", Body = "Не подключается", Logs = "log 1" }, default);
        Assert.Equal(ticket.Id, Assert.Single(await support.ListTicketsAsync(default)).Id);
        await server.PostAsync($"admin/support/{ticket.Id}/reply", new ReplySupportRequest { Body = "Пришлите логи" }, AlsatroJsonContext.Default.ReplySupportRequest);
        // One operator reply leaves one unread message for the user.
        Assert.Equal(1, await support.GetUnreadCountAsync(default));

        var messages = await support.GetMessagesAsync(ticket.Id, default);
        // Messages come back oldest first: the user's own message, then the operator's reply.
        // Reading them resets the unread count to zero.
        Assert.Equal([false, true], messages.Select(m => m.IsFromAdmin));
        Assert.True(messages[0].HasLogs);
        Assert.Equal(0, await support.GetUnreadCountAsync(default));

        Assert.Equal("Спасибо", (await support.ReplyAsync(ticket.Id, new ReplySupportRequest { Body = "Спасибо" }, default)).Body);
        await support.SendLogsAsync(ticket.Id, "log 2", default);
        // The logs sent afterwards arrive as a new message, which is the last one in the list.
        Assert.True((await support.GetMessagesAsync(ticket.Id, default))[^1].HasLogs);
        Assert.Equal("closed", (await support.CloseTicketAsync(ticket.Id, default)).Status);
    }

    [Fact]
    public async Task MandatoryNoticesAreReadWithTheirOwnFieldsAndDismissed()
    {
        var (_, session) = await SignUpAsync();
        // The one-type PostAsync overload sends and reads back the same DTO, so posted carries the
        // id the server assigned.
        var posted = await server.PostAsync("admin/notifications",
            new AlsatroNotificationDto { Title = "Работы", Body = "Сервер обновляется", Kind = "info", IsMandatory = true },
            AlsatroJsonContext.Default.AlsatroNotificationDto);

        // Notices posted by other tests on the shared server may also be listed, so this one is
        // picked by its id.
        var notice = Assert.Single(await api.ListNotificationsAsync(session.AccessToken, default), n => n.Id == posted.Id);
        Assert.Equal(("Работы", "Сервер обновляется", true), (notice.Title, notice.Body, notice.IsMandatory));

        await api.DismissNotificationAsync(session.AccessToken, notice.Id, default);
        Assert.DoesNotContain(await api.ListNotificationsAsync(session.AccessToken, default), n => n.Id == posted.Id);
    }

    [Fact]
    public async Task TheAccountCabinetChangesEmailAndNicknameAndSendsMails()
    {
        var (email, session) = await SignUpAsync();
        var newEmail = "new-" + email;
        // A wrong password on an email change is refused with 403, not 401: the session itself is
        // still valid.
        Assert.Equal(403, (await Assert.ThrowsAsync<AlsatroApiException>(() =>
            api.ChangeEmailAsync(session.AccessToken, newEmail, "wrong-password", default))).StatusCode);

        await api.ChangeEmailAsync(session.AccessToken, newEmail, Password, default);
        await api.UpdateNicknameAsync(session.AccessToken, "Гарт", default);
        await api.RequestPasswordResetAsync(session.AccessToken, default);
        await api.ResendVerificationAsync(newEmail, default);

        var me = await api.GetMeAsync(session.AccessToken, default);
        Assert.Equal((newEmail, "Гарт", false), (me.Email, me.Nickname, me.EmailVerified));
        // The sign-up mail went to the old address, so the new address's log shows only the mails
        // sent after the change, in the order they were requested.
        Assert.Equal(["verification", "password-reset", "verification"], await server.MailKindsAsync(newEmail));
    }

    [Fact]
    public async Task SignOutEndsBothTokensOfTheSession()
    {
        var (_, session) = await SignUpAsync();

        await api.LogoutAsync(session.AccessToken);

        Assert.Equal(401, (await Assert.ThrowsAsync<AlsatroApiException>(() => api.GetMeAsync(session.AccessToken, default))).StatusCode);
        // After logout the refresh token is refused too, so the session cannot be revived.
        Assert.Equal(401, (await Assert.ThrowsAsync<AlsatroApiException>(() => api.RefreshAsync(session.RefreshToken, default))).StatusCode);
    }

    /// <summary>A fresh account on the web panel, then signed in through the client.</summary>
    private async Task<(string Email, AlsatroLinkStartResponse Session)> SignUpAsync()
    {
        // The GUID's N format gives 32 hex digits with no dashes, so each call makes an address no
        // other test has used.
        var email = $"{Guid.NewGuid():N}@test.local";
        // Uses the two-type PostAsync overload: the login DTO goes out and an AlsatroMeDto is read
        // back.
        await server.PostAsync("panel/register", new LoginRequest { Login = email, Password = Password },
            AlsatroJsonContext.Default.LoginApiRequest, AlsatroJsonContext.Default.AlsatroMeDto);
        return (email, await api.LoginAsync(email, Password, default));
    }
}

/// <summary>Runs stubs/AlsatroServer as a child process on a free loopback port.</summary>
public sealed class AlsatroServerFixture : IDisposable
{
    private readonly Process process;

    public AlsatroServerFixture()
    {
        // The server DLL path comes from an assembly metadata entry keyed "AlsatroServerDll";
        // Single throws when that entry is missing or appears twice.
        var dll = typeof(AlsatroServerFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "AlsatroServerDll").Value!;
        // Continuations run asynchronously so that completing the task does not run waiting code
        // on the process output reader's thread.
        var listening = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // DOTNET_HOST_PATH is used when it is set, otherwise "dotnet" is looked up on the path.
        // Port 0 lets the system choose a free loopback port.
        process = new Process
        {
            StartInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                ArgumentList = { dll, "--urls", "http://127.0.0.1:0" },
                RedirectStandardOutput = true,
            },
        };
        process.OutputDataReceived += (_, e) =>
        {
            // The chosen port is only known from the server's startup log line. TrySetResult keeps
            // the first match and ignores later ones.
            var match = Regex.Match(e.Data ?? "", @"Now listening on: (http://127\.0\.0\.1:\d+)");
            if (match.Success)
                listening.TrySetResult(match.Groups[1].Value);
        };
        process.Start();
        // Output reading starts only after Start; the handler must be attached before this call so
        // no line is missed.
        process.BeginOutputReadLine();
        // Blocks the constructor until the server reports its address; WaitAsync throws a
        // TimeoutException if that takes more than 60 seconds.
        BaseUrl = listening.Task.WaitAsync(TimeSpan.FromSeconds(60)).GetAwaiter().GetResult();
        // The trailing slash makes relative paths such as "admin/clock" append to the base address
        // instead of replacing its last segment.
        Admin = new HttpClient { BaseAddress = new Uri(BaseUrl + "/") };
    }

    public string BaseUrl { get; }

    /// <summary>The panel and operator side, which the app itself never calls.</summary>
    public HttpClient Admin { get; }

    public Task<T> PostAsync<T>(string path, T body, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo) =>
        PostAsync(path, body, typeInfo, typeInfo);

    public async Task<TResult> PostAsync<T, TResult>(string path, T body,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo, System.Text.Json.Serialization.Metadata.JsonTypeInfo<TResult> resultInfo)
    {
        using var response = await Admin.PostAsync(path, new StringContent(JsonSerializer.Serialize(body, typeInfo), Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
        // A non-success status has already thrown at the line above, so only a successful body is
        // deserialized here.
        return JsonSerializer.Deserialize(await response.Content.ReadAsStringAsync(), resultInfo)!;
    }

    public async Task<string> LinkCodeAsync(string accessToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "panel/link-code");
        // The link code is issued to the account behind this bearer token.
        request.Headers.Authorization = new("Bearer", accessToken);
        using var response = await Admin.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("code").GetString()!;
    }

    public async Task MarkPaidAsync(Guid orderId) =>
        (await Admin.PostAsync($"admin/orders/{orderId}/paid", null)).EnsureSuccessStatusCode();

    public async Task AdvanceClockAsync(TimeSpan by) =>
        (await Admin.PostAsync($"admin/clock?advanceSeconds={(int)by.TotalSeconds}", null)).EnsureSuccessStatusCode();

    public async Task<string[]> MailKindsAsync(string to) =>
        JsonDocument.Parse(await Admin.GetStringAsync($"admin/mail?to={Uri.EscapeDataString(to)}")).RootElement
            .EnumerateArray().Select(m => m.GetProperty("kind").GetString()!).ToArray();

    public void Dispose()
    {
        Admin.Dispose();
        // Killing the child process is what frees its port when the test class ends.
        process.Kill();
        process.Dispose();
    }
}
