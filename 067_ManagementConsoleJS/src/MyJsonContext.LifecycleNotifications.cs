/*
 * Supplies System.Text.Json metadata and direct writers for LifecycleNotification, arrays of it,
 * the LifecycleNotificationRoot wrapper that holds such an array in Value, and the closed generic
 * Notification<PlainResourceData>. Each public property resolves its type info through Options on
 * first read and keeps it in a backing field. Each Create_ method either takes a converter that
 * was registered at runtime, or builds object or array metadata from property descriptors and a
 * serialize handler, and then marks this context as the originating resolver. Writing nests: the
 * root handler writes the value key and calls the array handler, which calls the item handler for
 * each element. Reading uses the metadata, which creates each object with its parameterless
 * constructor and then calls the property setters.
 */
using ManagementConsoleJS.Models;
using Integration.Microsoft365.Notifications.Models;

namespace ManagementConsoleJS
{
    internal partial class MyJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the type info for LifecycleNotification. If the options carry a converter for
        /// this type that was added at runtime, the info backed by that converter is returned, and
        /// the property descriptors and SerializeHandler below are never built or used.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Integration.Microsoft365.Notifications.Models.LifecycleNotification> Create_LifecycleNotification(global::System.Text.Json.JsonSerializerOptions options)
        {
            // TryGetTypeInfoForRuntimeCustomConverter returns true and fills jsonTypeInfo when the
            // options supply a converter for the type. When it returns false, jsonTypeInfo is null
            // until the CreateObjectInfo call assigns it, so every path reaches the
            // OriginatingResolver line with a value.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Integration.Microsoft365.Notifications.Models.LifecycleNotification>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Integration.Microsoft365.Notifications.Models.LifecycleNotification>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Integration.Microsoft365.Notifications.Models.LifecycleNotification> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Integration.Microsoft365.Notifications.Models.LifecycleNotification>
                {
                    // Reading creates the instance with the parameterless constructor and then
                    // assigns each property found in the JSON through the setters defined below. A
                    // property missing from the payload keeps whatever value the constructor gave
                    // it.
                    ObjectCreator = static () => new global::Integration.Microsoft365.Notifications.Models.LifecycleNotification(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => LifecycleNotificationPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Integration.Microsoft365.Notifications.Models.LifecycleNotification).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = LifecycleNotificationSerializeHandler,
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Integration.Microsoft365.Notifications.Models.LifecycleNotification>(options, objectInfo);
                // Null number handling means the setting is taken from the options rather than
                // fixed for this type; none of the five properties is numeric.
                jsonTypeInfo.NumberHandling = null;
            }

            // This assignment applies on both branches, including the runtime-converter one, so
            // the returned info always records this context as the resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Returns five descriptors in this order: subscriptionId, subscriptionExpirationDateTime,
        /// tenantId, clientState, lifecycleEvent. The array index sets the order used when writing
        /// through metadata, and it matches the order of the direct handler.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LifecycleNotificationPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            // Each descriptor pairs a C# property name with its camelCase JSON name and with
            // getter and setter lambdas that cast the untyped obj to LifecycleNotification.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Integration.Microsoft365.Notifications.Models.LifecycleNotification),
                Converter = null,
                Getter = static obj => ((global::Integration.Microsoft365.Notifications.Models.LifecycleNotification)obj).SubscriptionId,
                Setter = static (obj, value) => ((global::Integration.Microsoft365.Notifications.Models.LifecycleNotification)obj).SubscriptionId = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SubscriptionId",
                JsonPropertyName = "subscriptionId",
                AttributeProviderFactory = static () => typeof(global::Integration.Microsoft365.Notifications.Models.LifecycleNotification).GetProperty("SubscriptionId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            // DateTimeOffset is a non-nullable value type, so reading a JSON null into
            // subscriptionExpirationDateTime throws a JsonException instead of storing a default
            // value. If the key is absent, the value set by the constructor stays.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Integration.Microsoft365.Notifications.Models.LifecycleNotification),
                Converter = null,
                Getter = static obj => ((global::Integration.Microsoft365.Notifications.Models.LifecycleNotification)obj).SubscriptionExpirationDateTime,
                Setter = static (obj, value) => ((global::Integration.Microsoft365.Notifications.Models.LifecycleNotification)obj).SubscriptionExpirationDateTime = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SubscriptionExpirationDateTime",
                JsonPropertyName = "subscriptionExpirationDateTime",
                AttributeProviderFactory = static () => typeof(global::Integration.Microsoft365.Notifications.Models.LifecycleNotification).GetProperty("SubscriptionExpirationDateTime", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null),
            };
            // The converter the library picks for DateTimeOffset reads and writes ISO 8601 text
            // that includes the offset.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Integration.Microsoft365.Notifications.Models.LifecycleNotification),
                Converter = null,
                Getter = static obj => ((global::Integration.Microsoft365.Notifications.Models.LifecycleNotification)obj).TenantId,
                Setter = static (obj, value) => ((global::Integration.Microsoft365.Notifications.Models.LifecycleNotification)obj).TenantId = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TenantId",
                JsonPropertyName = "tenantId",
                AttributeProviderFactory = static () => typeof(global::Integration.Microsoft365.Notifications.Models.LifecycleNotification).GetProperty("TenantId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            // tenantId, clientState and lifecycleEvent below follow the same string pattern as
            // subscriptionId, and each accepts JSON null as a null string.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Integration.Microsoft365.Notifications.Models.LifecycleNotification),
                Converter = null,
                Getter = static obj => ((global::Integration.Microsoft365.Notifications.Models.LifecycleNotification)obj).ClientState,
                Setter = static (obj, value) => ((global::Integration.Microsoft365.Notifications.Models.LifecycleNotification)obj).ClientState = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ClientState",
                JsonPropertyName = "clientState",
                AttributeProviderFactory = static () => typeof(global::Integration.Microsoft365.Notifications.Models.LifecycleNotification).GetProperty("ClientState", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

            // lifecycleEvent is an ordinary string, so any text in the payload is accepted without
            // being checked against a fixed set of event names.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Integration.Microsoft365.Notifications.Models.LifecycleNotification),
                Converter = null,
                Getter = static obj => ((global::Integration.Microsoft365.Notifications.Models.LifecycleNotification)obj).LifecycleEvent,
                Setter = static (obj, value) => ((global::Integration.Microsoft365.Notifications.Models.LifecycleNotification)obj).LifecycleEvent = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LifecycleEvent",
                JsonPropertyName = "lifecycleEvent",
                AttributeProviderFactory = static () => typeof(global::Integration.Microsoft365.Notifications.Models.LifecycleNotification).GetProperty("LifecycleEvent", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);

            return properties;
        }

        /// <summary>
        /// Writes one notification as a JSON object that always contains all five properties, in
        /// the same order as the descriptor array. The property names come from the PropName_
        /// fields rather than from the descriptors.
        /// </summary>
        private void LifecycleNotificationSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Integration.Microsoft365.Notifications.Models.LifecycleNotification? value)
        {
            // A null notification becomes the JSON literal null instead of an object. This also
            // covers null entries that reach here from the array handler.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_subscriptionId, value.SubscriptionId);
            // The DateTimeOffset overload of WriteString writes the value as an ISO 8601 string
            // that keeps the offset, so it can be read back by the converter named in the
            // descriptor.
            writer.WriteString(PropName_subscriptionExpirationDateTime, value.SubscriptionExpirationDateTime);
            // For a string that is null, WriteString still writes the key with a JSON null value.
            // For example, a null TenantId produces "tenantId":null, so the key is never left out.
            writer.WriteString(PropName_tenantId, value.TenantId);
            writer.WriteString(PropName_clientState, value.ClientState);
            writer.WriteString(PropName_lifecycleEvent, value.LifecycleEvent);

            // The object is closed only after all five writes, so every property stays inside the
            // object that was opened at the start.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Type info for LifecycleNotification[]. The first read resolves it through
        /// Options.GetTypeInfo and stores it in _LifecycleNotificationArray, and later reads return
        /// the stored instance without resolving again.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Integration.Microsoft365.Notifications.Models.LifecycleNotification[]> LifecycleNotificationArray
        {
            get => _LifecycleNotificationArray ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Integration.Microsoft365.Notifications.Models.LifecycleNotification[]>)Options.GetTypeInfo(typeof(global::Integration.Microsoft365.Notifications.Models.LifecycleNotification[]));
        }

        /// <summary>
        /// Builds array type info the same way as the object case. ObjectCreator is null because an
        /// array has no parameterless constructor; when reading, the library collects the elements
        /// and builds the array itself.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Integration.Microsoft365.Notifications.Models.LifecycleNotification[]> Create_LifecycleNotificationArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Integration.Microsoft365.Notifications.Models.LifecycleNotification[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Integration.Microsoft365.Notifications.Models.LifecycleNotification[]>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::Integration.Microsoft365.Notifications.Models.LifecycleNotification[]> collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::Integration.Microsoft365.Notifications.Models.LifecycleNotification[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = LifecycleNotificationArraySerializeHandler,
                };

