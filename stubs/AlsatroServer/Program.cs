// Stand-in for the GarteRio account backend: the server that AlsatroApiClient calls under
// AppSettings.AlsatroApiBaseUrl (paths hub/...). State lives in memory: accounts with passwords,
// device link codes, access and refresh tokens that expire and rotate, tariffs with their
// entitlements, payment orders, support tickets with messages, notices, and the mails it would send.
// Bodies are read and written through the app's own AlsatroJsonContext.
// Billing: an order stays unpaid; only POST admin/orders/{id}/paid (a test's or an operator's own
// call) marks it paid. The panel/ and admin/ paths stand in for the web panel and the operator side.
using System.Security.Cryptography;
using System.Text;
using GarteRio.App.Models;
using GarteRio.Text;
using JsonSourceGeneration;
using QRCoder;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
var app = builder.Build();
var json = AlsatroJsonContext.Default;
var state = new State(builder.Configuration["VlessNode"] ?? "127.0.0.1:443");
state.Register("user@localhost", "password");

// Every account call carries the device identity (X-HWID and the headers beside it).
app.Use(async (ctx, next) =>
{
    if (ctx.Request.Path.StartsWithSegments("/hub") && string.IsNullOrWhiteSpace(ctx.Request.Headers["X-HWID"]))
        await Error(400, "device_required", "Не передан идентификатор устройства").ExecuteAsync(ctx);
    else
        await next();
});

// Sign-in and tokens.
app.MapPost("/hub/login", async (HttpContext ctx) =>
{
    var req = await Read(ctx, json.LoginApiRequest);
    lock (state)
    {
        var account = state.Accounts.Values.FirstOrDefault(a =>
            string.Equals(a.Email, req?.Login?.Trim(), StringComparison.OrdinalIgnoreCase)
            || (a.Nickname != null && a.Nickname == req?.Login?.Trim()));
        if (account is null || !account.PasswordMatches(req!.Password ?? ""))
            return Error(401, "invalid_credentials", "Неверный логин или пароль");
        return SignedIn(ctx, account, ctx.Request.Headers["X-HWID"].ToString());
    }
});

app.MapPost("/hub/link/start", async (HttpContext ctx) =>
{
    var req = await Read(ctx, json.AlsatroLinkStartRequest);
    lock (state)
    {
        var code = (req?.Code ?? "").Trim().ToUpperInvariant();
        if (!state.LinkCodes.Remove(code, out var link) || link.ExpiresAtUtc <= state.Now)
            return Error(400, "invalid_link_code", "Код привязки неверен или истёк");
        return SignedIn(ctx, state.Accounts[link.UserId], req!.Hwid);
    }
});

app.MapPost("/hub/refresh", async (HttpContext ctx) =>
{
    var req = await Read(ctx, json.RefreshApiRequest);
    lock (state)
    {
        var session = state.Sessions.FirstOrDefault(s => s.Refresh == req?.RefreshToken);
        if (session is null || session.RefreshExpiresAtUtc <= state.Now)
            return Error(401, "invalid_refresh_token", "Сессия истекла, войдите снова");
        state.Sessions.Remove(session);
        var next = state.NewSession(session.UserId, session.Hwid);
        return Results.Json(new Dictionary<string, string> { ["access_token"] = next.Access, ["refresh_token"] = next.Refresh });
    }
});

app.MapPost("/hub/logout", (HttpContext ctx) => Authed(ctx, (account, session) =>
{
    state.Sessions.Remove(session);
    return Results.NoContent();
}));

// Account, tariffs and payment.
app.MapGet("/hub/me", (HttpContext ctx) => Authed(ctx, (account, _) => Results.Json(Me(ctx, account), json.AlsatroMeDto)));

app.MapGet("/hub/tariffs", () => Results.Json(state.Plans.Values.Select(p => p.Dto).ToList(), json.ListAlsatroTariffDto));

