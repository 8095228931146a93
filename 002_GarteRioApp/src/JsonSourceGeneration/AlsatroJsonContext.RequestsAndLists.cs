/*
 * Supplies System.Text.Json metadata and fast-path writers for several request types and for lists
 * of notification, support message, support ticket and tariff DTOs, as part of a partial
 * serializer context. Each public typed property caches the JsonTypeInfo that Options.GetTypeInfo
 * returns for its type in a backing field on first access. Each Create…Info method either takes
 * the info from TryCreateValueInfo or builds an object or list info from an ObjectCreator, a
 * lazily built property array and a SerializeHandler, then stamps this context as
 * OriginatingResolver. The Serialize… handlers write JSON directly with Utf8JsonWriter, and the
 * list handlers hand each element to a per-item Write… method.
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
	/// Builds the two property descriptors for LoginRequest, Login then Password. Each getter and
	/// setter casts the boxed object to LoginRequest, so an object of any other type throws
	/// InvalidCastException. JsonPropertyName is null, so the serialized name comes from the
	/// StringTable PropertyName after the options' naming policy is applied.
	/// </summary>
	private static JsonPropertyInfo[] CreateLoginProperties(JsonSerializerOptions options)
	{
		return new JsonPropertyInfo[2]
		{
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(LoginRequest),
				Converter = null,
				Getter = (object obj) => ((LoginRequest)obj).Login,
				Setter = delegate(object obj, string value)
				{
					((LoginRequest)obj).Login = value;
				},
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = null,
				PropertyName = StringTable.goi(),
				JsonPropertyName = null
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(LoginRequest),
				Converter = null,
				Getter = (object obj) => ((LoginRequest)obj).Password,
				Setter = delegate(object obj, string value)
				{
					((LoginRequest)obj).Password = value;
				},
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = null,
				PropertyName = StringTable.goj(),
				JsonPropertyName = null
			})
		};
	}

	/// <summary>
	/// Fast-path writer for LoginRequest, writing keys from LoginJsonName and PasswordJsonName.
	/// Those keys should stay in step with the PropertyName values in CreateLoginProperties, or
	/// this path and the metadata-driven path would emit different JSON.
	/// </summary>
	private void SerializeLoginRequest(Utf8JsonWriter writer, LoginRequest value)
	{
		// A null request becomes the literal null, not an empty object.
		if (value == null)
		{
			writer.WriteNullValue();
			return;
		}
		writer.WriteStartObject();
		// WriteString emits JSON null for a null string, so a missing Login still writes its key,
		// for example {"…":null,"…":"secret"}.
		writer.WriteString(LoginJsonName, value.Login);
		writer.WriteString(PasswordJsonName, value.Password);
		writer.WriteEndObject();
	}

	/// <summary>
	/// Lazy cache: the first read calls Options.GetTypeInfo and stores the result, and later reads
	/// return the field. If the options resolve a differently typed info, the cast throws
	/// InvalidCastException.
	/// </summary>
	public JsonTypeInfo<RefreshTokenRequest> RefreshApiRequest => refreshTokenRequestInfo ?? (refreshTokenRequestInfo = (JsonTypeInfo<RefreshTokenRequest>)Options.GetTypeInfo(typeof(RefreshTokenRequest)));

	/// <summary>
	/// Produces the type info for RefreshTokenRequest. The request and list infos below follow the
	/// same shape.
	/// </summary>
	private JsonTypeInfo<RefreshTokenRequest> CreateRefreshTokenRequestInfo(JsonSerializerOptions options)
	{
		JsonTypeInfo<RefreshTokenRequest> typeInfo = default(JsonTypeInfo<RefreshTokenRequest>);
		// When TryCreateValueInfo returns true, its typeInfo is kept and the object-metadata block
		// is skipped entirely.
		if (!TryCreateValueInfo<RefreshTokenRequest>(options, out typeInfo))
		{
			JsonObjectInfoValues<RefreshTokenRequest> objectInfo = new JsonObjectInfoValues<RefreshTokenRequest>
			{
				ObjectCreator = () => new RefreshTokenRequest(),
				ObjectWithParameterizedConstructorCreator = null,
				PropertyMetadataInitializer = _ => CreateRefreshTokenProperties(options),
				ConstructorParameterMetadataInitializer = null,
				SerializeHandler = SerializeRefreshTokenRequest
			};
			// CreateObjectInfo ties together the parameterless creator, the property initializer
			// and the fast-path handler. With no parameterized constructor creator,
			// deserialization sets each property through its setter after construction.
			typeInfo = JsonMetadataServices.CreateObjectInfo<RefreshTokenRequest>(options, objectInfo);
			// A null NumberHandling means the options' own number handling applies.
			typeInfo.NumberHandling = null;
		}
		// Runs on both branches, so an info obtained from TryCreateValueInfo is also marked as
		// coming from this context.
		typeInfo.OriginatingResolver = this;
		return typeInfo;
	}

	/// <summary>
	/// Single descriptor for RefreshTokenRequest.RefreshToken, with its name taken from
	/// StringTable.joz().
	/// </summary>
	private static JsonPropertyInfo[] CreateRefreshTokenProperties(JsonSerializerOptions options)
	{
		return new JsonPropertyInfo[1]
		{
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(RefreshTokenRequest),
				Converter = null,
				Getter = (object obj) => ((RefreshTokenRequest)obj).RefreshToken,
				Setter = delegate(object obj, string value)
				{
					((RefreshTokenRequest)obj).RefreshToken = value;
				},
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = null,
				PropertyName = StringTable.joz(),
				JsonPropertyName = null
			})
		};
	}

	/// <summary>
	/// Writes a single-key object. The key comes from RefreshTokenJsonName and must match the name in
	/// CreateRefreshTokenProperties.
	/// </summary>
	private void SerializeRefreshTokenRequest(Utf8JsonWriter writer, RefreshTokenRequest value)
	{
		if (value == null)
		{
			writer.WriteNullValue();
			return;
		}
		writer.WriteStartObject();
		// A null RefreshToken still writes the key, with a JSON null value.
		writer.WriteString(RefreshTokenJsonName, value.RefreshToken);
		writer.WriteEndObject();
	}

	/// <summary>
	/// The cached accessor for ReplySupportRequest, shaped like RefreshApiRequest and sharing its
	/// first-access caching.
	/// </summary>
	public JsonTypeInfo<ReplySupportRequest> ReplySupportRequest => replySupportRequestInfo ?? (replySupportRequestInfo = (JsonTypeInfo<ReplySupportRequest>)Options.GetTypeInfo(typeof(ReplySupportRequest)));

	/// <summary>
	/// Builds the ReplySupportRequest info in the same way, pairing CreateReplySupportProperties
	/// with SerializeReplySupportRequest.
	/// </summary>
	private JsonTypeInfo<ReplySupportRequest> CreateReplySupportRequestInfo(JsonSerializerOptions options)
	{
		JsonTypeInfo<ReplySupportRequest> typeInfo = default(JsonTypeInfo<ReplySupportRequest>);
		if (!TryCreateValueInfo<ReplySupportRequest>(options, out typeInfo))
		{
			JsonObjectInfoValues<ReplySupportRequest> objectInfo = new JsonObjectInfoValues<ReplySupportRequest>
			{
				ObjectCreator = () => new ReplySupportRequest(),
				ObjectWithParameterizedConstructorCreator = null,
				PropertyMetadataInitializer = _ => CreateReplySupportProperties(options),
				ConstructorParameterMetadataInitializer = null,
				SerializeHandler = SerializeReplySupportRequest
			};
			typeInfo = JsonMetadataServices.CreateObjectInfo<ReplySupportRequest>(options, objectInfo);
			typeInfo.NumberHandling = null;
		}
		typeInfo.OriginatingResolver = this;
		return typeInfo;
	}

	/// <summary>
	/// Two descriptors, Body then Logs, both strings, with names from StringTable.jpr() and
	/// StringTable.jqn().
	/// </summary>
	private static JsonPropertyInfo[] CreateReplySupportProperties(JsonSerializerOptions options)
	{
		return new JsonPropertyInfo[2]
		{
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(ReplySupportRequest),
				Converter = null,
				Getter = (object obj) => ((ReplySupportRequest)obj).Body,
				Setter = delegate(object obj, string value)
				{
					((ReplySupportRequest)obj).Body = value;
				},
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = null,
				PropertyName = StringTable.jpr(),
				JsonPropertyName = null
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(ReplySupportRequest),
				Converter = null,
				Getter = (object obj) => ((ReplySupportRequest)obj).Logs,
				Setter = delegate(object obj, string value)
				{
					((ReplySupportRequest)obj).Logs = value;
				},
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = null,
				PropertyName = StringTable.jqn(),
				JsonPropertyName = null
			})
		};
	}

	/// <summary>
	/// Writes Body and then Logs in the same order as the descriptor array; each null value becomes
	/// a JSON null.
	/// </summary>
	private void SerializeReplySupportRequest(Utf8JsonWriter writer, ReplySupportRequest value)
	{
		if (value == null)
		{
			writer.WriteNullValue();
			return;
		}
		writer.WriteStartObject();
		writer.WriteString(BodyJsonName, value.Body);
		writer.WriteString(LogsJsonName, value.Logs);
		writer.WriteEndObject();
	}

	/// <summary>
	/// The property is named for resending verification but its type is EmailRequest, so every use
	/// of EmailRequest through this context shares this one cached info.
	/// </summary>
	public JsonTypeInfo<EmailRequest> ResendVerificationApiRequest => emailRequestInfo ?? (emailRequestInfo = (JsonTypeInfo<EmailRequest>)Options.GetTypeInfo(typeof(EmailRequest)));

	/// <summary>
	/// Builds the EmailRequest info with CreateResendVerificationProperties and
	/// SerializeResendVerificationRequest.
	/// </summary>
	private JsonTypeInfo<EmailRequest> CreateResendVerificationRequestInfo(JsonSerializerOptions options)
	{
		JsonTypeInfo<EmailRequest> typeInfo = default(JsonTypeInfo<EmailRequest>);
		if (!TryCreateValueInfo<EmailRequest>(options, out typeInfo))
		{
			JsonObjectInfoValues<EmailRequest> objectInfo = new JsonObjectInfoValues<EmailRequest>
			{
				ObjectCreator = () => new EmailRequest(),
				ObjectWithParameterizedConstructorCreator = null,
				PropertyMetadataInitializer = _ => CreateResendVerificationProperties(options),
				ConstructorParameterMetadataInitializer = null,
				SerializeHandler = SerializeResendVerificationRequest
			};
			typeInfo = JsonMetadataServices.CreateObjectInfo<EmailRequest>(options, objectInfo);
			typeInfo.NumberHandling = null;
		}
		typeInfo.OriginatingResolver = this;
		return typeInfo;
	}

	/// <summary>
	/// One descriptor, for Email, named by StringTable.jpc().
	/// </summary>
	private static JsonPropertyInfo[] CreateResendVerificationProperties(JsonSerializerOptions options)
	{
		return new JsonPropertyInfo[1]
		{
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(EmailRequest),
				Converter = null,
				Getter = (object obj) => ((EmailRequest)obj).Email,
				Setter = delegate(object obj, string value)
				{
					((EmailRequest)obj).Email = value;
				},
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = null,
				PropertyName = StringTable.jpc(),
				JsonPropertyName = null
			})
		};
	}

	/// <summary>
	/// Writes a one-key object whose key is emailName; that key needs to match the Email
	/// descriptor's name.
	/// </summary>
	private void SerializeResendVerificationRequest(Utf8JsonWriter writer, EmailRequest value)
	{
		if (value == null)
		{
			writer.WriteNullValue();
			return;
		}
		writer.WriteStartObject();
		writer.WriteString(emailName, value.Email);
		writer.WriteEndObject();
	}

	/// <summary>
	/// The cached accessor for NicknameRequest.
	/// </summary>
	public JsonTypeInfo<NicknameRequest> UpdateNicknameApiRequest => nicknameRequestInfo ?? (nicknameRequestInfo = (JsonTypeInfo<NicknameRequest>)Options.GetTypeInfo(typeof(NicknameRequest)));

	/// <summary>
	/// Builds the NicknameRequest info around CreateUpdateNicknameProperties and
	/// SerializeUpdateNicknameRequest.
	/// </summary>
	private JsonTypeInfo<NicknameRequest> CreateUpdateNicknameRequestInfo(JsonSerializerOptions options)
	{
		JsonTypeInfo<NicknameRequest> typeInfo = default(JsonTypeInfo<NicknameRequest>);
		if (!TryCreateValueInfo<NicknameRequest>(options, out typeInfo))
		{
			JsonObjectInfoValues<NicknameRequest> objectInfo = new JsonObjectInfoValues<NicknameRequest>
			{
				ObjectCreator = () => new NicknameRequest(),
				ObjectWithParameterizedConstructorCreator = null,
				PropertyMetadataInitializer = _ => CreateUpdateNicknameProperties(options),
				ConstructorParameterMetadataInitializer = null,
				SerializeHandler = SerializeUpdateNicknameRequest
			};
			typeInfo = JsonMetadataServices.CreateObjectInfo<NicknameRequest>(options, objectInfo);
			typeInfo.NumberHandling = null;
		}
		typeInfo.OriginatingResolver = this;
		return typeInfo;
	}

	/// <summary>
	/// One descriptor, for Nickname, named by StringTable.jpd().
	/// </summary>
	private static JsonPropertyInfo[] CreateUpdateNicknameProperties(JsonSerializerOptions options)
	{
		return new JsonPropertyInfo[1]
		{
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(NicknameRequest),
				Converter = null,
				Getter = (object obj) => ((NicknameRequest)obj).Nickname,
				Setter = delegate(object obj, string value)
				{
					((NicknameRequest)obj).Nickname = value;
				},
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = null,
				PropertyName = StringTable.jpd(),
				JsonPropertyName = null
			})
		};
	}

	/// <summary>
	/// The key comes from NicknameJsonName and must match the PropertyName set in
	/// CreateUpdateNicknameProperties.
	/// </summary>
	private void SerializeUpdateNicknameRequest(Utf8JsonWriter writer, NicknameRequest value)
	{
		if (value == null)
		{
			writer.WriteNullValue();
			return;
		}
		writer.WriteStartObject();
		writer.WriteString(NicknameJsonName, value.Nickname);
		writer.WriteEndObject();
	}

	/// <summary>
	/// The cached accessor for List&lt;AlsatroNotificationDto&gt;, read through the same lazy
	/// pattern as the request properties.
	/// </summary>
	public JsonTypeInfo<List<AlsatroNotificationDto>> ListAlsatroNotificationDto => notificationDtoListInfo ?? (notificationDtoListInfo = (JsonTypeInfo<List<AlsatroNotificationDto>>)Options.GetTypeInfo(typeof(List<AlsatroNotificationDto>)));

	/// <summary>
	/// Builds collection metadata rather than object metadata. CreateListInfo needs only a creator
	/// and a handler, and deserialization adds elements to the new List.
	/// </summary>
	private JsonTypeInfo<List<AlsatroNotificationDto>> CreateNotificationListInfo(JsonSerializerOptions options)
	{
		JsonTypeInfo<List<AlsatroNotificationDto>> typeInfo = default(JsonTypeInfo<List<AlsatroNotificationDto>>);
		if (!TryCreateValueInfo<List<AlsatroNotificationDto>>(options, out typeInfo))
		{
			JsonCollectionInfoValues<List<AlsatroNotificationDto>> collectionInfo = new JsonCollectionInfoValues<List<AlsatroNotificationDto>>
			{
				ObjectCreator = () => new List<AlsatroNotificationDto>(),
				SerializeHandler = SerializeNotificationList
			};
			// The second type argument fixes the element type, and the serializer resolves that
			// element's own info for reading.
			typeInfo = JsonMetadataServices.CreateListInfo<List<AlsatroNotificationDto>, AlsatroNotificationDto>(options, collectionInfo);
			typeInfo.NumberHandling = null;
		}
		typeInfo.OriginatingResolver = this;
		return typeInfo;
	}

	/// <summary>
	/// Writes the list as a JSON array by index. A list of two items visits indexes 0 and 1, then
	/// stops at index 2, giving [a,b]. An empty list gives [], and a null list gives null.
	/// </summary>
	private void SerializeNotificationList(Utf8JsonWriter writer, List<AlsatroNotificationDto> value)
	{
		if (value == null)
		{
			writer.WriteNullValue();
			return;
		}
		writer.WriteStartArray();
		int index = 0;
		while (true)
		{
			if (index >= value.Count)
			{
				break;
			}
			// Each element goes through WriteNotificationDto; what that method does with a null
			// element is up to it.
			WriteNotificationDto(writer, value[index]);
			index++;
		}
		writer.WriteEndArray();
	}

	/// <summary>
	/// The cached accessor for List&lt;AlsatroSupportMessageDto&gt;.
	/// </summary>
	public JsonTypeInfo<List<AlsatroSupportMessageDto>> ListAlsatroSupportMessageDto => supportMessageListInfo ?? (supportMessageListInfo = (JsonTypeInfo<List<AlsatroSupportMessageDto>>)Options.GetTypeInfo(typeof(List<AlsatroSupportMessageDto>)));

	private JsonTypeInfo<List<AlsatroSupportMessageDto>> CreateSupportMessageListInfo(JsonSerializerOptions options)
	{
		JsonTypeInfo<List<AlsatroSupportMessageDto>> typeInfo = default(JsonTypeInfo<List<AlsatroSupportMessageDto>>);
		if (!TryCreateValueInfo<List<AlsatroSupportMessageDto>>(options, out typeInfo))
		{
			// SerializeHandler = SerializeSupportMessageList, the
			// List<AlsatroSupportMessageDto> writer, not the notification
			// writer.
			JsonCollectionInfoValues<List<AlsatroSupportMessageDto>> collectionInfo = new JsonCollectionInfoValues<List<AlsatroSupportMessageDto>>
			{
				ObjectCreator = () => new List<AlsatroSupportMessageDto>(),
				SerializeHandler = SerializeSupportMessageList
			};
			// Registers the list with AlsatroSupportMessageDto as its element type.
			typeInfo = JsonMetadataServices.CreateListInfo<List<AlsatroSupportMessageDto>, AlsatroSupportMessageDto>(options, collectionInfo);
			typeInfo.NumberHandling = null;
		}
		typeInfo.OriginatingResolver = this;
		return typeInfo;
	}

	/// <summary>
	/// Unlike this writer, the notification and tariff list writers share one name
	/// (SerializeNotificationList) and differ only by list element type.
	/// Each SerializeHandler assignment picks its overload by that type, so renaming one overload
	/// or changing its parameter type silently rebinds or breaks the list infos that point at it.
	/// </summary>
	private void SerializeSupportMessageList(Utf8JsonWriter writer, List<AlsatroSupportMessageDto> value)
	{
		if (value == null)
		{
			writer.WriteNullValue();
			return;
		}
		writer.WriteStartArray();
		int index = 0;
		while (true)
		{
			if (index >= value.Count)
			{
				break;
			}
			// Each element is written by WriteSupportMessageDto, within the array this method
			// opened.
			WriteSupportMessageDto(writer, value[index]);
			index++;
		}
		writer.WriteEndArray();
	}

	/// <summary>
	/// The cached accessor for List&lt;AlsatroSupportTicketDto&gt;.
	/// </summary>
	public JsonTypeInfo<List<AlsatroSupportTicketDto>> ListAlsatroSupportTicketDto => supportTicketListInfo ?? (supportTicketListInfo = (JsonTypeInfo<List<AlsatroSupportTicketDto>>)Options.GetTypeInfo(typeof(List<AlsatroSupportTicketDto>)));

	/// <summary>
	/// Same collection pattern, for support tickets.
	/// </summary>
	private JsonTypeInfo<List<AlsatroSupportTicketDto>> CreateSupportTicketListInfo(JsonSerializerOptions options)
	{
		JsonTypeInfo<List<AlsatroSupportTicketDto>> typeInfo = default(JsonTypeInfo<List<AlsatroSupportTicketDto>>);
		if (!TryCreateValueInfo<List<AlsatroSupportTicketDto>>(options, out typeInfo))
		{
			// The handler is the List<AlsatroSupportTicketDto> writer,
			// which writes each item with WriteSupportTicketDto.
			JsonCollectionInfoValues<List<AlsatroSupportTicketDto>> collectionInfo = new JsonCollectionInfoValues<List<AlsatroSupportTicketDto>>
			{
				ObjectCreator = () => new List<AlsatroSupportTicketDto>(),
				SerializeHandler = SerializeSupportTicketList
			};
			// Registers the list with AlsatroSupportTicketDto as its element type.
			typeInfo = JsonMetadataServices.CreateListInfo<List<AlsatroSupportTicketDto>, AlsatroSupportTicketDto>(options, collectionInfo);
			typeInfo.NumberHandling = null;
		}
		typeInfo.OriginatingResolver = this;
		return typeInfo;
	}

	/// <summary>
	/// Array writer for tickets, with the same null, empty and index-bound behaviour as
	/// SerializeNotificationList.
	/// </summary>
	private void SerializeSupportTicketList(Utf8JsonWriter writer, List<AlsatroSupportTicketDto> value)
	{
		if (value == null)
		{
			writer.WriteNullValue();
			return;
		}
		writer.WriteStartArray();
		int index = 0;
		while (true)
		{
			if (index >= value.Count)
			{
				break;
			}
			// Each ticket is written by WriteSupportTicketDto.
			WriteSupportTicketDto(writer, value[index]);
			index++;
		}
		writer.WriteEndArray();
	}

	/// <summary>
	/// The cached accessor for List&lt;AlsatroTariffDto&gt;, backed by tariffListInfo and resolved
	/// through Options.GetTypeInfo on first access.
	/// </summary>
	public JsonTypeInfo<List<AlsatroTariffDto>> ListAlsatroTariffDto => tariffListInfo ?? (tariffListInfo = (JsonTypeInfo<List<AlsatroTariffDto>>)Options.GetTypeInfo(typeof(List<AlsatroTariffDto>)));
}
