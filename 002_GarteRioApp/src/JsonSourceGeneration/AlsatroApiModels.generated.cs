using System.Text.Json.Serialization;
using GarteRio.App.Models;

namespace JsonSourceGeneration
{
    // Source-generated serializer context: only the types listed here get compile-time metadata,
    // so any new request or response type must be added as a JsonSerializable entry or serializing
    // it through this context fails. Each List<T> needs its own entry because collection metadata
    // is not inferred from the element type. Property names are written in camel case, while
    // reading matches names regardless of case, so a payload with "Email" or "email" binds to the
    // same property.
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
    [JsonSerializable(typeof(global::GarteRio.App.Models.AlsatroLinkStartResponse))]
    [JsonSerializable(typeof(global::GarteRio.App.Models.AlsatroLinkStartRequest))]
    [JsonSerializable(typeof(global::GarteRio.App.Models.AlsatroDeviceInfo))]
    [JsonSerializable(typeof(global::GarteRio.App.Models.AlsatroMeDto))]
    [JsonSerializable(typeof(global::GarteRio.App.Models.AlsatroEntitlements))]
    [JsonSerializable(typeof(global::GarteRio.App.Models.AlsatroTariffDto))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::GarteRio.App.Models.AlsatroTariffDto>))]
    [JsonSerializable(typeof(global::GarteRio.App.Models.AlsatroCheckoutResponse))]
    [JsonSerializable(typeof(global::GarteRio.App.Models.AlsatroPaymentOrderDto))]
    [JsonSerializable(typeof(global::GarteRio.App.Models.AlsatroSubscriptionResponse))]
    [JsonSerializable(typeof(global::GarteRio.App.Models.AlsatroSupportTicketDto))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::GarteRio.App.Models.AlsatroSupportTicketDto>))]
    [JsonSerializable(typeof(global::GarteRio.App.Models.AlsatroSupportMessageDto))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::GarteRio.App.Models.AlsatroSupportMessageDto>))]
    [JsonSerializable(typeof(global::GarteRio.App.Models.CreateSupportTicketRequest))]
    [JsonSerializable(typeof(global::GarteRio.App.Models.ReplySupportRequest))]
    [JsonSerializable(typeof(global::GarteRio.App.Models.AlsatroUnreadCountDto))]
    [JsonSerializable(typeof(global::GarteRio.App.Models.AlsatroNotificationDto))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::GarteRio.App.Models.AlsatroNotificationDto>))]
    [JsonSerializable(typeof(EmailChangeRequest))]
    [JsonSerializable(typeof(NicknameRequest))]
    [JsonSerializable(typeof(EmailRequest))]
    [JsonSerializable(typeof(LoginRequest))]
    [JsonSerializable(typeof(RefreshTokenRequest))]
    [JsonSerializable(typeof(TariffRequest))]
    internal partial class AlsatroJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
