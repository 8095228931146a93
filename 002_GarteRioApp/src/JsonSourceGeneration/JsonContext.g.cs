namespace JsonSourceGeneration
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(
        PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarteRio.App.Models.AlsatroLinkStartResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarteRio.App.Models.AlsatroLinkStartRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarteRio.App.Models.AlsatroDeviceInfo))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarteRio.App.Models.AlsatroMeDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarteRio.App.Models.AlsatroEntitlements))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarteRio.App.Models.AlsatroTariffDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::GarteRio.App.Models.AlsatroTariffDto>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarteRio.App.Models.AlsatroCheckoutResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarteRio.App.Models.AlsatroPaymentOrderDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarteRio.App.Models.AlsatroSubscriptionResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarteRio.App.Models.AlsatroSupportTicketDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::GarteRio.App.Models.AlsatroSupportTicketDto>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarteRio.App.Models.AlsatroSupportMessageDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::GarteRio.App.Models.AlsatroSupportMessageDto>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarteRio.App.Models.CreateSupportTicketRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarteRio.App.Models.ReplySupportRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarteRio.App.Models.AlsatroUnreadCountDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarteRio.App.Models.AlsatroNotificationDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::GarteRio.App.Models.AlsatroNotificationDto>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::JsonSourceGeneration.EmailChangeRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::JsonSourceGeneration.NicknameRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::JsonSourceGeneration.EmailRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::JsonSourceGeneration.LoginRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::JsonSourceGeneration.RefreshTokenRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::JsonSourceGeneration.TariffRequest))]
    internal partial class AlsatroJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
