/*
 * Plain data classes for account, notification, payment, subscription, support, tariff and
 * device-link data, holding auto-properties only with no logic or validation. They nest in two
 * chains: AlsatroLinkStartRequest holds an AlsatroDeviceInfo, and AlsatroLinkStartResponse holds
 * an AlsatroMeDto, which holds AlsatroEntitlements. Most strings start empty and nested objects
 * start as new instances, so a freshly built object has no nulls there; nullable properties mark
 * values that may be absent.
 */
using System;
using System.Text.Json.Serialization;

namespace GarteRio.App.Models;

/// <summary>
/// Its non-nullable strings (UserId, Tariff, TariffDisplay, Plan, Role) have no initializer, so
/// they hold null until assigned, unlike the empty-string defaults in most other classes here.
/// </summary>
public sealed class AlsatroMeDto
{
    public string UserId { get; set; }

    public string? Email { get; set; }

    public string? Nickname { get; set; }

    public long? TelegramId { get; set; }

    public string Tariff { get; set; }

    public string TariffDisplay { get; set; }

    public string Plan { get; set; }

    public string Role { get; set; }

    public bool IsAdmin { get; set; }

    /// <summary>
    /// Nullable, so a missing expiry can be represented; IsSubscriptionUnlimited is a separate
    /// flag, and nothing in this class ties the two together.
    /// </summary>
    public DateTime? ExpiresAtUtc { get; set; }

    public bool IsSubscriptionUnlimited { get; set; }

    public bool EmailVerified { get; set; }

    /// <summary>
    /// Starts as a fresh instance with all three flags false, so a new object can be read without a
    /// null check unless something sets it to null.
    /// </summary>
    public AlsatroEntitlements Entitlements { get; set; } = new();

    public string? VlessSubscriptionUrl { get; set; }

    public string? RoutingProfilesUrl { get; set; }

    public string? RecommendedRoutingProfileId { get; set; }
}

public sealed class AlsatroNotificationDto
{
    public Guid Id { get; set; }

    public string Title { get; set; } = string.Empty;

    public string Body { get; set; } = string.Empty;

    /// <summary>
    /// Kind, like the Status strings on orders and tickets, is a free string; no enum limits its
    /// values.
    /// </summary>
    public string Kind { get; set; } = string.Empty;

    public string? ActionUrl { get; set; }

    public string? ActionLabel { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public bool IsMandatory { get; set; }
}

public sealed class AlsatroPaymentOrderDto
{
    public Guid OrderId { get; set; }

    public string Status { get; set; } = string.Empty;

    public string Tariff { get; set; } = string.Empty;

    public string TariffDisplay { get; set; } = string.Empty;

    public int AmountRub { get; set; }

    /// <summary>
    /// Nullable, so an order that has no payment time carries null here.
    /// </summary>
    public DateTime? PaidAtUtc { get; set; }
}

public sealed class AlsatroSubscriptionResponse
{
    /// <summary>
    /// Defaults to "vless" when not set, while Url and both Base64 fields start null.
    /// </summary>
    public string Type { get; set; } = "vless";

    public string? Url { get; set; }

    public string? ContentBase64 { get; set; }

    public string? QrPngBase64 { get; set; }
}

public sealed class AlsatroSupportTicketDto
{
    public Guid Id { get; set; }

    public string Subject { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    public bool UserUnread { get; set; }

    public bool LogRequested { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime UpdatedAtUtc { get; set; }
}

public sealed class AlsatroSupportMessageDto
{
    public Guid Id { get; set; }

    public bool IsFromAdmin { get; set; }

    public string Body { get; set; } = string.Empty;

    public bool HasLogs { get; set; }

    public DateTime CreatedAtUtc { get; set; }
}

public sealed class CreateSupportTicketRequest
{
    public string Subject { get; set; } = string.Empty;

    public string Body { get; set; } = string.Empty;

    public string? Logs { get; set; }
}

public sealed class ReplySupportRequest
{
    public string Body { get; set; } = string.Empty;

    public string? Logs { get; set; }
}

public sealed class AlsatroUnreadCountDto
{
    public int Count { get; set; }
}

public sealed class AlsatroTariffDto
{
    public string Id { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public bool Purchasable { get; set; }

    public string Description { get; set; } = string.Empty;

    public int PriceRub { get; set; }

    public string PriceLabel { get; set; } = string.Empty;
}

public sealed class AlsatroEntitlements
{
    public bool Dpi { get; set; }

    public bool Telegram { get; set; }

    public bool Vpn { get; set; }
}

public sealed class AlsatroDeviceInfo
{
    public string Os { get; set; } = string.Empty;

    public int OsMajor { get; set; }

    public string Model { get; set; } = string.Empty;
}

public sealed class AlsatroLinkStartRequest
{
    public string Code { get; set; } = string.Empty;

    public string Hwid { get; set; } = string.Empty;

    /// <summary>
    /// Starts as a new AlsatroDeviceInfo with empty Os and Model and OsMajor 0.
    /// </summary>
    public AlsatroDeviceInfo Device { get; set; } = new();
}

/// <summary>
/// Answer to both link-start and login: a token pair plus the account it opens.
/// </summary>
public sealed class AlsatroLinkStartResponse
{
    public string AccessToken { get; set; } = string.Empty;

    public string RefreshToken { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so a response can carry a token pair with no account data.
    /// </summary>
    public AlsatroMeDto? Me { get; set; }
}

public sealed class AlsatroCheckoutResponse
{
    public Guid OrderId { get; set; }

    public string ConfirmationUrl { get; set; } = string.Empty;

    public int AmountRub { get; set; }

    public string Tariff { get; set; } = string.Empty;

    public string TariffDisplay { get; set; } = string.Empty;
}
