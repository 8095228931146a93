/*
 * Supplies System.Text.Json source-generation metadata for the service's DTOs and request types,
 * so they serialize without reflection. Each public type-info property asks Options.GetTypeInfo
 * once and keeps the result in a private field. Each Create...TypeInfo method builds object
 * metadata whose property list is made later, on demand, by the matching Create...PropertyInfos
 * method with the same options. Of the object types built here, five also register a hand-written
 * SerializeHandler that writes straight to a Utf8JsonWriter, while reading always goes through the
 * parameterless creator and the property setters. A StringTable member reused by several DTOs
 * gives them one shared JSON name.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using GarteRio.App.Models;
using GarteRio.Text;

namespace JsonSourceGeneration;

internal partial class AlsatroJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
	/// <summary>
	/// Per-context caches of the public type-info properties, filled on first use.
	/// </summary>
	private JsonTypeInfo<AlsatroNotificationDto>? notificationDtoInfo;
	/// <summary>
	/// Every field here starts null, and one field exists per generic type-info instance.
	/// </summary>
	private JsonTypeInfo<RefreshTokenRequest>? refreshTokenRequestInfo;
	private JsonTypeInfo<ReplySupportRequest>? replySupportRequestInfo;
	private JsonTypeInfo<EmailRequest>? emailRequestInfo;
	private JsonTypeInfo<NicknameRequest>? nicknameRequestInfo;
	private JsonTypeInfo<List<AlsatroNotificationDto>>? notificationDtoListInfo;
	private JsonTypeInfo<List<AlsatroSupportMessageDto>>? supportMessageListInfo;
	private JsonTypeInfo<List<AlsatroSupportTicketDto>>? supportTicketListInfo;
	private JsonTypeInfo<List<AlsatroTariffDto>>? tariffListInfo;
	private JsonTypeInfo<DateTime>? dateTimeInfo;
	private JsonTypeInfo<DateTime?>? nullableDateTimeInfo;
	private JsonTypeInfo<Guid>? guidInfo;
	private JsonTypeInfo<int>? intInfo;
	private JsonTypeInfo<long>? longInfo;
	private JsonTypeInfo<long?>? nullableLongInfo;
	private JsonTypeInfo<string>? stringInfo;
	/// <summary>
	/// These PascalCase fields do not always share their type's name; CheckoutTypeInfo, for
	/// instance, holds the info for TariffRequest, so look up a cache by its declared type, not by
	/// its field name.
	/// </summary>
	private JsonTypeInfo<AlsatroUnreadCountDto>? UnreadCountTypeInfo;
	private JsonTypeInfo<EmailChangeRequest>? ChangeEmailTypeInfo;
	private JsonTypeInfo<TariffRequest>? CheckoutTypeInfo;
	private JsonTypeInfo<CreateSupportTicketRequest>? SupportTicketRequestTypeInfo;
	private JsonTypeInfo<LoginRequest>? LoginTypeInfo;
	private JsonTypeInfo<AlsatroLinkStartRequest>? linkStartRequestInfo;
	private JsonTypeInfo<AlsatroLinkStartResponse>? linkStartResponseInfo;
	private JsonTypeInfo<AlsatroMeDto>? meDtoInfo;
	private JsonTypeInfo<AlsatroCheckoutResponse>? checkoutResponseInfo;
	private JsonTypeInfo<AlsatroPaymentOrderDto>? paymentOrderDtoInfo;
	private JsonTypeInfo<AlsatroSubscriptionResponse>? subscriptionResponseInfo;
	private JsonTypeInfo<AlsatroSupportTicketDto>? supportTicketDtoInfo;
	private JsonTypeInfo<AlsatroSupportMessageDto>? supportMessageDtoInfo;

	/// <summary>
	/// The first read resolves the info through the options' resolver and casts it to the generic
	/// form; later reads return the field. If two threads read at once, each may call GetTypeInfo
	/// and the later store wins; both results describe the same type under the same options.
	/// </summary>
	public JsonTypeInfo<AlsatroLinkStartRequest> AlsatroLinkStartRequest => linkStartRequestInfo ?? (linkStartRequestInfo = (JsonTypeInfo<AlsatroLinkStartRequest>)Options.GetTypeInfo(typeof(AlsatroLinkStartRequest)));
	public JsonTypeInfo<AlsatroLinkStartResponse> AlsatroLinkStartResponse => linkStartResponseInfo ?? (linkStartResponseInfo = (JsonTypeInfo<AlsatroLinkStartResponse>)Options.GetTypeInfo(typeof(AlsatroLinkStartResponse)));
	public JsonTypeInfo<AlsatroMeDto> AlsatroMeDto => meDtoInfo ?? (meDtoInfo = (JsonTypeInfo<AlsatroMeDto>)Options.GetTypeInfo(typeof(AlsatroMeDto)));
	public JsonTypeInfo<AlsatroCheckoutResponse> AlsatroCheckoutResponse => checkoutResponseInfo ?? (checkoutResponseInfo = (JsonTypeInfo<AlsatroCheckoutResponse>)Options.GetTypeInfo(typeof(AlsatroCheckoutResponse)));
	public JsonTypeInfo<AlsatroPaymentOrderDto> AlsatroPaymentOrderDto => paymentOrderDtoInfo ?? (paymentOrderDtoInfo = (JsonTypeInfo<AlsatroPaymentOrderDto>)Options.GetTypeInfo(typeof(AlsatroPaymentOrderDto)));
	public JsonTypeInfo<AlsatroSubscriptionResponse> AlsatroSubscriptionResponse => subscriptionResponseInfo ?? (subscriptionResponseInfo = (JsonTypeInfo<AlsatroSubscriptionResponse>)Options.GetTypeInfo(typeof(AlsatroSubscriptionResponse)));
	public JsonTypeInfo<AlsatroSupportTicketDto> AlsatroSupportTicketDto => supportTicketDtoInfo ?? (supportTicketDtoInfo = (JsonTypeInfo<AlsatroSupportTicketDto>)Options.GetTypeInfo(typeof(AlsatroSupportTicketDto)));
	public JsonTypeInfo<AlsatroSupportMessageDto> AlsatroSupportMessageDto => supportMessageDtoInfo ?? (supportMessageDtoInfo = (JsonTypeInfo<AlsatroSupportMessageDto>)Options.GetTypeInfo(typeof(AlsatroSupportMessageDto)));

	/// <summary>
	/// Holders for the options captured by the Create methods of AlsatroModels.g.cs.
	/// </summary>
	private sealed class LoginPropertyInfoProvider
	{
		/// <summary>
		/// Whoever creates the provider must set this before GetPropertyInfos first runs; the null!
		/// initializer only silences the compiler, so until then the field really is null and the
		/// Create call would receive null.
		/// </summary>
		public JsonSerializerOptions Options = null!;

		/// <summary>
		/// The context argument is ignored; the captured Options alone decide the property
		/// metadata, so a provider always yields properties built for the options it was given.
		/// </summary>
		public JsonPropertyInfo[] GetPropertyInfos(JsonSerializerContext _) => CreateLoginProperties(Options);
	}

	private sealed class UnreadCountPropertyInfoProvider
	{
		public JsonSerializerOptions Options = null!;

		public JsonPropertyInfo[] GetPropertyInfos(JsonSerializerContext _) => CreateUnreadCountProperties(Options);
	}

	private sealed class ChangeEmailPropertyInfoProvider
	{
		public JsonSerializerOptions Options = null!;

		public JsonPropertyInfo[] GetPropertyInfos(JsonSerializerContext _) => CreateChangeEmailProperties(Options);
	}

	/// <summary>
	/// Same pattern as the providers above, under this name; it hands its options to
	/// CreateCheckoutProperties.
	/// </summary>
	private sealed class PropertyInfoProvider20
	{
		public JsonSerializerOptions Options = null!;

		public JsonPropertyInfo[] GetPropertyInfos(JsonSerializerContext _) => CreateCheckoutProperties(Options);
	}

	private sealed class SupportTicketRequestPropertyInfoProvider
	{
		public JsonSerializerOptions Options = null!;

		public JsonPropertyInfo[] GetPropertyInfos(JsonSerializerContext _) => CreateSupportTicketRequestProperties(Options);
	}

	/// <summary>
	/// Value-type info for bool, used where no object metadata is needed; the library's boolean
	/// converter is the fallback.
	/// </summary>
	private JsonTypeInfo<bool> CreateBooleanTypeInfo(JsonSerializerOptions options)
	{
		JsonTypeInfo<bool> typeInfo = default(JsonTypeInfo<bool>);
		// TryCreateValueInfo gets the first say; when it returns true, its info is used unchanged
		// apart from the resolver mark below.
		if (!TryCreateValueInfo<bool>(options, out typeInfo))
		{
			typeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
		}
		// Records this context as the info's source. It is set on both branches, so an info
		// obtained through TryCreateValueInfo carries the same mark as one built here.
		typeInfo.OriginatingResolver = this;
		return typeInfo;
	}

	/// <summary>
	/// Builds the checkout response's metadata. With SerializeHandler null, writing and reading
	/// both use the five property infos, so those infos alone define this type's JSON.
	/// </summary>
	private JsonTypeInfo<AlsatroCheckoutResponse> CreateCheckoutResponseTypeInfo(JsonSerializerOptions options)
	{
		JsonTypeInfo<AlsatroCheckoutResponse> typeInfo = default(JsonTypeInfo<AlsatroCheckoutResponse>);
		if (!TryCreateValueInfo<AlsatroCheckoutResponse>(options, out typeInfo))
		{
			// ObjectCreator must produce an empty instance because every member is filled through
			// a setter afterwards. With no parameterized constructor, the constructor-parameter
			// initializer stays null as well.
			JsonObjectInfoValues<AlsatroCheckoutResponse> objectInfo = new JsonObjectInfoValues<AlsatroCheckoutResponse>
			{
				ObjectCreator = () => new AlsatroCheckoutResponse(),
				ObjectWithParameterizedConstructorCreator = null,
				PropertyMetadataInitializer = _ => CreateCheckoutResponsePropertyInfos(options),
				ConstructorParameterMetadataInitializer = null,
				SerializeHandler = null
			};
			// The initializer lambda above captures options, so the property list built later uses
			// exactly the options passed to this method.
			typeInfo = JsonMetadataServices.CreateObjectInfo<AlsatroCheckoutResponse>(options, objectInfo);
			// Null leaves number handling to the options instead of overriding it for this one
			// type.
			typeInfo.NumberHandling = null;
		}
		typeInfo.OriginatingResolver = this;
		return typeInfo;
	}

	/// <summary>
	/// Device info is the type of the link-start request's Device member. It has no fast-path
	/// writer, so it always serializes through its three property infos.
	/// </summary>
	private JsonTypeInfo<AlsatroDeviceInfo> CreateDeviceInfoTypeInfo(JsonSerializerOptions options)
	{
		JsonTypeInfo<AlsatroDeviceInfo> typeInfo = default(JsonTypeInfo<AlsatroDeviceInfo>);
		if (!TryCreateValueInfo<AlsatroDeviceInfo>(options, out typeInfo))
		{
			JsonObjectInfoValues<AlsatroDeviceInfo> objectInfo = new JsonObjectInfoValues<AlsatroDeviceInfo>
			{
				ObjectCreator = () => new AlsatroDeviceInfo(),
				ObjectWithParameterizedConstructorCreator = null,
				PropertyMetadataInitializer = _ => CreateDeviceInfoPropertyInfos(options),
				ConstructorParameterMetadataInitializer = null,
				SerializeHandler = null
			};
			typeInfo = JsonMetadataServices.CreateObjectInfo<AlsatroDeviceInfo>(options, objectInfo);
			typeInfo.NumberHandling = null;
		}
		typeInfo.OriginatingResolver = this;
		return typeInfo;
	}

	/// <summary>
	/// Entitlements register WriteEntitlements as the fast path. That writer must keep the same
	/// three names in the same order as CreateEntitlementsPropertyInfos, or the output would depend
	/// on which path the serializer picks.
	/// </summary>
	private JsonTypeInfo<AlsatroEntitlements> CreateEntitlementsTypeInfo(JsonSerializerOptions options)
	{
		JsonTypeInfo<AlsatroEntitlements> typeInfo = default(JsonTypeInfo<AlsatroEntitlements>);
		if (!TryCreateValueInfo<AlsatroEntitlements>(options, out typeInfo))
		{
			JsonObjectInfoValues<AlsatroEntitlements> objectInfo = new JsonObjectInfoValues<AlsatroEntitlements>
			{
				ObjectCreator = () => new AlsatroEntitlements(),
				ObjectWithParameterizedConstructorCreator = null,
				PropertyMetadataInitializer = _ => CreateEntitlementsPropertyInfos(options),
				ConstructorParameterMetadataInitializer = null,
				SerializeHandler = WriteEntitlements
			};
			typeInfo = JsonMetadataServices.CreateObjectInfo<AlsatroEntitlements>(options, objectInfo);
			typeInfo.NumberHandling = null;
		}
		typeInfo.OriginatingResolver = this;
		return typeInfo;
	}

	/// <summary>
	/// Metadata-only type; when it is written, its Device member pulls in the device-info metadata
	/// for the nested object.
	/// </summary>
	private JsonTypeInfo<AlsatroLinkStartRequest> CreateLinkStartRequestInfo(JsonSerializerOptions options)
	{
		JsonTypeInfo<AlsatroLinkStartRequest> typeInfo = default(JsonTypeInfo<AlsatroLinkStartRequest>);
		if (!TryCreateValueInfo<AlsatroLinkStartRequest>(options, out typeInfo))
		{
			JsonObjectInfoValues<AlsatroLinkStartRequest> objectInfo = new JsonObjectInfoValues<AlsatroLinkStartRequest>
			{
				ObjectCreator = () => new AlsatroLinkStartRequest(),
				ObjectWithParameterizedConstructorCreator = null,
				PropertyMetadataInitializer = _ => CreateLinkStartRequestPropertyInfos(options),
				ConstructorParameterMetadataInitializer = null,
				SerializeHandler = null
			};
			typeInfo = JsonMetadataServices.CreateObjectInfo<AlsatroLinkStartRequest>(options, objectInfo);
			typeInfo.NumberHandling = null;
		}
		typeInfo.OriginatingResolver = this;
		return typeInfo;
	}

	/// <summary>
	/// Read path for the link-start reply: both token strings and the nested Me object are filled
	/// through setters on a freshly created instance.
	/// </summary>
	private JsonTypeInfo<AlsatroLinkStartResponse> CreateLinkStartResponseInfo(JsonSerializerOptions options)
	{
		JsonTypeInfo<AlsatroLinkStartResponse> typeInfo = default(JsonTypeInfo<AlsatroLinkStartResponse>);
		if (!TryCreateValueInfo<AlsatroLinkStartResponse>(options, out typeInfo))
		{
			JsonObjectInfoValues<AlsatroLinkStartResponse> objectInfo = new JsonObjectInfoValues<AlsatroLinkStartResponse>
			{
				ObjectCreator = () => new AlsatroLinkStartResponse(),
				ObjectWithParameterizedConstructorCreator = null,
				PropertyMetadataInitializer = _ => CreateLinkStartResponsePropertyInfos(options),
				ConstructorParameterMetadataInitializer = null,
				SerializeHandler = null
			};
			typeInfo = JsonMetadataServices.CreateObjectInfo<AlsatroLinkStartResponse>(options, objectInfo);
			typeInfo.NumberHandling = null;
		}
		typeInfo.OriginatingResolver = this;
		return typeInfo;
	}

	/// <summary>
	/// SerializeMeDto is registered for writing, so a member added to CreateMeDtoPropertyInfos must
	/// also be added to that writer to keep both outputs alike.
	/// </summary>
	private JsonTypeInfo<AlsatroMeDto> CreateMeDtoInfo(JsonSerializerOptions options)
	{
		JsonTypeInfo<AlsatroMeDto> typeInfo = default(JsonTypeInfo<AlsatroMeDto>);
		if (!TryCreateValueInfo<AlsatroMeDto>(options, out typeInfo))
		{
			JsonObjectInfoValues<AlsatroMeDto> objectInfo = new JsonObjectInfoValues<AlsatroMeDto>
			{
				ObjectCreator = () => new AlsatroMeDto(),
				ObjectWithParameterizedConstructorCreator = null,
				PropertyMetadataInitializer = _ => CreateMeDtoPropertyInfos(options),
				ConstructorParameterMetadataInitializer = null,
				SerializeHandler = SerializeMeDto
			};
			typeInfo = JsonMetadataServices.CreateObjectInfo<AlsatroMeDto>(options, objectInfo);
			typeInfo.NumberHandling = null;
		}
		typeInfo.OriginatingResolver = this;
		return typeInfo;
	}

	/// <summary>
	/// Metadata-only type; its members are read and written only through
	/// CreatePaymentOrderDtoPropertyInfos.
	/// </summary>
	private JsonTypeInfo<AlsatroPaymentOrderDto> CreatePaymentOrderDtoTypeInfo(JsonSerializerOptions options)
	{
		JsonTypeInfo<AlsatroPaymentOrderDto> typeInfo = default(JsonTypeInfo<AlsatroPaymentOrderDto>);
		if (!TryCreateValueInfo<AlsatroPaymentOrderDto>(options, out typeInfo))
		{
			JsonObjectInfoValues<AlsatroPaymentOrderDto> objectInfo = new JsonObjectInfoValues<AlsatroPaymentOrderDto>
			{
				ObjectCreator = () => new AlsatroPaymentOrderDto(),
				ObjectWithParameterizedConstructorCreator = null,
				PropertyMetadataInitializer = _ => CreatePaymentOrderDtoPropertyInfos(options),
				ConstructorParameterMetadataInitializer = null,
				SerializeHandler = null
			};
			typeInfo = JsonMetadataServices.CreateObjectInfo<AlsatroPaymentOrderDto>(options, objectInfo);
			typeInfo.NumberHandling = null;
		}
		typeInfo.OriginatingResolver = this;
		return typeInfo;
	}

	/// <summary>
	/// Metadata-only type; nothing here transforms the string members on the way in or out.
	/// </summary>
	private JsonTypeInfo<AlsatroSubscriptionResponse> CreateSubscriptionResponseTypeInfo(JsonSerializerOptions options)
	{
		JsonTypeInfo<AlsatroSubscriptionResponse> typeInfo = default(JsonTypeInfo<AlsatroSubscriptionResponse>);
		if (!TryCreateValueInfo<AlsatroSubscriptionResponse>(options, out typeInfo))
		{
			JsonObjectInfoValues<AlsatroSubscriptionResponse> objectInfo = new JsonObjectInfoValues<AlsatroSubscriptionResponse>
			{
				ObjectCreator = () => new AlsatroSubscriptionResponse(),
				ObjectWithParameterizedConstructorCreator = null,
				PropertyMetadataInitializer = _ => CreateSubscriptionResponsePropertyInfos(options),
				ConstructorParameterMetadataInitializer = null,
				SerializeHandler = null
			};
			typeInfo = JsonMetadataServices.CreateObjectInfo<AlsatroSubscriptionResponse>(options, objectInfo);
			typeInfo.NumberHandling = null;
		}
		typeInfo.OriginatingResolver = this;
		return typeInfo;
	}

	/// <summary>
	/// WriteSupportMessageDto is the fast path for writing; reading still uses the five property
	/// infos.
	/// </summary>
	private JsonTypeInfo<AlsatroSupportMessageDto> CreateSupportMessageTypeInfo(JsonSerializerOptions options)
	{
		JsonTypeInfo<AlsatroSupportMessageDto> typeInfo = default(JsonTypeInfo<AlsatroSupportMessageDto>);
		if (!TryCreateValueInfo<AlsatroSupportMessageDto>(options, out typeInfo))
		{
			JsonObjectInfoValues<AlsatroSupportMessageDto> objectInfo = new JsonObjectInfoValues<AlsatroSupportMessageDto>
			{
				ObjectCreator = () => new AlsatroSupportMessageDto(),
				ObjectWithParameterizedConstructorCreator = null,
				PropertyMetadataInitializer = _ => CreateSupportMessagePropertyInfos(options),
				ConstructorParameterMetadataInitializer = null,
				SerializeHandler = WriteSupportMessageDto
			};
			typeInfo = JsonMetadataServices.CreateObjectInfo<AlsatroSupportMessageDto>(options, objectInfo);
			typeInfo.NumberHandling = null;
		}
		typeInfo.OriginatingResolver = this;
		return typeInfo;
	}

	/// <summary>
	/// WriteSupportTicketDto is the fast path for writing; reading still uses the seven property
	/// infos.
	/// </summary>
	private JsonTypeInfo<AlsatroSupportTicketDto> CreateSupportTicketTypeInfo(JsonSerializerOptions options)
	{
		JsonTypeInfo<AlsatroSupportTicketDto> typeInfo = default(JsonTypeInfo<AlsatroSupportTicketDto>);
		if (!TryCreateValueInfo<AlsatroSupportTicketDto>(options, out typeInfo))
		{
			JsonObjectInfoValues<AlsatroSupportTicketDto> objectInfo = new JsonObjectInfoValues<AlsatroSupportTicketDto>
			{
				ObjectCreator = () => new AlsatroSupportTicketDto(),
				ObjectWithParameterizedConstructorCreator = null,
				PropertyMetadataInitializer = _ => CreateSupportTicketPropertyInfos(options),
				ConstructorParameterMetadataInitializer = null,
				SerializeHandler = WriteSupportTicketDto
			};
			typeInfo = JsonMetadataServices.CreateObjectInfo<AlsatroSupportTicketDto>(options, objectInfo);
			typeInfo.NumberHandling = null;
		}
		typeInfo.OriginatingResolver = this;
		return typeInfo;
	}

	/// <summary>
	/// CreateTariffProperties and WriteTariff are the two halves for the tariff DTO, and both must
	/// list the same members under the same names.
	/// </summary>
	private JsonTypeInfo<AlsatroTariffDto> CreateTariffTypeInfo(JsonSerializerOptions options)
	{
		JsonTypeInfo<AlsatroTariffDto> typeInfo = default(JsonTypeInfo<AlsatroTariffDto>);
		if (!TryCreateValueInfo<AlsatroTariffDto>(options, out typeInfo))
		{
			JsonObjectInfoValues<AlsatroTariffDto> objectInfo = new JsonObjectInfoValues<AlsatroTariffDto>
			{
				ObjectCreator = () => new AlsatroTariffDto(),
				ObjectWithParameterizedConstructorCreator = null,
				PropertyMetadataInitializer = _ => CreateTariffProperties(options),
				ConstructorParameterMetadataInitializer = null,
				SerializeHandler = WriteTariff
			};
			typeInfo = JsonMetadataServices.CreateObjectInfo<AlsatroTariffDto>(options, objectInfo);
			typeInfo.NumberHandling = null;
		}
		typeInfo.OriginatingResolver = this;
		return typeInfo;
	}

	/// <summary>
	/// Property names come from the same StringTable members the fast-path writers encode, so
	/// both paths read and write one set of JSON names.
	/// </summary>
	private static JsonPropertyInfo[] CreateCheckoutResponsePropertyInfos(JsonSerializerOptions options)
	{
		// The array length must equal the number of entries, and this order is the order members
		// are written on the metadata path. OrderId, AmountRub, Tariff and TariffDisplay share
		// StringTable names with the payment order DTO, so renaming one renames both. The string
		// setters use null-forgiving assignments, so a JSON null is stored as null in the
		// non-nullable properties.
		return new JsonPropertyInfo[5]
		{
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<Guid>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroCheckoutResponse),
				Getter = obj => ((AlsatroCheckoutResponse)obj).OrderId,
				Setter = (obj, value) => ((AlsatroCheckoutResponse)obj).OrderId = value,
				PropertyName = StringTable.jqq()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroCheckoutResponse),
				Getter = obj => ((AlsatroCheckoutResponse)obj).ConfirmationUrl,
				Setter = (obj, value) => ((AlsatroCheckoutResponse)obj).ConfirmationUrl = value!,
				PropertyName = StringTable.jqr()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<int>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroCheckoutResponse),
				Getter = obj => ((AlsatroCheckoutResponse)obj).AmountRub,
				Setter = (obj, value) => ((AlsatroCheckoutResponse)obj).AmountRub = value,
				PropertyName = StringTable.jqs()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroCheckoutResponse),
				Getter = obj => ((AlsatroCheckoutResponse)obj).Tariff,
				Setter = (obj, value) => ((AlsatroCheckoutResponse)obj).Tariff = value!,
				PropertyName = StringTable.jqt()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroCheckoutResponse),
				Getter = obj => ((AlsatroCheckoutResponse)obj).TariffDisplay,
				Setter = (obj, value) => ((AlsatroCheckoutResponse)obj).TariffDisplay = value!,
				PropertyName = StringTable.jqu()
			})
		};
	}

	/// <summary>
	/// OsMajor is an int. With NumberHandling left null on the type, whether a quoted number is
	/// accepted there depends on the options' own number handling.
	/// </summary>
	private static JsonPropertyInfo[] CreateDeviceInfoPropertyInfos(JsonSerializerOptions options)
	{
		return new JsonPropertyInfo[3]
		{
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroDeviceInfo),
				Getter = obj => ((AlsatroDeviceInfo)obj).Os,
				Setter = (obj, value) => ((AlsatroDeviceInfo)obj).Os = value!,
				PropertyName = StringTable.jqv()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<int>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroDeviceInfo),
				Getter = obj => ((AlsatroDeviceInfo)obj).OsMajor,
				Setter = (obj, value) => ((AlsatroDeviceInfo)obj).OsMajor = value,
				PropertyName = StringTable.jqw()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroDeviceInfo),
				Getter = obj => ((AlsatroDeviceInfo)obj).Model,
				Setter = (obj, value) => ((AlsatroDeviceInfo)obj).Model = value!,
				PropertyName = StringTable.jqx()
			})
		};
	}

	/// <summary>
	/// Three booleans in the order Dpi, Telegram, Vpn, the same order WriteEntitlements writes
	/// them.
	/// </summary>
	private static JsonPropertyInfo[] CreateEntitlementsPropertyInfos(JsonSerializerOptions options)
	{
		return new JsonPropertyInfo[3]
		{
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<bool>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroEntitlements),
				Getter = obj => ((AlsatroEntitlements)obj).Dpi,
				Setter = (obj, value) => ((AlsatroEntitlements)obj).Dpi = value,
				PropertyName = StringTable.jqy()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<bool>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroEntitlements),
				Getter = obj => ((AlsatroEntitlements)obj).Telegram,
				Setter = (obj, value) => ((AlsatroEntitlements)obj).Telegram = value,
				PropertyName = StringTable.hdu()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<bool>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroEntitlements),
				Getter = obj => ((AlsatroEntitlements)obj).Vpn,
				Setter = (obj, value) => ((AlsatroEntitlements)obj).Vpn = value,
				PropertyName = StringTable.gyr()
			})
		};
	}

	/// <summary>
	/// Code and Hwid are plain strings; Device is a nested object whose shape comes from
	/// CreateDeviceInfoPropertyInfos.
	/// </summary>
	private static JsonPropertyInfo[] CreateLinkStartRequestPropertyInfos(JsonSerializerOptions options)
	{
		return new JsonPropertyInfo[3]
		{
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroLinkStartRequest),
				Getter = obj => ((AlsatroLinkStartRequest)obj).Code,
				Setter = (obj, value) => ((AlsatroLinkStartRequest)obj).Code = value!,
				PropertyName = StringTable.jqz()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroLinkStartRequest),
				Getter = obj => ((AlsatroLinkStartRequest)obj).Hwid,
				Setter = (obj, value) => ((AlsatroLinkStartRequest)obj).Hwid = value!,
				PropertyName = StringTable.jra()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<AlsatroDeviceInfo>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroLinkStartRequest),
				Getter = obj => ((AlsatroLinkStartRequest)obj).Device,
				Setter = (obj, value) => ((AlsatroLinkStartRequest)obj).Device = value!,
				PropertyName = StringTable.jrb()
			})
		};
	}

	/// <summary>
	/// Me is declared nullable, so a JSON null for it is kept as null. The two token strings go
	/// through null-forgiving setters instead.
	/// </summary>
	private static JsonPropertyInfo[] CreateLinkStartResponsePropertyInfos(JsonSerializerOptions options)
	{
		return new JsonPropertyInfo[3]
		{
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroLinkStartResponse),
				Getter = obj => ((AlsatroLinkStartResponse)obj).AccessToken,
				Setter = (obj, value) => ((AlsatroLinkStartResponse)obj).AccessToken = value!,
				PropertyName = StringTable.jrc()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroLinkStartResponse),
				Getter = obj => ((AlsatroLinkStartResponse)obj).RefreshToken,
				Setter = (obj, value) => ((AlsatroLinkStartResponse)obj).RefreshToken = value!,
				PropertyName = StringTable.jrd()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<AlsatroMeDto?>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroLinkStartResponse),
				Getter = obj => ((AlsatroLinkStartResponse)obj).Me,
				Setter = (obj, value) => ((AlsatroLinkStartResponse)obj).Me = value,
				PropertyName = StringTable.jre()
			})
		};
	}

	/// <summary>
	/// Id, Body and CreatedAtUtc reuse the names of the support DTOs' members. ActionUrl and
	/// ActionLabel are the only nullable strings. The member order matches WriteNotificationDto
	/// line for line.
	/// </summary>
	private static JsonPropertyInfo[] CreateNotificationDtoPropertyInfos(JsonSerializerOptions options)
	{
		return new JsonPropertyInfo[8]
		{
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<Guid>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroNotificationDto),
				Getter = obj => ((AlsatroNotificationDto)obj).Id,
				Setter = (obj, value) => ((AlsatroNotificationDto)obj).Id = value,
				PropertyName = StringTable.jjj()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroNotificationDto),
				Getter = obj => ((AlsatroNotificationDto)obj).Title,
				Setter = (obj, value) => ((AlsatroNotificationDto)obj).Title = value!,
				PropertyName = StringTable.jrt()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroNotificationDto),
				Getter = obj => ((AlsatroNotificationDto)obj).Body,
				Setter = (obj, value) => ((AlsatroNotificationDto)obj).Body = value!,
				PropertyName = StringTable.jru()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroNotificationDto),
				Getter = obj => ((AlsatroNotificationDto)obj).Kind,
				Setter = (obj, value) => ((AlsatroNotificationDto)obj).Kind = value!,
				PropertyName = StringTable.jrv()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string?>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroNotificationDto),
				Getter = obj => ((AlsatroNotificationDto)obj).ActionUrl,
				Setter = (obj, value) => ((AlsatroNotificationDto)obj).ActionUrl = value,
				PropertyName = StringTable.jrw()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string?>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroNotificationDto),
				Getter = obj => ((AlsatroNotificationDto)obj).ActionLabel,
				Setter = (obj, value) => ((AlsatroNotificationDto)obj).ActionLabel = value,
				PropertyName = StringTable.jrx()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<DateTime>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroNotificationDto),
				Getter = obj => ((AlsatroNotificationDto)obj).CreatedAtUtc,
				Setter = (obj, value) => ((AlsatroNotificationDto)obj).CreatedAtUtc = value,
				PropertyName = StringTable.jry()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<bool>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroNotificationDto),
				Getter = obj => ((AlsatroNotificationDto)obj).IsMandatory,
				Setter = (obj, value) => ((AlsatroNotificationDto)obj).IsMandatory = value,
				PropertyName = StringTable.jrz()
			})
		};
	}

	/// <summary>
	/// OrderId, Tariff, TariffDisplay and AmountRub reuse the checkout response's names but sit in
	/// a different order, so the shared keys appear in different positions in the two DTOs' output.
	/// Status shares its name with the support ticket's Status. PaidAtUtc is a nullable DateTime,
	/// so a JSON null reads as null.
	/// </summary>
	private static JsonPropertyInfo[] CreatePaymentOrderDtoPropertyInfos(JsonSerializerOptions options)
	{
		return new JsonPropertyInfo[6]
		{
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<Guid>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroPaymentOrderDto),
				Getter = obj => ((AlsatroPaymentOrderDto)obj).OrderId,
				Setter = (obj, value) => ((AlsatroPaymentOrderDto)obj).OrderId = value,
				PropertyName = StringTable.jqq()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroPaymentOrderDto),
				Getter = obj => ((AlsatroPaymentOrderDto)obj).Status,
				Setter = (obj, value) => ((AlsatroPaymentOrderDto)obj).Status = value!,
				PropertyName = StringTable.jsa()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroPaymentOrderDto),
				Getter = obj => ((AlsatroPaymentOrderDto)obj).Tariff,
				Setter = (obj, value) => ((AlsatroPaymentOrderDto)obj).Tariff = value!,
				PropertyName = StringTable.jqt()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroPaymentOrderDto),
				Getter = obj => ((AlsatroPaymentOrderDto)obj).TariffDisplay,
				Setter = (obj, value) => ((AlsatroPaymentOrderDto)obj).TariffDisplay = value!,
				PropertyName = StringTable.jqu()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<int>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroPaymentOrderDto),
				Getter = obj => ((AlsatroPaymentOrderDto)obj).AmountRub,
				Setter = (obj, value) => ((AlsatroPaymentOrderDto)obj).AmountRub = value,
				PropertyName = StringTable.jqs()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<DateTime?>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroPaymentOrderDto),
				Getter = obj => ((AlsatroPaymentOrderDto)obj).PaidAtUtc,
				Setter = (obj, value) => ((AlsatroPaymentOrderDto)obj).PaidAtUtc = value,
				PropertyName = StringTable.jsb()
			})
		};
	}

	/// <summary>
	/// Of the four members, only Type is non-nullable. ContentBase64 and QrPngBase64 are read and
	/// written as plain strings, and nothing here decodes them.
	/// </summary>
	private static JsonPropertyInfo[] CreateSubscriptionResponsePropertyInfos(JsonSerializerOptions options)
	{
		return new JsonPropertyInfo[4]
		{
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroSubscriptionResponse),
				Getter = obj => ((AlsatroSubscriptionResponse)obj).Type,
				Setter = (obj, value) => ((AlsatroSubscriptionResponse)obj).Type = value!,
				PropertyName = StringTable.itx()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string?>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroSubscriptionResponse),
				Getter = obj => ((AlsatroSubscriptionResponse)obj).Url,
				Setter = (obj, value) => ((AlsatroSubscriptionResponse)obj).Url = value,
				PropertyName = StringTable.jsc()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string?>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroSubscriptionResponse),
				Getter = obj => ((AlsatroSubscriptionResponse)obj).ContentBase64,
				Setter = (obj, value) => ((AlsatroSubscriptionResponse)obj).ContentBase64 = value,
				PropertyName = StringTable.jsd()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string?>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroSubscriptionResponse),
				Getter = obj => ((AlsatroSubscriptionResponse)obj).QrPngBase64,
				Setter = (obj, value) => ((AlsatroSubscriptionResponse)obj).QrPngBase64 = value,
				PropertyName = StringTable.jse()
			})
		};
	}

	/// <summary>
	/// The order matches WriteSupportMessageDto: Id, IsFromAdmin, Body, HasLogs, CreatedAtUtc.
	/// </summary>
	private static JsonPropertyInfo[] CreateSupportMessagePropertyInfos(JsonSerializerOptions options)
	{
		return new JsonPropertyInfo[5]
		{
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<Guid>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroSupportMessageDto),
				Getter = obj => ((AlsatroSupportMessageDto)obj).Id,
				Setter = (obj, value) => ((AlsatroSupportMessageDto)obj).Id = value,
				PropertyName = StringTable.jjj()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<bool>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroSupportMessageDto),
				Getter = obj => ((AlsatroSupportMessageDto)obj).IsFromAdmin,
				Setter = (obj, value) => ((AlsatroSupportMessageDto)obj).IsFromAdmin = value,
				PropertyName = StringTable.jsf()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroSupportMessageDto),
				Getter = obj => ((AlsatroSupportMessageDto)obj).Body,
				Setter = (obj, value) => ((AlsatroSupportMessageDto)obj).Body = value!,
				PropertyName = StringTable.jru()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<bool>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroSupportMessageDto),
				Getter = obj => ((AlsatroSupportMessageDto)obj).HasLogs,
				Setter = (obj, value) => ((AlsatroSupportMessageDto)obj).HasLogs = value,
				PropertyName = StringTable.jsg()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<DateTime>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroSupportMessageDto),
				Getter = obj => ((AlsatroSupportMessageDto)obj).CreatedAtUtc,
				Setter = (obj, value) => ((AlsatroSupportMessageDto)obj).CreatedAtUtc = value,
				PropertyName = StringTable.jry()
			})
		};
	}

	/// <summary>
	/// Seven members in the order WriteSupportTicketDto writes them. Status shares its name with
	/// the payment order DTO, and CreatedAtUtc shares its name with the notification and message
	/// DTOs.
	/// </summary>
	private static JsonPropertyInfo[] CreateSupportTicketPropertyInfos(JsonSerializerOptions options)
	{
		return new JsonPropertyInfo[7]
		{
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<Guid>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroSupportTicketDto),
				Getter = obj => ((AlsatroSupportTicketDto)obj).Id,
				Setter = (obj, value) => ((AlsatroSupportTicketDto)obj).Id = value,
				PropertyName = StringTable.jjj()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroSupportTicketDto),
				Getter = obj => ((AlsatroSupportTicketDto)obj).Subject,
				Setter = (obj, value) => ((AlsatroSupportTicketDto)obj).Subject = value!,
				PropertyName = StringTable.jsh()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroSupportTicketDto),
				Getter = obj => ((AlsatroSupportTicketDto)obj).Status,
				Setter = (obj, value) => ((AlsatroSupportTicketDto)obj).Status = value!,
				PropertyName = StringTable.jsa()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<bool>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroSupportTicketDto),
				Getter = obj => ((AlsatroSupportTicketDto)obj).UserUnread,
				Setter = (obj, value) => ((AlsatroSupportTicketDto)obj).UserUnread = value,
				PropertyName = StringTable.jsi()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<bool>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroSupportTicketDto),
				Getter = obj => ((AlsatroSupportTicketDto)obj).LogRequested,
				Setter = (obj, value) => ((AlsatroSupportTicketDto)obj).LogRequested = value,
				PropertyName = StringTable.jsj()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<DateTime>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroSupportTicketDto),
				Getter = obj => ((AlsatroSupportTicketDto)obj).CreatedAtUtc,
				Setter = (obj, value) => ((AlsatroSupportTicketDto)obj).CreatedAtUtc = value,
				PropertyName = StringTable.jry()
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<DateTime>
			{
				IsProperty = true, IsPublic = true, DeclaringType = typeof(AlsatroSupportTicketDto),
				Getter = obj => ((AlsatroSupportTicketDto)obj).UpdatedAtUtc,
				Setter = (obj, value) => ((AlsatroSupportTicketDto)obj).UpdatedAtUtc = value,
				PropertyName = StringTable.jsk()
			})
		};
	}

	/// <summary>
	/// This fast-path writer consults no options, so every member is written whatever ignore or
	/// naming settings the options carry. For Dpi=true, Telegram=false, Vpn=true it writes an
	/// object whose three boolean members appear in that order.
	/// </summary>
	private void WriteEntitlements(Utf8JsonWriter writer, AlsatroEntitlements? value)
	{
		// A null instance becomes a JSON null literal, not an empty object.
		if (value == null)
		{
			writer.WriteNullValue();
			return;
		}
		writer.WriteStartObject();
		writer.WriteBoolean(dpiName, value.Dpi);
		writer.WriteBoolean(encodedName10, value.Telegram);
		writer.WriteBoolean(encodedName11, value.Vpn);
		writer.WriteEndObject();
	}

	/// <summary>
	/// The parameter is non-nullable, yet it is still checked for null. A null ActionUrl or
	/// ActionLabel comes out as a JSON null, because WriteString with a null string value writes
	/// the null literal.
	/// </summary>
	private void WriteNotificationDto(Utf8JsonWriter writer, AlsatroNotificationDto value)
	{
		if (value == null)
		{
			writer.WriteNullValue();
			return;
		}
		writer.WriteStartObject();
		// Guid values are written in the hyphenated 36-character form and DateTime values in ISO
		// 8601 round-trip form; the library's default converters read both back on the metadata
		// path.
		writer.WriteString(IdJsonName, value.Id);
		writer.WriteString(TitleJsonName, value.Title);
		writer.WriteString(BodyJsonName, value.Body);
		writer.WriteString(KindJsonName, value.Kind);
		writer.WriteString(ActionUrlJsonName, value.ActionUrl);
		writer.WriteString(ActionLabelJsonName, value.ActionLabel);
		writer.WriteString(encodedCreatedAtUtc, value.CreatedAtUtc);
		writer.WriteBoolean(IsMandatoryJsonName, value.IsMandatory);
		writer.WriteEndObject();
	}

	/// <summary>
	/// Mirrors CreateSupportMessagePropertyInfos member for member. Adding a member to one without
	/// the other would make fast-path output differ from metadata output.
	/// </summary>
	private void WriteSupportMessageDto(Utf8JsonWriter writer, AlsatroSupportMessageDto value)
	{
		if (value == null)
		{
			writer.WriteNullValue();
			return;
		}
		writer.WriteStartObject();
		writer.WriteString(IdJsonName, value.Id);
		writer.WriteBoolean(encodedIsFromAdmin, value.IsFromAdmin);
		writer.WriteString(BodyJsonName, value.Body);
		writer.WriteBoolean(encodedHasLogs, value.HasLogs);
		writer.WriteString(encodedCreatedAtUtc, value.CreatedAtUtc);
		writer.WriteEndObject();
	}

	/// <summary>
	/// Writes the seven ticket members with the same names the property infos use. UpdatedAtUtc
	/// comes last on both paths, after CreatedAtUtc.
	/// </summary>
	private void WriteSupportTicketDto(Utf8JsonWriter writer, AlsatroSupportTicketDto value)
	{
		if (value == null)
		{
			writer.WriteNullValue();
			return;
		}
		writer.WriteStartObject();
		writer.WriteString(IdJsonName, value.Id);
		writer.WriteString(SubjectJsonName, value.Subject);
		writer.WriteString(StatusJsonName, value.Status);
		writer.WriteBoolean(UserUnreadJsonName, value.UserUnread);
		// LogRequested and UserUnread are the two boolean members, each written as a JSON true or
		// false literal.
		writer.WriteBoolean(encodedLogRequested, value.LogRequested);
		writer.WriteString(encodedCreatedAtUtc, value.CreatedAtUtc);
		writer.WriteString(UpdatedAtUtcJsonName, value.UpdatedAtUtc);
		writer.WriteEndObject();
	}
}