                // The type argument is the element type, LifecycleNotification, and the result
                // describes LifecycleNotification[].
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::Integration.Microsoft365.Notifications.Models.LifecycleNotification>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Writes an array by calling the item handler for each element in index order, so each
        /// element looks exactly as it would if written alone. For example, two items give
        /// [{...},{...}], an empty array gives [], and a null array gives null.
        /// </summary>
        private void LifecycleNotificationArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Integration.Microsoft365.Notifications.Models.LifecycleNotification[]? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            // A null entry is handled by the item handler's own null check and appears as null in
            // its position, so an array of n1 followed by null writes [{...},null].
            for (int i = 0; i < value.Length; i++)
            {
                LifecycleNotificationSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }
        /// <summary>
        /// Same lazy caching for the root wrapper type, stored in _LifecycleNotificationRoot.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Integration.Microsoft365.Notifications.Models.LifecycleNotificationRoot> LifecycleNotificationRoot
        {
            get => _LifecycleNotificationRoot ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Integration.Microsoft365.Notifications.Models.LifecycleNotificationRoot>)Options.GetTypeInfo(typeof(global::Integration.Microsoft365.Notifications.Models.LifecycleNotificationRoot));
        }

        /// <summary>
        /// Builds type info for LifecycleNotificationRoot with the same pattern as
        /// LifecycleNotification; the wrapper's only JSON property is value.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Integration.Microsoft365.Notifications.Models.LifecycleNotificationRoot> Create_LifecycleNotificationRoot(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Integration.Microsoft365.Notifications.Models.LifecycleNotificationRoot>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Integration.Microsoft365.Notifications.Models.LifecycleNotificationRoot>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Integration.Microsoft365.Notifications.Models.LifecycleNotificationRoot> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Integration.Microsoft365.Notifications.Models.LifecycleNotificationRoot>
                {
                    ObjectCreator = static () => new global::Integration.Microsoft365.Notifications.Models.LifecycleNotificationRoot(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => LifecycleNotificationRootPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Integration.Microsoft365.Notifications.Models.LifecycleNotificationRoot).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = LifecycleNotificationRootSerializeHandler,
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Integration.Microsoft365.Notifications.Models.LifecycleNotificationRoot>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Returns one descriptor that maps Value to the JSON name value. Its type is
        /// LifecycleNotification[], so reading through metadata parses the contents with the
        /// array's own type info.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LifecycleNotificationRootPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Integration.Microsoft365.Notifications.Models.LifecycleNotification[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Integration.Microsoft365.Notifications.Models.LifecycleNotificationRoot),
                Converter = null,
                Getter = static obj => ((global::Integration.Microsoft365.Notifications.Models.LifecycleNotificationRoot)obj).Value,
                Setter = static (obj, value) => ((global::Integration.Microsoft365.Notifications.Models.LifecycleNotificationRoot)obj).Value = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Value",
                JsonPropertyName = "value",
                AttributeProviderFactory = static () => typeof(global::Integration.Microsoft365.Notifications.Models.LifecycleNotificationRoot).GetProperty("Value", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Integration.Microsoft365.Notifications.Models.LifecycleNotification[]), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Integration.Microsoft365.Notifications.Models.LifecycleNotification[]>(options, info0);

            return properties;
        }

        /// <summary>
        /// Writes the wrapper as an object with a single value key. For example, a root holding two
        /// notifications gives {"value":[{...},{...}]}, and a root whose Value is null gives
        /// {"value":null} because the array handler writes null.
        /// </summary>
        private void LifecycleNotificationRootSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Integration.Microsoft365.Notifications.Models.LifecycleNotificationRoot? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // The property name has to be written before the array handler runs, because that
            // handler writes only a value. Without the name, the writer's validation would reject
            // a bare value inside an object.
            writer.WritePropertyName(PropName_value);
            // This calls the array handler directly rather than going through type info, so a
            // runtime converter for LifecycleNotification[] is not consulted at this point.
            LifecycleNotificationArraySerializeHandler(writer, value.Value);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Type info for the closed generic Notification&lt;PlainResourceData&gt;. It is resolved
        /// through Options on first read and stored in _NotificationPlainResourceData.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Integration.Microsoft365.Notifications.Models.Notification<global::Integration.Microsoft365.Notifications.Models.PlainResourceData>> NotificationPlainResourceData
        {
            get => _NotificationPlainResourceData ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Integration.Microsoft365.Notifications.Models.Notification<global::Integration.Microsoft365.Notifications.Models.PlainResourceData>>)Options.GetTypeInfo(typeof(global::Integration.Microsoft365.Notifications.Models.Notification<global::Integration.Microsoft365.Notifications.Models.PlainResourceData>));
        }

        /// <summary>
        /// Builds object type info for Notification&lt;PlainResourceData&gt; with the same pattern
        /// as above. Instances are created with the parameterless constructor, property descriptors
        /// come from NotificationPlainResourceDataPropInit, and writing goes through
        /// NotificationPlainResourceDataSerializeHandler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Integration.Microsoft365.Notifications.Models.Notification<global::Integration.Microsoft365.Notifications.Models.PlainResourceData>> Create_NotificationPlainResourceData(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Integration.Microsoft365.Notifications.Models.Notification<global::Integration.Microsoft365.Notifications.Models.PlainResourceData>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Integration.Microsoft365.Notifications.Models.Notification<global::Integration.Microsoft365.Notifications.Models.PlainResourceData>>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Integration.Microsoft365.Notifications.Models.Notification<global::Integration.Microsoft365.Notifications.Models.PlainResourceData>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Integration.Microsoft365.Notifications.Models.Notification<global::Integration.Microsoft365.Notifications.Models.PlainResourceData>>
                {
                    ObjectCreator = static () => new global::Integration.Microsoft365.Notifications.Models.Notification<global::Integration.Microsoft365.Notifications.Models.PlainResourceData>(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => NotificationPlainResourceDataPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Integration.Microsoft365.Notifications.Models.Notification<global::Integration.Microsoft365.Notifications.Models.PlainResourceData>).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = NotificationPlainResourceDataSerializeHandler,
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Integration.Microsoft365.Notifications.Models.Notification<global::Integration.Microsoft365.Notifications.Models.PlainResourceData>>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // As with the other types, both the runtime-converter branch and the built branch
            // record this context as the originating resolver before the info is returned.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
