using System;
using System.Text.Json.Serialization;

namespace JsonSourceGeneration
{
    internal partial class AlsatroJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CreateTariffProperties(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];
            
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GarteRio.App.Models.AlsatroTariffDto),
                Converter = null,
                Getter = static obj => ((global::GarteRio.App.Models.AlsatroTariffDto)obj).Id,
                Setter = static (obj, value) => ((global::GarteRio.App.Models.AlsatroTariffDto)obj).Id = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::GarteRio.Text.StringTable.Id(),
                JsonPropertyName = null,
            };
            
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GarteRio.App.Models.AlsatroTariffDto),
                Converter = null,
                Getter = static obj => ((global::GarteRio.App.Models.AlsatroTariffDto)obj).DisplayName,
                Setter = static (obj, value) => ((global::GarteRio.App.Models.AlsatroTariffDto)obj).DisplayName = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::GarteRio.Text.StringTable.DisplayName(),
                JsonPropertyName = null,
            };
            
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GarteRio.App.Models.AlsatroTariffDto),
                Converter = null,
                Getter = static obj => ((global::GarteRio.App.Models.AlsatroTariffDto)obj).Purchasable,
                Setter = static (obj, value) => ((global::GarteRio.App.Models.AlsatroTariffDto)obj).Purchasable = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::GarteRio.Text.StringTable.Purchasable(),
                JsonPropertyName = null,
            };
            
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);
            
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?> info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GarteRio.App.Models.AlsatroTariffDto),
                Converter = null,
                Getter = static obj => ((global::GarteRio.App.Models.AlsatroTariffDto)obj).Description,
                Setter = static (obj, value) => ((global::GarteRio.App.Models.AlsatroTariffDto)obj).Description = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::GarteRio.Text.StringTable.Description(),
                JsonPropertyName = null,
            };
            
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info3);
            
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GarteRio.App.Models.AlsatroTariffDto),
                Converter = null,
                Getter = static obj => ((global::GarteRio.App.Models.AlsatroTariffDto)obj).PriceRub,
                Setter = static (obj, value) => ((global::GarteRio.App.Models.AlsatroTariffDto)obj).PriceRub = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::GarteRio.Text.StringTable.PriceRub(),
                JsonPropertyName = null,
            };
            
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info4);
            
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?> info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GarteRio.App.Models.AlsatroTariffDto),
                Converter = null,
                Getter = static obj => ((global::GarteRio.App.Models.AlsatroTariffDto)obj).PriceLabel,
                Setter = static (obj, value) => ((global::GarteRio.App.Models.AlsatroTariffDto)obj).PriceLabel = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::GarteRio.Text.StringTable.PriceLabel(),
                JsonPropertyName = null,
            };
            
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info5);
            return properties;
        }
        
        private void WriteTariff(global::System.Text.Json.Utf8JsonWriter writer, global::GarteRio.App.Models.AlsatroTariffDto value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartObject();
            
            writer.WriteString(IdJsonName, value.Id);
            writer.WriteString(DisplayNameJsonName, value.DisplayName);
            writer.WriteBoolean(PurchasableJsonName, value.Purchasable);
            writer.WriteString(DescriptionJsonName, value.Description);
            writer.WriteNumber(PriceRubJsonName, value.PriceRub);
            writer.WriteString(PriceLabelJsonName, value.PriceLabel);
            
            writer.WriteEndObject();
        }
        
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GarteRio.App.Models.AlsatroUnreadCountDto> AlsatroUnreadCountDto
        {
            get => UnreadCountTypeInfo ?? (UnreadCountTypeInfo = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GarteRio.App.Models.AlsatroUnreadCountDto>)Options.GetTypeInfo(typeof(global::GarteRio.App.Models.AlsatroUnreadCountDto)));
        }
        
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GarteRio.App.Models.AlsatroUnreadCountDto> CreateUnreadCountTypeInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            AlsatroJsonContext.UnreadCountPropertyInfoProvider innerInstance = new AlsatroJsonContext.UnreadCountPropertyInfoProvider();
            innerInstance.Options = options;
            if (!TryCreateValueInfo(innerInstance.Options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GarteRio.App.Models.AlsatroUnreadCountDto>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::GarteRio.App.Models.AlsatroUnreadCountDto> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::GarteRio.App.Models.AlsatroUnreadCountDto>
                {
                    ObjectCreator = static () => new global::GarteRio.App.Models.AlsatroUnreadCountDto(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = innerInstance.GetPropertyInfos,
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = this.WriteUnreadCount,
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::GarteRio.App.Models.AlsatroUnreadCountDto>(innerInstance.Options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CreateUnreadCountProperties(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];
            
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GarteRio.App.Models.AlsatroUnreadCountDto),
                Converter = null,
                Getter = static obj => ((global::GarteRio.App.Models.AlsatroUnreadCountDto)obj).Count,
                Setter = static (obj, value) => ((global::GarteRio.App.Models.AlsatroUnreadCountDto)obj).Count = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::GarteRio.Text.StringTable.Count(),
                JsonPropertyName = null,
            };
            
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info0);
            return properties;
        }
        
        private void WriteUnreadCount(global::System.Text.Json.Utf8JsonWriter writer, global::GarteRio.App.Models.AlsatroUnreadCountDto value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartObject();
            writer.WriteNumber(CountJsonName, value.Count);
            writer.WriteEndObject();
        }
        
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonSourceGeneration.EmailChangeRequest> ChangeEmailApiRequest
        {
            get => ChangeEmailTypeInfo ?? (ChangeEmailTypeInfo = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonSourceGeneration.EmailChangeRequest>)Options.GetTypeInfo(typeof(global::JsonSourceGeneration.EmailChangeRequest)));
        }
        
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonSourceGeneration.EmailChangeRequest> CreateChangeEmailTypeInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            AlsatroJsonContext.ChangeEmailPropertyInfoProvider innerInstance = new AlsatroJsonContext.ChangeEmailPropertyInfoProvider();
            innerInstance.Options = options;
            if (!TryCreateValueInfo(innerInstance.Options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonSourceGeneration.EmailChangeRequest>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::JsonSourceGeneration.EmailChangeRequest> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::JsonSourceGeneration.EmailChangeRequest>
                {
                    ObjectCreator = static () => new global::JsonSourceGeneration.EmailChangeRequest(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = innerInstance.GetPropertyInfos,
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = this.WriteChangeEmailRequest,
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::JsonSourceGeneration.EmailChangeRequest>(innerInstance.Options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CreateChangeEmailProperties(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];
            
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JsonSourceGeneration.EmailChangeRequest),
                Converter = null,
                Getter = static obj => ((global::JsonSourceGeneration.EmailChangeRequest)obj).NewEmail,
                Setter = static (obj, value) => ((global::JsonSourceGeneration.EmailChangeRequest)obj).NewEmail = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::GarteRio.Text.StringTable.NewEmail(),
                JsonPropertyName = null,
            };
            
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JsonSourceGeneration.EmailChangeRequest),
                Converter = null,
                Getter = static obj => ((global::JsonSourceGeneration.EmailChangeRequest)obj).Password,
                Setter = static (obj, value) => ((global::JsonSourceGeneration.EmailChangeRequest)obj).Password = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::GarteRio.Text.StringTable.Password(),
                JsonPropertyName = null,
            };
            
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            return properties;
        }
        
        private void WriteChangeEmailRequest(global::System.Text.Json.Utf8JsonWriter writer, global::JsonSourceGeneration.EmailChangeRequest value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartObject();
            
            writer.WriteString(NewEmailJsonName, value.NewEmail);
            writer.WriteString(PasswordJsonName, value.Password);
            writer.WriteEndObject();
        }
        
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonSourceGeneration.TariffRequest> CheckoutApiRequest
        {
            get => CheckoutTypeInfo ?? (CheckoutTypeInfo = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonSourceGeneration.TariffRequest>)Options.GetTypeInfo(typeof(global::JsonSourceGeneration.TariffRequest)));
        }
        
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonSourceGeneration.TariffRequest> CreateCheckoutTypeInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            AlsatroJsonContext.PropertyInfoProvider20 innerInstance = new AlsatroJsonContext.PropertyInfoProvider20();
            innerInstance.Options = options;
            if (!TryCreateValueInfo(innerInstance.Options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonSourceGeneration.TariffRequest>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::JsonSourceGeneration.TariffRequest> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::JsonSourceGeneration.TariffRequest>
                {
                    ObjectCreator = static () => new global::JsonSourceGeneration.TariffRequest(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = innerInstance.GetPropertyInfos,
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = this.WriteCheckoutRequest,
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::JsonSourceGeneration.TariffRequest>(innerInstance.Options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CreateCheckoutProperties(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];
            
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JsonSourceGeneration.TariffRequest),
                Converter = null,
                Getter = static obj => ((global::JsonSourceGeneration.TariffRequest)obj).Tariff,
                Setter = static (obj, value) => ((global::JsonSourceGeneration.TariffRequest)obj).Tariff = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::GarteRio.Text.StringTable.Tariff(),
                JsonPropertyName = null,
            };
            
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            return properties;
        }
        
        private void WriteCheckoutRequest(global::System.Text.Json.Utf8JsonWriter writer, global::JsonSourceGeneration.TariffRequest value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartObject();
            
            writer.WriteString(TariffJsonName, value.Tariff);
            writer.WriteEndObject();
        }
        
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GarteRio.App.Models.CreateSupportTicketRequest> CreateSupportTicketRequest
        {
            get => SupportTicketRequestTypeInfo ?? (SupportTicketRequestTypeInfo = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GarteRio.App.Models.CreateSupportTicketRequest>)Options.GetTypeInfo(typeof(global::GarteRio.App.Models.CreateSupportTicketRequest)));
        }
        
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GarteRio.App.Models.CreateSupportTicketRequest> CreateSupportTicketRequestTypeInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            AlsatroJsonContext.SupportTicketRequestPropertyInfoProvider innerInstance = new AlsatroJsonContext.SupportTicketRequestPropertyInfoProvider();
            innerInstance.Options = options;
            if (!TryCreateValueInfo(innerInstance.Options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GarteRio.App.Models.CreateSupportTicketRequest>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::GarteRio.App.Models.CreateSupportTicketRequest> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::GarteRio.App.Models.CreateSupportTicketRequest>
                {
                    ObjectCreator = static () => new global::GarteRio.App.Models.CreateSupportTicketRequest(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = innerInstance.GetPropertyInfos,
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = this.WriteSupportTicketRequest,
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::GarteRio.App.Models.CreateSupportTicketRequest>(innerInstance.Options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CreateSupportTicketRequestProperties(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];
            
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GarteRio.App.Models.CreateSupportTicketRequest),
                Converter = null,
                Getter = static obj => ((global::GarteRio.App.Models.CreateSupportTicketRequest)obj).Subject,
                Setter = static (obj, value) => ((global::GarteRio.App.Models.CreateSupportTicketRequest)obj).Subject = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::GarteRio.Text.StringTable.Subject(),
                JsonPropertyName = null,
            };
            
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GarteRio.App.Models.CreateSupportTicketRequest),
                Converter = null,
                Getter = static obj => ((global::GarteRio.App.Models.CreateSupportTicketRequest)obj).Body,
                Setter = static (obj, value) => ((global::GarteRio.App.Models.CreateSupportTicketRequest)obj).Body = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::GarteRio.Text.StringTable.Body(),
                JsonPropertyName = null,
            };
            
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?> info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GarteRio.App.Models.CreateSupportTicketRequest),
                Converter = null,
                Getter = static obj => ((global::GarteRio.App.Models.CreateSupportTicketRequest)obj).Logs,
                Setter = static (obj, value) => ((global::GarteRio.App.Models.CreateSupportTicketRequest)obj).Logs = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = global::GarteRio.Text.StringTable.Logs(),
                JsonPropertyName = null,
            };
            
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);
            return properties;
        }
        
        private void WriteSupportTicketRequest(global::System.Text.Json.Utf8JsonWriter writer, global::GarteRio.App.Models.CreateSupportTicketRequest value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartObject();
            
            writer.WriteString(SubjectJsonName, value.Subject);
            writer.WriteString(BodyJsonName, value.Body);
            writer.WriteString(LogsJsonName, value.Logs);
            
            writer.WriteEndObject();
        }
        
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonSourceGeneration.LoginRequest> LoginApiRequest
        {
            get => LoginTypeInfo ?? (LoginTypeInfo = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonSourceGeneration.LoginRequest>)Options.GetTypeInfo(typeof(global::JsonSourceGeneration.LoginRequest)));
        }
        
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonSourceGeneration.LoginRequest> CreateLoginTypeInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            AlsatroJsonContext.LoginPropertyInfoProvider innerInstance = new AlsatroJsonContext.LoginPropertyInfoProvider();
            innerInstance.Options = options;
            if (!TryCreateValueInfo(innerInstance.Options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JsonSourceGeneration.LoginRequest>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::JsonSourceGeneration.LoginRequest> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::JsonSourceGeneration.LoginRequest>
                {
                    ObjectCreator = static () => new global::JsonSourceGeneration.LoginRequest(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = innerInstance.GetPropertyInfos,
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = this.SerializeLoginRequest,
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::JsonSourceGeneration.LoginRequest>(innerInstance.Options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
