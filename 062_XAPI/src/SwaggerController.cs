/*
 * Builds the OpenAPI description for "xapi/v1", rewrites it for client generators and writes it to
 * the response as OpenAPI 3.0 YAML. The rewrites mark Id as nullable on three schemas and collapse
 * nullable two-way anyOf schemas into a nullable allOf. They move each referenced request body
 * into the component schemas and replace it with an inline JSON body pointing at that schema. They
 * also rename tags and operation IDs from lookup tables or by trimming dotted names, and add a
 * warnings enum and a single security requirement. The order inside the per-operation loop
 * matters: the request-body title is built from the operation ID before that ID is renamed.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.OpenApi;
using Microsoft.OpenApi.Models;
using Microsoft.OpenApi.Any;
using System;
using System.Collections.Generic;
using System.Linq;
using XAPI.OpenApi;
using XAPI.Filters;
using Microsoft.AspNetCore.OutputCaching;
using System.Reflection;
using Microsoft.OpenApi.Extensions;

namespace XAPI
{
    /// <summary>
    /// The route template turns [controller] into "Swagger", giving xapi/v1/Swagger.yaml. The
    /// document is served without authentication and output-cached under the "Day1" policy, so it
    /// is not rebuilt on every call.
    /// </summary>
    [AllowAnonymous]
    [ApiExplorerSettings(IgnoreApi = true)]
    [OutputCache(PolicyName = "Day1")]
    [Route("xapi/v1/[controller].yaml")]
    public class SwaggerController : Controller
    {
        /// <summary>
        /// Keys are the dotted operation IDs as generated and must match exactly. Any ID not listed
        /// keeps only its last dotted segment. Without its entry, "MyUser.User.GetUser" would
        /// become just "GetUser" instead of "GetMyUser".
        /// </summary>
        private static readonly Dictionary<string, string> OperationIdFixes = new()
        {
            ["GlobalProperties.Property.DeleteProperty"] = "DeleteGlobalProperty",
            ["GlobalProperties.Property.UpdateProperty"] = "UpdateGlobalProperty",
            ["GlobalProperties.Property.CreateProperty"] = "CreateGlobalProperty",
            ["GlobalProperties.Property.ListProperty"] = "ListGlobalProperty",
            ["GlobalProperties.Property.GetProperty"] = "GetGlobalProperty",

            ["MyGroup.GetRestrictions"] = "GetMyGroupRestrictions",

            ["MyGroup.Group.GetGroup"] = "GetMyGroup",
            ["MyGroup.Group.UpdateGroup"] = "UpdateMyGroup",

            ["SecurityTokens.RefreshToken.ListRefreshToken"] = "ListSecurityRefreshToken",
            ["SecurityTokens.RefreshToken.RevokeToken"] = "RevokeSecurityToken",

            ["MyUser.GenerateProvLink"] = "MyUserGenerateProvLink",
            ["MyUser.Regenerate"] = "MyUserRegenerate",
            ["MyUser.SendWelcomeEmail"] = "SendMyUserWelcomeEmail",
            ["MyUser.RebootPhone"] = "RebootMyUserPhone",
            ["MyUser.ReprovisionPhone"] = "ReprovisionMyUserPhone",
            ["MyUser.ListGreetings"] = "ListMyUserGreetings",
            ["MyUser.UpgradePhone"] = "UpgradeMyUserPhone",
            ["MyUser.GetPhoneRegistrar"] = "GetMyUserPhoneRegistrar",
            ["MyUser.RegisterInRps"] = "RegisterMyUserInRps",
            ["MyUser.GetPhoneSecret"] = "GetMyUserPhoneSecret",

            ["MyUser.User.GetUser"] = "GetMyUser",
            ["MyUser.User.UpdateUser"] = "UpdateMyUser",

            ["MyUser.ListPhones"] = "ListMyUserPhones",
            ["MyUser.ListGroups"] = "ListMyUserGroups",
            ["MyUser.ListForwardingProfiles"] = "ListMyUserForwardingProfiles",
            ["MyUser.GetPhones"] = "GetMyUserPhones",
            ["MyUser.GetGroups"] = "GetMyUserGroups",
            ["MyUser.GetForwardingProfiles"] = "GetMyUserForwardingProfiles",

            ["Parkings.ListGroups"] = "ListParkingGroups",
            ["Parkings.GetGroups"] = "GetParkingGroups",

            ["MyGroup.ListOfficeHolidays"] = "ListMyGroupOfficeHolidays",
            ["MyGroup.ListMembers"] = "ListMyGroupMembers",
            ["MyGroup.ListRights"] = "ListMyGroupRights",

            ["MyGroup.GetOfficeHolidays"] = "GetMyGroupOfficeHolidays",
            ["MyGroup.GetMembers"] = "GetMyGroupMembers",
            ["MyGroup.GetRights"] = "GetMyGroupRights",

            ["RingGroups.ListMembers"] = "ListRingGroupMembers",
            ["RingGroups.GetMembers"] = "GetRingGroupMembers",

            ["Queues.GetByNumber"] = "GetQueueByNumber",
            ["Users.GetByNumber"] = "GetUserByNumber",
            ["Receptionists.GetByNumber"] = "GetReceptionistByNumber",
            ["RingGroups.GetByNumber"] = "GetRingGroupByNumber",
            ["Fax.GetByNumber"] = "GetFaxByNumber",
        };

        /// <summary>
        /// Keys are tag names as generated. Any tag not listed keeps only its first dotted segment.
        /// For example, the tag "GetUpdates" is moved to "Updates", while a tag such as "Users.X"
        /// becomes "Users".
        /// </summary>
        private static readonly Dictionary<string, string> TagFixes = new()
        {
            ["GetDirectoryInfo"] = "Directories",

            ["GetUpdateSettings"] = "Updates",
            ["SetUpdateSettings"] = "Updates",
            ["HasDebianUpgrade"] = "Updates",
            ["UpgradeDebian"] = "Updates",
            ["GetUpdates"] = "Updates",
            ["GetPromptSetUpdates"] = "Updates",
            ["GetClientCrmUpdates"] = "Updates",
            ["GetServerCrmUpdates"] = "Updates",
            ["InstallUpdates"] = "Updates",
            ["GetUpdatesStats"] = "Updates",

            ["PurgeCalls"] = "PurgeSettings",
            ["PurgeChats"] = "PurgeSettings",
            ["PurgeAllLogs"] = "PurgeSettings",
        };

        [HttpGet]
        [AllowSynchronousIO]
        [Produces("application/yaml")]
        public void Get()
        {
            var document = Response.HttpContext.CreateDocument("xapi/v1");

            foreach (var suffix in new[] { "UserGroup", "QueueAgent", "QueueManager" })
                document.Components.Schemas[$"Pbx.{suffix}"].Properties["Id"].Nullable = true;

            // Replaces the schema map with a new one whose schemas have been flattened and whose
            // properties are sorted by name.
            document.Components.Schemas = FlatIdenticalAnyOf(document.Components.Schemas);

            if (document.Components.Schemas.TryGetValue("ReferenceNumeric", out var referenceNumericSchema))
            {
                // x-enum-varnames gives code generators identifier names for the enum values. It
                // is added only when the schema exists.
                referenceNumericSchema.Extensions.Add("x-enum-varnames", new OpenApiArray
                {
                    new OpenApiString("NEGATIVE_INFINITY"),
                    new OpenApiString("INFINITY"),
                    new OpenApiString("NAN")
                });
            }

            var movedRequestBodies = new HashSet<string>();

            foreach (var path in document.Paths.Values)
            {
                foreach (var path_operation in path.Operations.Values)
                {
                    if (path_operation.RequestBody is not null)
                    {
                        if (path_operation.RequestBody.Reference is not null)
                        {
                            // Only request bodies that reference an entry in
                            // components.requestBodies are rewritten, and only if the resolved
                            // body has at least one content entry.
                            if (path_operation.RequestBody.Reference.Type == ReferenceType.RequestBody)
                            {
                                var resolvedRequestBody = (OpenApiRequestBody)document.ResolveReference(path_operation.RequestBody.Reference);
                                if (resolvedRequestBody is not null && resolvedRequestBody.Content is not null && resolvedRequestBody.Content.Count > 0)
                                {
                                    // The component key is found by reference equality with the
                                    // resolved body object.
                                    var requestEntry = document.Components.RequestBodies.Where(entry => entry.Value == resolvedRequestBody).First();

                                    // Only the first media type's schema is kept. Its key must not
                                    // already name a schema, because Add rejects duplicate keys.
                                    var schema = resolvedRequestBody.Content.Values.First().Schema;
                                    if (movedRequestBodies.Add(requestEntry.Key))
                                        document.Components.Schemas.Add(requestEntry.Key, schema);

                                    var reference = new OpenApiReference()
                                    {
                                        Id = requestEntry.Key,
                                        HostDocument = document,
                                        Type = ReferenceType.Schema,
                                    };

                                    var requestSchema = new OpenApiSchema
                                    {
                                        Reference = reference
                                    };

                                    var bodyMediaType = new OpenApiMediaType()
                                    {
                                        Schema = requestSchema
                                    };

                                    var bodyContent = new Dictionary<string, OpenApiMediaType>
                                    {
                                        { "application/json", bodyMediaType },
                                    };

                                    // The replacement body has no Reference and always uses
                                    // application/json, whatever the original media type was. This
                                    // lets the titling step below apply to it.
                                    var newRequestBody = new OpenApiRequestBody()
                                    {
                                        Content = bodyContent,
                                    };

                                    path_operation.RequestBody = newRequestBody;
                                }
                            }
                        }
                    }

                    // Built from the operation ID before it is renamed below, with the dots
                    // removed. For example, "MyUser.GetPhoneSecret" gives
                    // "MyUserGetPhoneSecretRequestBody".
                    var RequestBodyTitle = $"{path_operation.OperationId.Replace(".", "")}RequestBody";

                    // Only inline bodies get the title, and that includes the bodies just rebuilt
                    // above. For a rebuilt body, the title is set on the wrapper schema that holds
                    // the reference.
                    if ((path_operation.RequestBody is not null) && (path_operation.RequestBody.Content is not null) && path_operation.RequestBody.Content.Count > 0 && (path_operation.RequestBody.Reference is null))
                    {
                        foreach (var bodyContent in path_operation.RequestBody.Content)
                            bodyContent.Value.Schema.Title = RequestBodyTitle;
                    }

                    // Only the operation tags are renamed here. The document-level tag list is
                    // cleared after the loop.
                    foreach (var tag in path_operation.Tags)
                    {
                        if (TagFixes.TryGetValue(tag.Name, out var tagValue))
                            tag.Name = tagValue;
                        else
                            tag.Name = tag.Name.Split('.').First();
                    }

                    // A table hit wins. Otherwise "A.B.C" becomes "C", for example
                    // "Users.GetByNumber" becomes "GetUserByNumber" by the table, and any unlisted
                    // dotted ID becomes its last segment.
                    if (OperationIdFixes.TryGetValue(path_operation.OperationId, out var operationIdReplace))
                        path_operation.OperationId = operationIdReplace;
                    else
                        path_operation.OperationId = path_operation.OperationId.Split('.').Last();

                    foreach (var parameter in path_operation.Parameters)
                    {
                        if (parameter.Schema is not null)
                        {
                            // Parameter schemas get the same flattening as the component schemas,
                            // including sorted properties.
                            parameter.Schema = FlatIdenticalAnyOf(parameter.Schema);
                        }
                    }
                }
            }

            foreach (var movedKey in movedRequestBodies)
                document.Components.RequestBodies.Remove(movedKey);

            AddXapiWarnings(document);

            // The global tag list is emptied, while each operation keeps its renamed tags.
            document.Tags.Clear();
            document.Info.Title = "XAPI";
            document.Components.SecuritySchemes.Add("Application", OpenAPIExtensions.ApplicationScheme);
            // A single global requirement refers to the "Application" scheme by ID with an empty
            // scope list. Adding the scheme throws if a scheme with that name already exists.
            document.SecurityRequirements = new List<OpenApiSecurityRequirement>
            {
                new()
                {
                    {
                        new OpenApiSecurityScheme
                        {
                            Reference = new OpenApiReference
                            {
                                Type = ReferenceType.SecurityScheme,
                                Id = "Application"
                            }
                        },
                        new List<string>()
                    },
                }
            };
            // The action returns nothing, and the YAML is written straight to the response body.
            document.Serialize(Response.Body, OpenApiSpecVersion.OpenApi3_0, OpenApiFormat.Yaml);
        }

        private static void AddXapiWarnings(OpenApiDocument document)
        {
            // Union merges the constants of both Warnings classes and drops values they share.
            var warnings = GetContants(typeof(Warnings)).Union(GetContants(typeof(ExtensionUtils.Warnings)));

            // The enum schema is registered as "Pbx.Warnings". Add throws if the document already
            // holds a schema with that name.
            document.Components.Schemas.Add($"Pbx.{nameof(Warnings)}", new OpenApiSchema
            {
                Type = "string",
                Enum = warnings.Select(value => (IOpenApiAny)new OpenApiString(value)).ToArray()
            });
        }

        /// <summary>
        /// Only public static const fields are taken, because static readonly fields are not
        /// literal. Only string values are kept.
        /// </summary>
        private static IEnumerable<string> GetContants(Type type) =>
            type.GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f =>
                f.IsLiteral)
            .Select(f =>
                f.GetRawConstantValue())
            .OfType<string>();

        /// <summary>
        /// Recurses into Items and Properties only, not into allOf or anyOf members. The schema is
        /// changed in place and returned. Example: anyOf [ref Pbx.User, nullable object] becomes
        /// allOf [ref Pbx.User], nullable, titled "Pbx.User". This happens only when AllOf is
        /// non-null and empty and the first anyOf member carries a Reference. A null AllOf fails
        /// the Count check and leaves the schema unchanged.
        /// </summary>
        internal static OpenApiSchema FlatIdenticalAnyOf(OpenApiSchema schema)
        {
            if (schema.Items is not null)
                schema.Items = FlatIdenticalAnyOf(schema.Items);

            if (schema.AnyOf?.Count == 2)
                if (schema.AllOf?.Count == 0 && schema.AnyOf[1].Type == "object" && schema.AnyOf[1].Nullable)
                {
                    schema.Title = schema.AnyOf[0].Reference.Id;
                    schema.AllOf.Add(schema.AnyOf[0]);
                    schema.AnyOf.Clear();
                    schema.Nullable = true;
                }

            if (schema.Properties is not null)
                schema.Properties = new SortedDictionary<string, OpenApiSchema>(FlatIdenticalAnyOf(schema.Properties));

            return schema;
        }

        /// <summary>
        /// Builds a new dictionary with the same keys. The schema objects are the same instances,
        /// flattened in place.
        /// </summary>
        internal static IDictionary<string, OpenApiSchema> FlatIdenticalAnyOf(IDictionary<string, OpenApiSchema> src) =>
            src.ToDictionary(p => p.Key, p => FlatIdenticalAnyOf(p.Value));
    }
}
