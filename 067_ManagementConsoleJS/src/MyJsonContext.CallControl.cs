/*
 * Provides System.Text.Json metadata and direct write handlers for three call-control types: the
 * request, the result response and the participant. Each type has a Create_ method that turns an
 * object-info block into a JsonTypeInfo. A PropInit method gives each property its getter, setter
 * and lowercase JSON name, and a handler writes the object straight to a Utf8JsonWriter. The
 * public DNCallControlResultResponse and DNCallParticipant properties fetch their metadata once
 * through Options and cache it. Writing a response calls the participant handler for its Result,
 * and writing a request calls shared handlers for its nullable timeout and its string dictionary.
 */
using ManagementConsoleJS.Models.CallControl;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

#pragma warning disable CS0162, CS0219, CS1591, CS8394, SA1136

namespace ManagementConsoleJS
{
#nullable disable annotations // Nullability info is trimmed out at compile time
    internal partial class MyJsonContext : JsonSerializerContext
    {
        /// <summary>
        /// Builds the metadata for CallControlRequest against the given options and tags it with
        /// this context, so the library can tell which resolver produced it.
        /// </summary>
        private JsonTypeInfo<global::ManagementConsoleJS.Models.CallControl.CallControlRequest> Create_CallControlRequest(JsonSerializerOptions options)
        {
            // If the options already register a converter for this type at run time, the library
            // returns metadata built around that converter. The object-info block below is then
            // skipped entirely, but the resolver tag is still set afterwards.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ManagementConsoleJS.Models.CallControl.CallControlRequest>(options, out JsonTypeInfo<global::ManagementConsoleJS.Models.CallControl.CallControlRequest> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::ManagementConsoleJS.Models.CallControl.CallControlRequest>
                {
                    // The library calls this parameterless creator when reading JSON. It makes an
                    // empty request, then fills its properties one by one through the setters from
                    // CallControlRequestPropInit.
                    ObjectCreator = static () => new global::ManagementConsoleJS.Models.CallControl.CallControlRequest(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => CallControlRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ManagementConsoleJS.Models.CallControl.CallControlRequest).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = CallControlRequestSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::ManagementConsoleJS.Models.CallControl.CallControlRequest>(options, objectInfo);
                // A null setting here means no type-level number rule applies, so number handling
                // falls back to whatever the options specify.
                jsonTypeInfo.NumberHandling = null;
            }

            // This line runs on both branches, including the runtime-converter case, so every
            // result carries this context as its origin.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Describes the four request properties in a fixed order (reason, destination, timeout,
        /// attacheddata). The request's fast write handler emits them in the same order.
        /// </summary>
        private static JsonPropertyInfo[] CallControlRequestPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[4];

            // Every entry follows the same pattern: a static getter and setter that cast the boxed
            // object to the request type, the CLR name, and the lowercase JSON name used on the
            // wire.
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ManagementConsoleJS.Models.CallControl.CallControlRequest),
                Converter = null,
                Getter = static obj => ((global::ManagementConsoleJS.Models.CallControl.CallControlRequest)obj).Reason,
                Setter = static (obj, value) => ((global::ManagementConsoleJS.Models.CallControl.CallControlRequest)obj).Reason = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Reason",
                JsonPropertyName = "reason",
                AttributeProviderFactory = static () => typeof(global::ManagementConsoleJS.Models.CallControl.CallControlRequest).GetProperty("Reason", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ManagementConsoleJS.Models.CallControl.CallControlRequest),
                Converter = null,
                Getter = static obj => ((global::ManagementConsoleJS.Models.CallControl.CallControlRequest)obj).Destination,
                Setter = static (obj, value) => ((global::ManagementConsoleJS.Models.CallControl.CallControlRequest)obj).Destination = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Destination",
                JsonPropertyName = "destination",
                AttributeProviderFactory = static () => typeof(global::ManagementConsoleJS.Models.CallControl.CallControlRequest).GetProperty("Destination", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            // Timeout is a nullable int, so a missing or JSON null timeout stays null rather than
            // becoming zero.
            var info2 = new JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ManagementConsoleJS.Models.CallControl.CallControlRequest),
                Converter = null,
                Getter = static obj => ((global::ManagementConsoleJS.Models.CallControl.CallControlRequest)obj).Timeout,
                Setter = static (obj, value) => ((global::ManagementConsoleJS.Models.CallControl.CallControlRequest)obj).Timeout = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Timeout",
                JsonPropertyName = "timeout",
                AttributeProviderFactory = static () => typeof(global::ManagementConsoleJS.Models.CallControl.CallControlRequest).GetProperty("Timeout", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(int?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            // The attached data is a string-to-string dictionary. Its JSON name, "attacheddata",
            // is a single lowercase word.
            var info3 = new JsonPropertyInfoValues<Dictionary<string, string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ManagementConsoleJS.Models.CallControl.CallControlRequest),
                Converter = null,
                Getter = static obj => ((global::ManagementConsoleJS.Models.CallControl.CallControlRequest)obj).AttachedData,
                Setter = static (obj, value) => ((global::ManagementConsoleJS.Models.CallControl.CallControlRequest)obj).AttachedData = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AttachedData",
                JsonPropertyName = "attacheddata",
                AttributeProviderFactory = static () => typeof(global::ManagementConsoleJS.Models.CallControl.CallControlRequest).GetProperty("AttachedData", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(Dictionary<string, string>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            return properties;
        }

        /// <summary>
        /// Writes a request as one JSON object with all four properties and no ignore conditions.
        /// For example, Reason "hold", Destination "1001" and Timeout null give
        /// {"reason":"hold","destination":"1001","timeout":null, then "attacheddata" and whatever
        /// the dictionary handler writes, then the closing brace.
        /// </summary>
        private void CallControlRequestSerializeHandler(Utf8JsonWriter writer, global::ManagementConsoleJS.Models.CallControl.CallControlRequest value)
        {
            // A null request becomes the JSON literal null rather than an empty object, and
            // nothing else is written.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // WriteString writes a JSON null when the string is null, so a missing reason or
            // destination still produces its key.
            writer.WriteString(PropName_reason, value.Reason);
            writer.WriteString(PropName_destination, value.Destination);
            // The name is written first because the value is produced by a separate call.
            // JsonSerializer.Serialize with the NullableInt32 metadata writes either a number or
            // null in that position.
            writer.WritePropertyName(PropName_timeout);
            JsonSerializer.Serialize(writer, value.Timeout, NullableInt32);
            // The dictionary handler must write exactly one value after this name. The object is
            // closed only after it returns, since WriteEndObject follows on the same line.
            writer.WritePropertyName(PropName_attacheddata);
            DictionaryStringStringSerializeHandler(writer, value.AttachedData);            writer.WriteEndObject();

        }

        /// <summary>
        /// Lazily resolves the response metadata through Options and stores it in a backing field,
        /// so later reads skip the lookup. The cast assumes the options hand back metadata typed
        /// for this exact class.
        /// </summary>
        public JsonTypeInfo<global::ManagementConsoleJS.Models.CallControl.DNCallControlResultResponse> DNCallControlResultResponse
        {
            get => _DNCallControlResultResponse ?? (_DNCallControlResultResponse = (JsonTypeInfo<global::ManagementConsoleJS.Models.CallControl.DNCallControlResultResponse>)Options.GetTypeInfo(typeof(global::ManagementConsoleJS.Models.CallControl.DNCallControlResultResponse)));
        }

        /// <summary>
        /// Mirrors Create_CallControlRequest for the response type: it honours a runtime converter
        /// if one exists, otherwise builds object info with a parameterless creator and the fast
        /// write handler.
        /// </summary>
        private JsonTypeInfo<global::ManagementConsoleJS.Models.CallControl.DNCallControlResultResponse> Create_DNCallControlResultResponse(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ManagementConsoleJS.Models.CallControl.DNCallControlResultResponse>(options, out JsonTypeInfo<global::ManagementConsoleJS.Models.CallControl.DNCallControlResultResponse> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::ManagementConsoleJS.Models.CallControl.DNCallControlResultResponse>
                {
                    ObjectCreator = static () => new global::ManagementConsoleJS.Models.CallControl.DNCallControlResultResponse(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => DNCallControlResultResponsePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ManagementConsoleJS.Models.CallControl.DNCallControlResultResponse).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = DNCallControlResultResponseSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::ManagementConsoleJS.Models.CallControl.DNCallControlResultResponse>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Describes the response properties in the order finalstatus, reason, result, reasontext.
        /// The three string properties are marked non-nullable, but the participant is not.
        /// </summary>
        private static JsonPropertyInfo[] DNCallControlResultResponsePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[4];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ManagementConsoleJS.Models.CallControl.DNCallControlResultResponse),
                Converter = null,
                Getter = static obj => ((global::ManagementConsoleJS.Models.CallControl.DNCallControlResultResponse)obj).FinalStatus,
                Setter = static (obj, value) => ((global::ManagementConsoleJS.Models.CallControl.DNCallControlResultResponse)obj).FinalStatus = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FinalStatus",
                JsonPropertyName = "finalstatus",
                AttributeProviderFactory = static () => typeof(global::ManagementConsoleJS.Models.CallControl.DNCallControlResultResponse).GetProperty("FinalStatus", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Setting the get and set nullability to false marks FinalStatus as non-nullable. When
            // the options respect nullable annotations, the library can then refuse to write a
            // null FinalStatus or to read a JSON null into it.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ManagementConsoleJS.Models.CallControl.DNCallControlResultResponse),
                Converter = null,
                Getter = static obj => ((global::ManagementConsoleJS.Models.CallControl.DNCallControlResultResponse)obj).Reason,
                Setter = static (obj, value) => ((global::ManagementConsoleJS.Models.CallControl.DNCallControlResultResponse)obj).Reason = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Reason",
                JsonPropertyName = "reason",
                AttributeProviderFactory = static () => typeof(global::ManagementConsoleJS.Models.CallControl.DNCallControlResultResponse).GetProperty("Reason", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Reason on the response carries the same non-nullable marking as FinalStatus.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            // Result holds a DNCallParticipant. Its value is converted with the participant
            // metadata and is left nullable.
            var info2 = new JsonPropertyInfoValues<global::ManagementConsoleJS.Models.CallControl.DNCallParticipant>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ManagementConsoleJS.Models.CallControl.DNCallControlResultResponse),
                Converter = null,
                Getter = static obj => ((global::ManagementConsoleJS.Models.CallControl.DNCallControlResultResponse)obj).Result,
                Setter = static (obj, value) => ((global::ManagementConsoleJS.Models.CallControl.DNCallControlResultResponse)obj).Result = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Result",
                JsonPropertyName = "result",
                AttributeProviderFactory = static () => typeof(global::ManagementConsoleJS.Models.CallControl.DNCallControlResultResponse).GetProperty("Result", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::ManagementConsoleJS.Models.CallControl.DNCallParticipant), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ManagementConsoleJS.Models.CallControl.DNCallControlResultResponse),
                Converter = null,
                Getter = static obj => ((global::ManagementConsoleJS.Models.CallControl.DNCallControlResultResponse)obj).ReasonText,
                Setter = static (obj, value) => ((global::ManagementConsoleJS.Models.CallControl.DNCallControlResultResponse)obj).ReasonText = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ReasonText",
                JsonPropertyName = "reasontext",
                AttributeProviderFactory = static () => typeof(global::ManagementConsoleJS.Models.CallControl.DNCallControlResultResponse).GetProperty("ReasonText", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            // ReasonText is the third string marked non-nullable, matching FinalStatus and Reason.
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            return properties;
        }

        /// <summary>
        /// Writes a response object with its properties in the same order as
        /// DNCallControlResultResponsePropInit. The nested participant is written inline by calling
        /// its own handler.
        /// </summary>
        private void DNCallControlResultResponseSerializeHandler(Utf8JsonWriter writer, global::ManagementConsoleJS.Models.CallControl.DNCallControlResultResponse value)
        {
            // A null response is written as the JSON literal null, and none of its properties
            // appear.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_finalstatus, value.FinalStatus);
            writer.WriteString(PropName_reason, value.Reason);
            // Result's name must come before the participant handler runs, because that handler
            // writes only a value. "reasontext" is written on the same line right after it
            // returns, so the order in the output stays finalstatus, reason, result, reasontext.
            writer.WritePropertyName(PropName_result);
            DNCallParticipantSerializeHandler(writer, value.Result);            writer.WriteString(PropName_reasontext, value.ReasonText);
            writer.WriteEndObject();

        }

        /// <summary>
        /// Caches the participant metadata after the first lookup through Options, in the same way
        /// as the response property above.
        /// </summary>
        public JsonTypeInfo<global::ManagementConsoleJS.Models.CallControl.DNCallParticipant> DNCallParticipant
        {
            get => _DNCallParticipant ?? (_DNCallParticipant = (JsonTypeInfo<global::ManagementConsoleJS.Models.CallControl.DNCallParticipant>)Options.GetTypeInfo(typeof(global::ManagementConsoleJS.Models.CallControl.DNCallParticipant)));
        }

        /// <summary>
        /// Builds the participant metadata with the same runtime-converter check and resolver tag
        /// as the other Create_ methods.
        /// </summary>
        private JsonTypeInfo<global::ManagementConsoleJS.Models.CallControl.DNCallParticipant> Create_DNCallParticipant(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ManagementConsoleJS.Models.CallControl.DNCallParticipant>(options, out JsonTypeInfo<global::ManagementConsoleJS.Models.CallControl.DNCallParticipant> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::ManagementConsoleJS.Models.CallControl.DNCallParticipant>
                {
                    // No creator of any kind is supplied, so this metadata gives the library a way
                    // to write a participant but not to construct one when reading.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => DNCallParticipantPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = DNCallParticipantSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::ManagementConsoleJS.Models.CallControl.DNCallParticipant>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162, CS0219, CS1591, CS8394, SA1136