app.MapPost("/hub/payments/checkout", async (HttpContext ctx) =>
{
    var req = await Read(ctx, json.CheckoutApiRequest);
    return Authed(ctx, (account, _) =>
    {
        if (!state.Plans.TryGetValue(req?.Tariff ?? "", out var plan) || !plan.Dto.Purchasable)
            return Error(400, "unknown_tariff", "Такой тариф нельзя купить");
        var order = new Order(account.Id, new AlsatroPaymentOrderDto
        {
            OrderId = Guid.NewGuid(), Status = "pending", Tariff = plan.Dto.Id,
            TariffDisplay = plan.Dto.DisplayName, AmountRub = plan.Dto.PriceRub,
        });
        state.Orders[order.Dto.OrderId] = order;
        return Results.Json(new AlsatroCheckoutResponse
        {
            OrderId = order.Dto.OrderId, ConfirmationUrl = $"{BaseUrl(ctx)}/pay/{order.Dto.OrderId}",
            AmountRub = order.Dto.AmountRub, Tariff = order.Dto.Tariff, TariffDisplay = order.Dto.TariffDisplay,
        }, json.AlsatroCheckoutResponse);
    });
});

app.MapGet("/hub/payments/orders/{id:guid}", (HttpContext ctx, Guid id) => Authed(ctx, (account, _) =>
    state.Orders.TryGetValue(id, out var order) && order.UserId == account.Id
        ? Results.Json(order.Dto, json.AlsatroPaymentOrderDto)
        : Error(404, "order_not_found", "Заказ не найден")));

app.MapGet("/pay/{id:guid}", (Guid id) =>
{
    lock (state)
        return state.Orders.TryGetValue(id, out var order)
            ? Results.Text($"Заказ {id}: {order.Dto.TariffDisplay}, {order.Dto.AmountRub} ₽, статус {order.Dto.Status}")
            : Results.NotFound();
});

// Mobile VPN subscription: only while the tariff grants VPN.
app.MapGet("/hub/subscription", (HttpContext ctx) => Authed(ctx, (account, _) =>
{
    if (!state.ActivePlan(account).Vpn)
        return Error(403, "vpn_not_in_tariff", "VPN не входит в тариф");
    var url = SubscriptionUrl(ctx, account);
    return Results.Json(new AlsatroSubscriptionResponse
    {
        Type = StringTable.SubscriptionTypeVless(), Url = url, ContentBase64 = state.SubscriptionContent(account),
        QrPngBase64 = Convert.ToBase64String(PngByteQRCodeHelper.GetQRCode(url, QRCodeGenerator.ECCLevel.M, 8)),
    }, json.AlsatroSubscriptionResponse);
}));

app.MapGet("/sub/{token}", (string token) =>
{
    lock (state)
    {
        var account = state.Accounts.Values.FirstOrDefault(a => a.SubscriptionToken == token);
        return account != null && state.ActivePlan(account).Vpn ? Results.Text(state.SubscriptionContent(account)) : Results.NotFound();
    }
});

// Support tickets.
app.MapGet("/hub/support/tickets", (HttpContext ctx) => Authed(ctx, (account, _) =>
    Results.Json(state.Tickets.Values.Where(t => t.UserId == account.Id).OrderByDescending(t => t.Dto.UpdatedAtUtc)
        .Select(t => t.Dto).ToList(), json.ListAlsatroSupportTicketDto)));

app.MapPost("/hub/support/tickets", async (HttpContext ctx) =>
{
    var req = await Read(ctx, json.CreateSupportTicketRequest);
    return Authed(ctx, (account, _) =>
    {
        if (string.IsNullOrWhiteSpace(req?.Subject) || string.IsNullOrWhiteSpace(req.Body))
            return Error(400, "validation", "Укажите тему и текст обращения");
        var ticket = new Ticket(account.Id, new AlsatroSupportTicketDto
        {
            Id = Guid.NewGuid(), Subject = req.Subject.Trim(), Status = "open", CreatedAtUtc = state.Now, UpdatedAtUtc = state.Now,
        });
        state.Tickets[ticket.Dto.Id] = ticket;
        state.AddMessage(ticket, false, req.Body, req.Logs);
        return Results.Json(ticket.Dto, json.AlsatroSupportTicketDto);
    });
});

app.MapGet("/hub/support/unread-count", (HttpContext ctx) => Authed(ctx, (account, _) =>
    Results.Json(new AlsatroUnreadCountDto { Count = state.Tickets.Values.Count(t => t.UserId == account.Id && t.Dto.UserUnread) },
        json.AlsatroUnreadCountDto)));

