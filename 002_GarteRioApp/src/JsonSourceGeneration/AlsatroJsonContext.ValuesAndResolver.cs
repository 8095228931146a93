/*
 * Supplies System.Text.Json metadata for the app's model types, four model lists and several
 * primitive values, through a JsonSerializerContext that also acts as its own
 * IJsonTypeInfoResolver. A lookup starts at a typed property such as DateTime and goes through
 * Options.GetTypeInfo. When this context is the options' resolver, that call reaches the explicit
 * IJsonTypeInfoResolver.GetTypeInfo below, which matches the exact type and calls the matching
 * Create…Info method. Each Create…Info method in this file first lets a converter registered in
 * the options take over, via TryCreateValueInfo, FindConverter and ResolveConverter, and falls
 * back to built-in converters or list metadata only when none matches. The static defaultOptions
 * (case-insensitive reads, camelCase names) back both Default and GeneratedSerializerOptions, and
 * property names are pre-encoded once into static fields.
 */
#pragma warning disable CS0162, CS0219, CS0618, CS0612, CS0649, IDE0059, IDE1006, SYSLIB1104, SYSLIB1220

#nullable enable

namespace JsonSourceGeneration
{
    internal partial class AlsatroJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the metadata for List&lt;AlsatroTariffDto&gt;. A user converter registered in the
        /// options wins outright. Otherwise the metadata gets a parameterless list factory for
        /// reading and SerializeNotificationList as the writing fast path.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::GarteRio.App.Models.AlsatroTariffDto>> CreateTariffListInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            // On success jsonTypeInfo already wraps the user converter, so the list-specific setup
            // below is skipped completely.
            if (!TryCreateValueInfo<global::System.Collections.Generic.List<global::GarteRio.App.Models.AlsatroTariffDto>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::GarteRio.App.Models.AlsatroTariffDto>> jsonTypeInfo))
            {
                // ObjectCreator is what deserialization uses to get an empty list before adding
                // elements. SerializeHandler lets serialization write the array directly instead
                // of walking the elements through converters.
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::GarteRio.App.Models.AlsatroTariffDto>> objectInfo = new()
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::GarteRio.App.Models.AlsatroTariffDto>(),
                    SerializeHandler = SerializeNotificationList
                };

                // Passing AlsatroTariffDto as the element type argument tells the metadata
                // services how to read each array item.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::GarteRio.App.Models.AlsatroTariffDto>, global::GarteRio.App.Models.AlsatroTariffDto>(options, objectInfo);
                // Resets number handling on the list metadata so that no quoted-number or
                // named-literal behaviour is set at this level.
                jsonTypeInfo.NumberHandling = default;
            }

            // Set in both branches, so metadata built from a user converter is also marked as
            // coming from this resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes a List&lt;AlsatroTariffDto&gt; as a JSON array. A null list becomes the JSON
        /// literal null rather than an empty array, and an empty list becomes []. For example, a
        /// list of two tariffs produces [ , ] filled by two WriteTariff calls, with item 0 written
        /// first.
        /// </summary>
        private void SerializeNotificationList(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::GarteRio.App.Models.AlsatroTariffDto>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
            }
            else
            {
                writer.WriteStartArray();

                // Walks the list by index in list order, so the array order matches the list order
                // exactly.
                for (int i = 0; i < value.Count; i++)
                {
                    WriteTariff(writer, value[i]);
                }

                // Must pair with WriteStartArray above, or the writer is left inside an unclosed
                // array and the next write or flush fails validation.
                writer.WriteEndArray();
            }
        }

        /// <summary>
        /// Defines the source-generated JSON serialization contract for the given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime> DateTime
        {
            // Fetches the DateTime metadata lazily on first read and caches it in the backing
            // field. The cast holds because the resolver returns JsonTypeInfo<DateTime> for
            // typeof(DateTime). The ??= is not atomic, so two threads reading at the same time may
            // both fetch, and the later write wins.
            get => dateTimeInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime>)Options.GetTypeInfo(typeof(global::System.DateTime));
        }

        /// <summary>
        /// If no converter in the options claims DateTime, falls back to the library's built-in
        /// DateTimeConverter.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime> CreateDateTimeInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<global::System.DateTime>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateTime>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DateTimeConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime?> NullableDateTime
        {
            // Same lazy caching pattern as DateTime, here for Nullable<DateTime>.
            get => nullableDateTimeInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime?>)Options.GetTypeInfo(typeof(global::System.DateTime?));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime?> CreateNullableDateTimeInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<global::System.DateTime?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime?> jsonTypeInfo))
            {
                // Wraps the DateTime converter, which may be a user converter found through the
                // options, so that a JSON null maps to a null value and a non-null value goes to
                // the inner converter.
                global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::System.DateTime>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateTime?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid> Guid
        {
            // Same lazy caching pattern, for Guid.
            get => guidInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid>)Options.GetTypeInfo(typeof(global::System.Guid));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid> CreateGuidInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A user converter registered for Guid replaces the built-in GuidConverter used on the
            // fallback path.
            if (!TryCreateValueInfo<global::System.Guid>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Guid>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GuidConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Int32Info
        {
            // Exposed as Int32Info and backed by intInfo; it caches the metadata for int the same
            // way as the other value properties.
            get => intInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> CreateInt32Info(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<int>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> jsonTypeInfo))
            {
                // The fallback uses the built-in Int32Converter, so ints are written as plain JSON
                // numbers unless a user converter or number handling says otherwise.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int32Converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> Int64Info
        {
            // Lazily cached metadata for long, in the same way as Int32Info.
            get => longInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long>)Options.GetTypeInfo(typeof(long));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> CreateInt64Info(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<long>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<long>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int64Converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?> NullableInt64
        {
            // Lazily cached metadata for Nullable<long>, kept apart from the non-nullable long
            // entry.
            get => nullableLongInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?>)Options.GetTypeInfo(typeof(long?));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?> CreateNullableInt64Info(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<long?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?> jsonTypeInfo))
            {
                // Builds the nullable converter around whatever converter the options give for
                // long, so a user long converter also shapes long? values.
                global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<long>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<long?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> String
        {
            // Lazily cached metadata for string, used wherever the models carry text.
            get => stringInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> CreateStringInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<string>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> jsonTypeInfo))
            {
                // Falls back to the built-in StringConverter when no registered converter claims
                // string.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<string>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.StringConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The default <see cref="global::System.Text.Json.JsonSerializerOptions"/> and rules for this context.
        /// </summary>
        public static global::JsonSourceGeneration.AlsatroJsonContext Default
        {
            // Returns the single shared instance created during static initialization, so every
            // caller of Default gets the same context and the same options.
            get => defaultContext;
        }

        /// <summary>
        /// The source-generated options associated with this context.
        /// </summary>
        protected override global::System.Text.Json.JsonSerializerOptions? GeneratedSerializerOptions
        {
            // Every instance returns the same static defaultOptions here, whatever options were
            // passed to its constructor.
            get => serializerOptions;
        }

        /// <summary>
        /// Points at the static defaultOptions object rather than a copy, and is set for each
        /// instance at construction time.
        /// </summary>
        private readonly global::System.Text.Json.JsonSerializerOptions serializerOptions = defaultOptions;

        /// <summary>
        /// Passes no options, so the base class decides what Options returns for this instance.
        /// </summary>
        public AlsatroJsonContext() : base(null)
        {
        }

        /// <summary>
        /// Hands the caller's options to the base class, which ties them to this context;
        /// defaultContext uses this constructor with a copy of defaultOptions.
        /// </summary>
        public AlsatroJsonContext(global::System.Text.Json.JsonSerializerOptions options) : base(options)
        {
        }

        /// <summary>
        /// Returns true with metadata wrapping the first matching converter registered in the
        /// options. Otherwise it returns false and sets the out value to null, so every caller must
        /// assign jsonTypeInfo itself on the false path before using it. For example, with a custom
        /// DateTime converter in options.Converters, CreateDateTimeInfo takes this path and never
        /// uses DateTimeConverter.
        /// </summary>
        private static bool TryCreateValueInfo<TJsonMetadataType>(global::System.Text.Json.JsonSerializerOptions options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            global::System.Text.Json.Serialization.JsonConverter? converter = FindConverter(typeof(TJsonMetadataType), options);

            if (converter != null)
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            jsonTypeInfo = null!;
            return false;
        }

        private static global::System.Text.Json.Serialization.JsonConverter? FindConverter(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            // Scans options.Converters in registration order, and the first converter whose
            // CanConvert accepts the type wins. Null entries are skipped by the null-conditional
            // check. An empty list returns null.
            for (int i = 0; i < options.Converters.Count; i++)
            {
                global::System.Text.Json.Serialization.JsonConverter? converter = options.Converters[i];
                if (converter?.CanConvert(type) == true)
                {
                    // CanConvert was just checked, so validation is turned off to avoid asking the
                    // converter a second time.
                    return ResolveConverter(type, converter, options, validateCanConvert: false);
                }
            }

            return null;
        }

        /// <summary>
        /// Turns a converter into one usable for the exact type. If validation is on and the
        /// converter rejects the type, it throws. A converter factory is asked for a concrete
        /// converter, and a null result or another factory also throws. A plain converter that
        /// passes the check is returned unchanged.
        /// </summary>
        private static global::System.Text.Json.Serialization.JsonConverter ResolveConverter(global::System.Type type, global::System.Text.Json.Serialization.JsonConverter converter, global::System.Text.Json.JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                // The message is built from the StringTable format with the converter's runtime
                // type and the target type as arguments.
                throw new global::System.InvalidOperationException(string.Format(global::GarteRio.Text.StringTable.jqo(), converter.GetType(), type));
            }

            if (converter is global::System.Text.Json.Serialization.JsonConverterFactory factory)
            {
                // The null-forgiving operator only silences the compiler; the next check still
                // catches a null result.
                converter = factory.CreateConverter(type, options)!;
                // Factories are expanded just once, so a factory that returns another factory is
                // rejected rather than followed.
                if (converter is null || converter is global::System.Text.Json.Serialization.JsonConverterFactory)
                {
                    throw new global::System.InvalidOperationException(string.Format(global::GarteRio.Text.StringTable.jqp(), factory.GetType()));
                }
            }

            return converter;
        }

        /// <summary>
        /// Gets the JSON-serialization metadata for the given type.
        /// </summary>
        /// <param name="type">The type to get or create metadata for.</param>
        /// <returns>The JSON-serialization metadata for <paramref name="type"/>, or <see langword="null"/> if the context doesn't have generation support for it.</returns>
        public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? GetTypeInfo(global::System.Type type)
        {
            // Goes through Options.TryGetTypeInfo instead of GetTypeInfo, so an unsupported type
            // yields null rather than an exception, and results come from the options' own lookup.
            global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? typeInfo;
            Options.TryGetTypeInfo(type, out typeInfo);
            return typeInfo;
        }

        /// <summary>
        /// Maps a type to fresh metadata by exact equality checks in sequence, with the options
        /// passed in. Subclasses, interfaces or lists of other element types match no branch and
        /// fall through to null. For example, typeof(long?) skips the typeof(long) branch and hits
        /// the Nullable&lt;Int64&gt; branch, which calls CreateNullableInt64Info. New metadata is
        /// built on each call, so any reuse of it comes from the caller's caching.
        /// </summary>
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            if (type == typeof(global::System.Boolean))
            {
                return CreateBooleanTypeInfo(options);
            }
            if (type == typeof(global::GarteRio.App.Models.AlsatroCheckoutResponse))
            {
                return CreateCheckoutResponseTypeInfo(options);
            }
            if (type == typeof(global::GarteRio.App.Models.AlsatroDeviceInfo))
            {
                return CreateDeviceInfoTypeInfo(options);
            }
            if (type == typeof(global::GarteRio.App.Models.AlsatroEntitlements))
            {
                return CreateEntitlementsTypeInfo(options);
            }
            if (type == typeof(global::GarteRio.App.Models.AlsatroLinkStartRequest))
            {
                return CreateLinkStartRequestInfo(options);
            }
            if (type == typeof(global::GarteRio.App.Models.AlsatroLinkStartResponse))
            {
                return CreateLinkStartResponseInfo(options);
            }
            if (type == typeof(global::GarteRio.App.Models.AlsatroMeDto))
            {
                return CreateMeDtoInfo(options);
            }
            if (type == typeof(global::GarteRio.App.Models.AlsatroNotificationDto))
            {
                return CreateNotificationDtoTypeInfo(options);
            }
            if (type == typeof(global::GarteRio.App.Models.AlsatroPaymentOrderDto))
            {
                return CreatePaymentOrderDtoTypeInfo(options);
            }
            if (type == typeof(global::GarteRio.App.Models.AlsatroSubscriptionResponse))
            {
                return CreateSubscriptionResponseTypeInfo(options);
            }
            if (type == typeof(global::GarteRio.App.Models.AlsatroSupportMessageDto))
            {
                return CreateSupportMessageTypeInfo(options);
            }
            if (type == typeof(global::GarteRio.App.Models.AlsatroSupportTicketDto))
            {
                return CreateSupportTicketTypeInfo(options);
            }
            if (type == typeof(global::GarteRio.App.Models.AlsatroTariffDto))
            {
                return CreateTariffTypeInfo(options);
            }
            if (type == typeof(global::GarteRio.App.Models.AlsatroUnreadCountDto))
            {
                return CreateUnreadCountTypeInfo(options);
            }
            if (type == typeof(global::JsonSourceGeneration.EmailChangeRequest))
            {
                return CreateChangeEmailTypeInfo(options);
            }
            if (type == typeof(global::JsonSourceGeneration.TariffRequest))
            {
                return CreateCheckoutTypeInfo(options);
            }
            if (type == typeof(global::GarteRio.App.Models.CreateSupportTicketRequest))
            {
                return CreateSupportTicketRequestTypeInfo(options);
            }
            if (type == typeof(global::JsonSourceGeneration.LoginRequest))
            {
                return CreateLoginTypeInfo(options);
            }
            if (type == typeof(global::JsonSourceGeneration.RefreshTokenRequest))
            {
                return CreateRefreshTokenRequestInfo(options);
            }
            if (type == typeof(global::GarteRio.App.Models.ReplySupportRequest))
            {
                return CreateReplySupportRequestInfo(options);
            }
            if (type == typeof(global::JsonSourceGeneration.EmailRequest))
            {
                return CreateResendVerificationRequestInfo(options);
            }
            if (type == typeof(global::JsonSourceGeneration.NicknameRequest))
            {
                return CreateUpdateNicknameRequestInfo(options);
            }
            // Only the concrete List<T> types listed here are recognised; a request for
            // IEnumerable<T> or an array of the same element type returns null.
            if (type == typeof(global::System.Collections.Generic.List<global::GarteRio.App.Models.AlsatroNotificationDto>))
            {
                return CreateNotificationListInfo(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::GarteRio.App.Models.AlsatroSupportMessageDto>))
            {
                return CreateSupportMessageListInfo(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::GarteRio.App.Models.AlsatroSupportTicketDto>))
            {
                return CreateSupportTicketListInfo(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<global::GarteRio.App.Models.AlsatroTariffDto>))
            {
                return CreateTariffListInfo(options);
            }
            // From here on the branches cover the primitive value types exposed by the typed
            // properties above, each paired with its Create…Info method.
            if (type == typeof(global::System.DateTime))
            {
                return CreateDateTimeInfo(options);
            }
            if (type == typeof(global::System.Nullable<global::System.DateTime>))
            {
                return CreateNullableDateTimeInfo(options);
            }
            if (type == typeof(global::System.Guid))
            {
                return CreateGuidInfo(options);
            }
            if (type == typeof(int))
            {
                return CreateInt32Info(options);
            }
            if (type == typeof(long))
            {
                return CreateInt64Info(options);
            }
            if (type == typeof(global::System.Nullable<global::System.Int64>))
            {
                return CreateNullableInt64Info(options);
            }
            if (type == typeof(string))
            {
                return CreateStringInfo(options);
            }
            // Returning null lets the caller move on to other resolvers or report the type as
            // unsupported.
            return null;
        }

        /// <summary>
        /// Shared static options. Case-insensitive matching lets incoming properties match
        /// regardless of letter case, and the camelCase policy applies to properties without an
        /// explicit JSON name. Static initializers run in text order, so this must stay above
        /// defaultContext.
        /// </summary>
        private static readonly global::System.Text.Json.JsonSerializerOptions defaultOptions = new global::System.Text.Json.JsonSerializerOptions()
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = global::System.Text.Json.JsonNamingPolicy.CamelCase,
        };

        /// <summary>
        /// Uses a copy of defaultOptions, so the static defaultOptions object itself is not tied to
        /// a context. If this line ran before defaultOptions was set, the copy constructor would
        /// receive null and type initialization would fail.
        /// </summary>
        private static readonly global::JsonSourceGeneration.AlsatroJsonContext defaultContext = new global::JsonSourceGeneration.AlsatroJsonContext(new global::System.Text.Json.JsonSerializerOptions(defaultOptions));

        /// <summary>
        /// Each name is escaped and encoded once at type initialization from a StringTable
        /// accessor, so writing it as a property name needs no escaping work per call.
        /// </summary>
        private static readonly global::System.Text.Json.JsonEncodedText encodedName01 = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jqq());
        private static readonly global::System.Text.Json.JsonEncodedText confirmationUrlName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jqr());
        private static readonly global::System.Text.Json.JsonEncodedText amountRubName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jqs());
        private static readonly global::System.Text.Json.JsonEncodedText TariffJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jqt());
        private static readonly global::System.Text.Json.JsonEncodedText encodedName05 = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jqu());
        private static readonly global::System.Text.Json.JsonEncodedText OsJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jqv());
        private static readonly global::System.Text.Json.JsonEncodedText OsMajorJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jqw());
        private static readonly global::System.Text.Json.JsonEncodedText ModelJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jqx());
        private static readonly global::System.Text.Json.JsonEncodedText dpiName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jqy());
        private static readonly global::System.Text.Json.JsonEncodedText encodedName10 = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.hdu());
        private static readonly global::System.Text.Json.JsonEncodedText encodedName11 = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.gyr());
        private static readonly global::System.Text.Json.JsonEncodedText encodedCodeName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jqz());
        private static readonly global::System.Text.Json.JsonEncodedText encodedHwidName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jra());
        private static readonly global::System.Text.Json.JsonEncodedText encodedDeviceName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jrb());
        private static readonly global::System.Text.Json.JsonEncodedText encodedAccessTokenName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jrc());
        private static readonly global::System.Text.Json.JsonEncodedText RefreshTokenJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jrd());
        private static readonly global::System.Text.Json.JsonEncodedText encodedMeName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jre());
        private static readonly global::System.Text.Json.JsonEncodedText UserIdJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jrf());
        private static readonly global::System.Text.Json.JsonEncodedText emailName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jrg());
        private static readonly global::System.Text.Json.JsonEncodedText NicknameJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jrh());
        private static readonly global::System.Text.Json.JsonEncodedText TelegramIdJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jri());
        private static readonly global::System.Text.Json.JsonEncodedText encodedName22 = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jrj());
        private static readonly global::System.Text.Json.JsonEncodedText RoleJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jrk());
        private static readonly global::System.Text.Json.JsonEncodedText encodedIsAdminName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jrl());
        private static readonly global::System.Text.Json.JsonEncodedText encodedExpiresAtUtcName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jrm());
        private static readonly global::System.Text.Json.JsonEncodedText encodedIsSubscriptionUnlimitedName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jrn());
        private static readonly global::System.Text.Json.JsonEncodedText encodedEmailVerifiedName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jro());
        private static readonly global::System.Text.Json.JsonEncodedText encodedEntitlementsName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jrp());
        /// <summary>
        /// Encoded names for further properties, each built in the same way from a separate
        /// StringTable accessor.
        /// </summary>
        private static readonly global::System.Text.Json.JsonEncodedText VlessSubscriptionUrlJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jrq());
        private static readonly global::System.Text.Json.JsonEncodedText RoutingProfilesUrlJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jrr());
        private static readonly global::System.Text.Json.JsonEncodedText RecommendedRoutingProfileIdJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jrs());
        private static readonly global::System.Text.Json.JsonEncodedText IdJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jjj());
        private static readonly global::System.Text.Json.JsonEncodedText TitleJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jrt());
        private static readonly global::System.Text.Json.JsonEncodedText BodyJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jru());
        private static readonly global::System.Text.Json.JsonEncodedText KindJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jrv());
        private static readonly global::System.Text.Json.JsonEncodedText ActionUrlJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jrw());
        private static readonly global::System.Text.Json.JsonEncodedText ActionLabelJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jrx());
        private static readonly global::System.Text.Json.JsonEncodedText encodedCreatedAtUtc = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jry());
        private static readonly global::System.Text.Json.JsonEncodedText IsMandatoryJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jrz());
        private static readonly global::System.Text.Json.JsonEncodedText StatusJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jsa());
        private static readonly global::System.Text.Json.JsonEncodedText encodedName41 = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jsb());
        private static readonly global::System.Text.Json.JsonEncodedText TypeJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.itx());
        private static readonly global::System.Text.Json.JsonEncodedText UrlJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jsc());
        private static readonly global::System.Text.Json.JsonEncodedText ContentBase64JsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jsd());
        private static readonly global::System.Text.Json.JsonEncodedText QrPngBase64JsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jse());
        private static readonly global::System.Text.Json.JsonEncodedText encodedIsFromAdmin = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jsf());
        private static readonly global::System.Text.Json.JsonEncodedText encodedHasLogs = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jsg());
        private static readonly global::System.Text.Json.JsonEncodedText SubjectJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jsh());
        private static readonly global::System.Text.Json.JsonEncodedText UserUnreadJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jsi());
        private static readonly global::System.Text.Json.JsonEncodedText encodedLogRequested = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jsj());
        private static readonly global::System.Text.Json.JsonEncodedText UpdatedAtUtcJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jsk());
        private static readonly global::System.Text.Json.JsonEncodedText DisplayNameJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jsl());
        private static readonly global::System.Text.Json.JsonEncodedText PurchasableJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jsm());
        private static readonly global::System.Text.Json.JsonEncodedText DescriptionJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jsn());
        private static readonly global::System.Text.Json.JsonEncodedText PriceRubJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jso());
        private static readonly global::System.Text.Json.JsonEncodedText PriceLabelJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jsp());
        private static readonly global::System.Text.Json.JsonEncodedText CountJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jsq());
        private static readonly global::System.Text.Json.JsonEncodedText NewEmailJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jsr());
        private static readonly global::System.Text.Json.JsonEncodedText PasswordJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.isr());
        private static readonly global::System.Text.Json.JsonEncodedText LogsJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.hnu());
        /// <summary>
        /// Last of the pre-encoded property names; all of these are static readonly and shared by
        /// every context instance.
        /// </summary>
        private static readonly global::System.Text.Json.JsonEncodedText LoginJsonName = global::System.Text.Json.JsonEncodedText.Encode(global::GarteRio.Text.StringTable.jss());
    }
}
#pragma warning restore CS0162, CS0219, CS0618, CS0612, CS0649, IDE0059, IDE1006, SYSLIB1104, SYSLIB1220
