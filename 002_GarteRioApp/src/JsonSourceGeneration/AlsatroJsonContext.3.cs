using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarteRio.App.Models;

namespace JsonSourceGeneration;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(AlsatroLinkStartResponse))]
[JsonSerializable(typeof(AlsatroLinkStartRequest))]
[JsonSerializable(typeof(AlsatroDeviceInfo))]
[JsonSerializable(typeof(AlsatroMeDto))]
[JsonSerializable(typeof(AlsatroEntitlements))]
[JsonSerializable(typeof(AlsatroTariffDto))]
[JsonSerializable(typeof(List<AlsatroTariffDto>))]
[JsonSerializable(typeof(AlsatroCheckoutResponse))]
[JsonSerializable(typeof(AlsatroPaymentOrderDto))]
[JsonSerializable(typeof(AlsatroSubscriptionResponse))]
[JsonSerializable(typeof(AlsatroSupportTicketDto))]
[JsonSerializable(typeof(List<AlsatroSupportTicketDto>))]
[JsonSerializable(typeof(AlsatroSupportMessageDto))]
[JsonSerializable(typeof(List<AlsatroSupportMessageDto>))]
[JsonSerializable(typeof(CreateSupportTicketRequest))]
[JsonSerializable(typeof(ReplySupportRequest))]
[JsonSerializable(typeof(AlsatroUnreadCountDto))]
[JsonSerializable(typeof(AlsatroNotificationDto))]
[JsonSerializable(typeof(List<AlsatroNotificationDto>))]
[JsonSerializable(typeof(EmailChangeRequest))]
[JsonSerializable(typeof(NicknameRequest))]
[JsonSerializable(typeof(EmailRequest))]
[JsonSerializable(typeof(LoginRequest))]
[JsonSerializable(typeof(RefreshTokenRequest))]
[JsonSerializable(typeof(TariffRequest))]
internal partial class AlsatroJsonContext : JsonSerializerContext
{
}