app.MapGet("/hub/support/{id:guid}/messages", (HttpContext ctx, Guid id) => Authed(ctx, (account, _) =>
{
    if (state.OwnTicket(account, id) is not { } ticket)
        return Error(404, "ticket_not_found", "Обращение не найдено");
    ticket.Dto.UserUnread = false;
    return Results.Json(ticket.Messages, json.ListAlsatroSupportMessageDto);
}));

app.MapPost("/hub/support/{id:guid}/messages", async (HttpContext ctx, Guid id) =>
{
    var req = await Read(ctx, json.ReplySupportRequest);
    return Authed(ctx, (account, _) =>
    {
        if (state.OwnTicket(account, id) is not { } ticket)
            return Error(404, "ticket_not_found", "Обращение не найдено");
        if (ticket.Dto.Status == "closed")
            return Error(409, "ticket_closed", "Обращение закрыто");
        if (string.IsNullOrWhiteSpace(req?.Body) && string.IsNullOrWhiteSpace(req?.Logs))
            return Error(400, "validation", "Пустое сообщение");
        ticket.Dto.Status = "open";
        return Results.Json(state.AddMessage(ticket, false, req!.Body ?? "", req.Logs), json.AlsatroSupportMessageDto);
    });
});

app.MapPost("/hub/support/{id:guid}/logs", async (HttpContext ctx, Guid id) =>
{
    var req = await Read(ctx, json.ReplySupportRequest);
    return Authed(ctx, (account, _) =>
    {
        if (state.OwnTicket(account, id) is not { } ticket)
            return Error(404, "ticket_not_found", "Обращение не найдено");
        if (string.IsNullOrWhiteSpace(req?.Logs))
            return Error(400, "validation", "Логи не переданы");
        ticket.Dto.LogRequested = false;
        return Results.Json(state.AddMessage(ticket, false, req.Body ?? "", req.Logs), json.AlsatroSupportMessageDto);
    });
});

app.MapPost("/hub/support/{id:guid}/close", (HttpContext ctx, Guid id) => Authed(ctx, (account, _) =>
{
    if (state.OwnTicket(account, id) is not { } ticket)
        return Error(404, "ticket_not_found", "Обращение не найдено");
    ticket.Dto.Status = "closed";
    ticket.Dto.UpdatedAtUtc = state.Now;
    return Results.Json(ticket.Dto, json.AlsatroSupportTicketDto);
}));

// Notices.
app.MapGet("/hub/notifications", (HttpContext ctx) => Authed(ctx, (account, _) =>
    Results.Json(state.Notices.Where(n => !n.DismissedBy.Contains(account.Id)).Select(n => n.Dto).ToList(),
        json.ListAlsatroNotificationDto)));

app.MapPost("/hub/notifications/{id:guid}/dismiss", (HttpContext ctx, Guid id) => Authed(ctx, (account, _) =>
{
    if (state.Notices.FirstOrDefault(n => n.Dto.Id == id) is not { } notice)
        return Error(404, "notification_not_found", "Уведомление не найдено");
    notice.DismissedBy.Add(account.Id);
    return Results.NoContent();
}));

// Account cabinet.
app.MapPost("/hub/password/request-reset", (HttpContext ctx) => Authed(ctx, (account, _) =>
{
    state.Mail(account, "password-reset");
    return Results.NoContent();
}));

app.MapPost("/hub/me/email", async (HttpContext ctx) =>
{
    var req = await Read(ctx, json.ChangeEmailApiRequest);
    return Authed(ctx, (account, _) =>
    {
        var email = req?.NewEmail?.Trim() ?? "";
        if (!account.PasswordMatches(req?.Password ?? ""))
            return Error(403, "invalid_password", "Неверный пароль");
        if (!email.Contains('@'))
            return Error(400, "invalid_email", "Неверный адрес почты");
        if (state.Accounts.Values.Any(a => a != account && string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase)))
            return Error(409, "email_taken", "Эта почта уже занята");
        account.Email = email;
        account.EmailVerified = false;
        state.Mail(account, "verification");
        return Results.NoContent();
    });
});

app.MapPost("/hub/me/nickname", async (HttpContext ctx) =>
{
    var req = await Read(ctx, json.UpdateNicknameApiRequest);
    return Authed(ctx, (account, _) =>
    {
        if (string.IsNullOrWhiteSpace(req?.Nickname))
            return Error(400, "validation", "Пустой ник");
        account.Nickname = req.Nickname.Trim();
        return Results.NoContent();
    });
});

app.MapDelete("/hub/me", (HttpContext ctx) => Authed(ctx, (account, _) =>
{
    state.Accounts.Remove(account.Id);
    state.Sessions.RemoveAll(s => s.UserId == account.Id);
    return Results.NoContent();
}));

app.MapPost("/hub/resend-verification", async (HttpContext ctx) =>
{
    var req = await Read(ctx, json.ResendVerificationApiRequest);
    lock (state)
    {
        // Answers alike whether or not the address is known.
        var account = state.Accounts.Values.FirstOrDefault(a => string.Equals(a.Email, req?.Email?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (account is { EmailVerified: false })
            state.Mail(account, "verification");
        return Results.NoContent();
    }
});

// Web panel: sign-up, a link code for a new device, the link from a verification mail.
app.MapPost("/panel/register", async (HttpContext ctx) =>
{
    var req = await Read(ctx, json.LoginApiRequest);
    lock (state)
    {
        var email = req?.Login?.Trim() ?? "";
        if (!email.Contains('@') || (req!.Password ?? "").Length < 6)
            return Error(400, "validation", "Нужны почта и пароль не короче 6 символов");
        if (state.Accounts.Values.Any(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase)))
            return Error(409, "email_taken", "Эта почта уже занята");
        var account = state.Register(email, req.Password!);
        state.Mail(account, "verification");
        return Results.Json(Me(ctx, account), json.AlsatroMeDto, statusCode: 201);
    }
});

app.MapPost("/panel/link-code", (HttpContext ctx) => Authed(ctx, (account, _) =>
{
    var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
    state.LinkCodes[code] = new LinkCode(account.Id, state.Now.AddMinutes(10));
    return Results.Json(new Dictionary<string, string> { ["code"] = code });
}));

app.MapGet("/panel/verify/{token}", (string token) =>
{
    lock (state)
    {
        var mail = state.Outbox.FirstOrDefault(m => m.Kind == "verification" && m.Token == token);
        if (mail is null || !state.Accounts.TryGetValue(mail.UserId, out var account) || account.Email != mail.To)
            return Results.NotFound();
        account.EmailVerified = true;
        return Results.Text("Почта подтверждена");
    }
});

// Operator side, used by tests: mark an order paid, answer a ticket, ask for logs, post a notice,
// read the mails, move the clock.
app.MapPost("/admin/orders/{id:guid}/paid", (Guid id) =>
{
    lock (state)
    {
        if (!state.Orders.TryGetValue(id, out var order))
            return Results.NotFound();
        state.MarkPaid(order);
        return Results.Json(order.Dto, json.AlsatroPaymentOrderDto);
    }
});

app.MapPost("/admin/support/{id:guid}/reply", async (HttpContext ctx, Guid id) =>
{
    var req = await Read(ctx, json.ReplySupportRequest);
    lock (state)
    {
        if (!state.Tickets.TryGetValue(id, out var ticket))
            return Results.NotFound();
        var message = state.AddMessage(ticket, true, req?.Body ?? "", null);
        ticket.Dto.UserUnread = true;
        return Results.Json(message, json.AlsatroSupportMessageDto);
    }
});

app.MapPost("/admin/support/{id:guid}/request-logs", (Guid id) =>
{
    lock (state)
    {
        if (!state.Tickets.TryGetValue(id, out var ticket))
            return Results.NotFound();
        ticket.Dto.LogRequested = true;
        ticket.Dto.UserUnread = true;
        return Results.Json(ticket.Dto, json.AlsatroSupportTicketDto);
    }
});

app.MapPost("/admin/notifications", async (HttpContext ctx) =>
{
    var notice = await Read(ctx, json.AlsatroNotificationDto);
    if (notice is null || string.IsNullOrWhiteSpace(notice.Title))
        return Error(400, "validation", "Нужен заголовок");
    lock (state)
    {
        notice.Id = Guid.NewGuid();
        notice.CreatedAtUtc = state.Now;
        state.Notices.Add(new Notice(notice, []));
        return Results.Json(notice, json.AlsatroNotificationDto);
    }
});

app.MapGet("/admin/mail", (string? to) =>
{
    lock (state)
        return Results.Json(state.Outbox.Where(m => to is null || string.Equals(m.To, to, StringComparison.OrdinalIgnoreCase)).ToList());
});

app.MapPost("/admin/clock", (int advanceSeconds) =>
{
    lock (state)
    {
        state.ClockOffset += TimeSpan.FromSeconds(advanceSeconds);
        return Results.Json(new Dictionary<string, DateTime> { ["now"] = state.Now });
    }
});

app.Run();

static string BaseUrl(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";

static async Task<T?> Read<T>(HttpContext ctx, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo)
{
    try { return await ctx.Request.ReadFromJsonAsync(typeInfo); }
    catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException) { return default; }
}

// The error body the client reads: a readable message and a one-word code.
static IResult Error(int status, string code, string message) =>
    Results.Json(new Dictionary<string, string> { ["error"] = message, ["detail"] = code }, statusCode: status);

IResult Authed(HttpContext ctx, Func<Account, Session, IResult> handler)
{
    var header = ctx.Request.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : "";
    lock (state)
    {
        var session = state.Sessions.FirstOrDefault(s => s.Access == token);
        if (session is null || !state.Accounts.TryGetValue(session.UserId, out var account))
            return Error(401, "unauthorized", "Требуется вход");
        if (session.AccessExpiresAtUtc <= state.Now)
            return Error(401, "token_expired", "Срок действия входа истёк");
        return handler(account, session);
    }
}

IResult SignedIn(HttpContext ctx, Account account, string hwid)
{
    var session = state.NewSession(account.Id, hwid);
    return Results.Json(new AlsatroLinkStartResponse { AccessToken = session.Access, RefreshToken = session.Refresh, Me = Me(ctx, account) },
        json.AlsatroLinkStartResponse);
}

string SubscriptionUrl(HttpContext ctx, Account account) => $"{BaseUrl(ctx)}/sub/{account.SubscriptionToken}";

AlsatroMeDto Me(HttpContext ctx, Account account)
{
    var plan = state.ActivePlan(account);
    return new AlsatroMeDto
    {
        UserId = account.Id.ToString(), Email = account.Email, Nickname = account.Nickname, TelegramId = null,
        Tariff = account.Tariff, TariffDisplay = state.Plans.TryGetValue(account.Tariff, out var p) ? p.Dto.DisplayName : "Без тарифа",
        Plan = account.Tariff, Role = "user", IsAdmin = false, ExpiresAtUtc = account.ExpiresAtUtc, IsSubscriptionUnlimited = false,
        EmailVerified = account.EmailVerified,
        Entitlements = new AlsatroEntitlements { Dpi = plan.Dpi, Telegram = plan.Telegram, Vpn = plan.Vpn },
        VlessSubscriptionUrl = plan.Vpn ? SubscriptionUrl(ctx, account) : null,
    };
}

sealed class Account(Guid id, string email, byte[] salt, byte[] hash)
{
    public Guid Id { get; } = id;
    public string Email { get; set; } = email;
    public string? Nickname { get; set; }
    public bool EmailVerified { get; set; }
    /// <summary>"" until a tariff is bought.</summary>
    public string Tariff { get; set; } = "";
    public DateTime? ExpiresAtUtc { get; set; }
    public Guid VpnUserId { get; } = Guid.NewGuid();
    public string SubscriptionToken { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    public static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    public bool PasswordMatches(string password) => CryptographicOperations.FixedTimeEquals(Hash(password, salt), hash);
}

sealed record Session(Guid UserId, string Hwid, string Access, string Refresh, DateTime AccessExpiresAtUtc, DateTime RefreshExpiresAtUtc);

sealed record LinkCode(Guid UserId, DateTime ExpiresAtUtc);

sealed record Plan(AlsatroTariffDto Dto, bool Dpi, bool Telegram, bool Vpn, int Days);

sealed record Order(Guid UserId, AlsatroPaymentOrderDto Dto);

sealed record Ticket(Guid UserId, AlsatroSupportTicketDto Dto)
{
    public List<AlsatroSupportMessageDto> Messages { get; } = [];
    public Dictionary<Guid, string> Logs { get; } = [];
}

sealed record Notice(AlsatroNotificationDto Dto, HashSet<Guid> DismissedBy);

sealed record Mail(Guid UserId, string To, string Kind, string Token);

sealed class State(string vlessNode)
{
    static readonly TimeSpan AccessLifetime = TimeSpan.FromMinutes(15);
    static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(30);
    static readonly Plan NoPlan = new(new AlsatroTariffDto(), false, false, false, 0);

    public TimeSpan ClockOffset { get; set; }
    public DateTime Now => DateTime.UtcNow + ClockOffset;
    public Dictionary<Guid, Account> Accounts { get; } = [];
    public List<Session> Sessions { get; } = [];
    public Dictionary<string, LinkCode> LinkCodes { get; } = [];
    public Dictionary<Guid, Order> Orders { get; } = [];
    public Dictionary<Guid, Ticket> Tickets { get; } = [];
    public List<Notice> Notices { get; } = [];
    public List<Mail> Outbox { get; } = [];

    // The two plans the app offers at checkout, keyed by the app's own plan names.
    public Dictionary<string, Plan> Plans { get; } = new()
    {
        [StringTable.gyv()] = new(new AlsatroTariffDto
        {
            Id = StringTable.gyv(), DisplayName = "DPI и Telegram", Purchasable = true,
            Description = "Обход блокировок и прокси Telegram на 30 дней", PriceRub = 149, PriceLabel = "149 ₽ / 30 дней",
        }, true, true, false, 30),
        [StringTable.gys()] = new(new AlsatroTariffDto
        {
            Id = StringTable.gys(), DisplayName = "DPI, Telegram и VPN", Purchasable = true,
            Description = "Обход блокировок, прокси Telegram и VPN на 30 дней", PriceRub = 299, PriceLabel = "299 ₽ / 30 дней",
        }, true, true, true, 30),
    };

    public Account Register(string email, string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var account = new Account(Guid.NewGuid(), email, salt, Account.Hash(password, salt));
        Accounts[account.Id] = account;
        return account;
    }

    public Session NewSession(Guid userId, string hwid)
    {
        var session = new Session(userId, hwid, Token(), Token(), Now + AccessLifetime, Now + RefreshLifetime);
        Sessions.Add(session);
        return session;
    }

    static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>The bought plan while it runs; nothing once it has expired or before any purchase.</summary>
    public Plan ActivePlan(Account account) =>
        Plans.TryGetValue(account.Tariff, out var plan) && account.ExpiresAtUtc > Now ? plan : NoPlan;

    public void MarkPaid(Order order)
    {
        if (string.Equals(order.Dto.Status, StringTable.kaa(), StringComparison.OrdinalIgnoreCase))
            return;
        order.Dto.Status = StringTable.kaa();
        order.Dto.PaidAtUtc = Now;
        var account = Accounts[order.UserId];
        // Buying the running plan again extends it; another plan starts now.
        var from = account.Tariff == order.Dto.Tariff && account.ExpiresAtUtc > Now ? account.ExpiresAtUtc.Value : Now;
        account.Tariff = order.Dto.Tariff;
        account.ExpiresAtUtc = from.AddDays(Plans[order.Dto.Tariff].Days);
    }

    public string SubscriptionContent(Account account) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes($"vless://{account.VpnUserId}@{vlessNode}?encryption=none&type=tcp#GarteRio\n"));

    public Ticket? OwnTicket(Account account, Guid id) =>
        Tickets.TryGetValue(id, out var ticket) && ticket.UserId == account.Id ? ticket : null;

    public AlsatroSupportMessageDto AddMessage(Ticket ticket, bool fromAdmin, string body, string? logs)
    {
        var message = new AlsatroSupportMessageDto
        {
            Id = Guid.NewGuid(), IsFromAdmin = fromAdmin, Body = body, HasLogs = !string.IsNullOrEmpty(logs), CreatedAtUtc = Now,
        };
        ticket.Messages.Add(message);
        if (!string.IsNullOrEmpty(logs))
            ticket.Logs[message.Id] = logs;
        ticket.Dto.UpdatedAtUtc = Now;
        return message;
    }

    public void Mail(Account account, string kind) =>
        Outbox.Add(new Mail(account.Id, account.Email, kind, Convert.ToHexString(RandomNumberGenerator.GetBytes(16))));
}
