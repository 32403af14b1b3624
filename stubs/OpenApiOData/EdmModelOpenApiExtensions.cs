// Stand-in for the OData-to-OpenAPI converter library: turns an EDM model and the paths its path
// provider gives into an OpenAPI document: a component schema for each structured and enum type,
// and for each path the operations its last segment allows (entity set: list and create; entity
// or singleton: get, update, delete; navigation: get; action: POST; function: GET; $count: GET),
// with key, function and query parameters, request bodies and responses.
using Microsoft.OData.Edm;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Microsoft.OpenApi.OData.Edm;

namespace Microsoft.OpenApi.OData;

/// <summary>
/// Builds the OpenAPI document in one pass. It first adds a component schema for every enum and
/// structured type. It then builds a path item for each path the provider yields, walking the
/// segments in order. Each segment updates a shared Target (source name, entity type, collection
/// flag, navigation name) and adds path parameters, and the last segment picks the operations. A
/// path is skipped when it has a metadata segment, repeats a name, gets no operation, or holds an
/// element the provider's CanFilter rejects. Each tag name is added once to the document's tags.
/// </summary>
public static class EdmModelOpenApiExtensions
{
    public static OpenApiDocument ConvertToOpenApi(this IEdmModel model, OpenApiConvertSettings settings)
    {
        var document = new OpenApiDocument
        {
            Info = new OpenApiInfo { Title = model.EntityContainer?.Name ?? "OData Service", Version = settings.SemVerVersion },
            Servers = [new OpenApiServer { Url = settings.ServiceRoot.ToString().TrimEnd('/') }],
            Paths = new OpenApiPaths(),
            Components = new OpenApiComponents(),
            Tags = [],
        };

        foreach (var type in model.SchemaElements.OfType<IEdmSchemaType>())
        {
            switch (type)
            {
                case IEdmEnumType enumType:
                    document.Components.Schemas[enumType.FullName()] = new OpenApiSchema
                    {
                        Type = "string",
                        Title = enumType.Name,
                        Enum = [.. enumType.Members.Select(m => (IOpenApiAny)new OpenApiString(m.Name))],
                    };
                    break;
                case IEdmStructuredType structured:
                    var schema = new OpenApiSchema { Type = "object", Title = type.Name };
                    foreach (var property in structured.Properties())
                        schema.Properties[property.Name] = Schema(property.Type);
                    document.Components.Schemas[type.FullName()] = schema;
                    break;
            }
        }

        var provider = settings.PathProvider;
        var tags = new HashSet<string>();
        foreach (var path in provider?.GetPaths(model, settings) ?? [])
        {
            if (path.Segments.Count == 0 || path.LastSegment is ODataMetadataSegment) continue;
            if (!Elements(path).All(provider.CanFilter)) continue;
            var name = path.GetPathItemName();
            if (document.Paths.ContainsKey(name)) continue;
            var item = PathItem(path);
            if (item.Operations.Count == 0) continue;
            document.Paths.Add(name, item);
            foreach (var tag in item.Operations.Values.SelectMany(o => o.Tags))
                if (tags.Add(tag.Name))
                    document.Tags.Add(new OpenApiTag { Name = tag.Name });
        }
        return document;
    }

    static IEnumerable<IEdmElement> Elements(ODataPath path)
    {
        foreach (var segment in path)
        {
            switch (segment)
            {
                case ODataNavigationSourceSegment s: yield return s.NavigationSource; break;
                case ODataNavigationPropertySegment n: yield return n.NavigationProperty; break;
                case ODataOperationSegment o: yield return o.Operation; break;
                case ODataOperationImportSegment i: yield return i.OperationImport; break;
            }
        }
    }

    /// <summary>What a path stands for: its source (entity set or singleton) name, the entity type it ends at, and whether that is a collection.</summary>
    sealed class Target
    {
        public string Source = "";
        public IEdmEntityType Type;
        public bool IsCollection;
        public string Navigation;
    }

    static OpenApiPathItem PathItem(ODataPath path)
    {
        var item = new OpenApiPathItem();
        var target = new Target();
        var parameters = new List<OpenApiParameter>();
        var segments = path.Segments;
        for (var i = 0; i < segments.Count; i++)
        {
            var last = i == segments.Count - 1;
            switch (segments[i])
            {
                case ODataNavigationSourceSegment source:
                    target.Source = source.NavigationSource.Name;
                    target.Type = source.NavigationSource.EntityType;
                    target.IsCollection = source.NavigationSource is IEdmEntitySet;
                    if (!last) break;
                    if (target.IsCollection)
                    {
                        item.Operations[OperationType.Get] = Operation(target, $"{target.Source}.{target.Type.Name}.List{target.Type.Name}", parameters, QueryOptions(true), null, Ok(target.Type, true));
                        item.Operations[OperationType.Post] = Operation(target, $"{target.Source}.{target.Type.Name}.Create{target.Type.Name}", parameters, [], Body(Reference(target.Type)), Response("201", "Created entity", Reference(target.Type)));
                    }
                    else
                    {
                        item.Operations[OperationType.Get] = Operation(target, $"{target.Source}.{target.Type.Name}.Get{target.Type.Name}", parameters, QueryOptions(false), null, Ok(target.Type, false));
                        item.Operations[OperationType.Patch] = Operation(target, $"{target.Source}.{target.Type.Name}.Update{target.Type.Name}", parameters, [], Body(Reference(target.Type)), NoContent());
                    }
                    break;

                case ODataKeySegment key:
                    target.IsCollection = false;
                    target.Type = key.EntityType;
                    foreach (var property in key.Keys)
                        parameters.Add(new OpenApiParameter { Name = property.Name, In = ParameterLocation.Path, Required = true, Description = "key: " + property.Name, Schema = Schema(property.Type) });
                    if (!last) break;
                    var named = target.Navigation is null ? $"{target.Source}.{target.Type.Name}" : $"{target.Source}.{target.Navigation}";
                    item.Operations[OperationType.Get] = Operation(target, $"{named}.Get{target.Type.Name}", parameters, QueryOptions(false), null, Ok(target.Type, false));
                    if (target.Navigation is null)
                    {
                        item.Operations[OperationType.Patch] = Operation(target, $"{named}.Update{target.Type.Name}", parameters, [], Body(Reference(target.Type)), NoContent());
                        item.Operations[OperationType.Delete] = Operation(target, $"{named}.Delete{target.Type.Name}", parameters, [], null, NoContent());
                    }
                    break;

                case ODataTypeCastSegment cast:
                    if (cast.StructuredType is IEdmEntityType castType) target.Type = castType;
                    if (last)
                        item.Operations[OperationType.Get] = Operation(target, $"{target.Source}.Get{target.Type.Name}", parameters, QueryOptions(target.IsCollection), null, Ok(target.Type, target.IsCollection));
                    break;

                case ODataNavigationPropertySegment navigation:
                    var property2 = navigation.NavigationProperty;
                    target.Navigation = property2.Name;
                    target.IsCollection = property2.Type.IsCollection();
                    target.Type = property2.ToEntityType();
                    if (last)
                        item.Operations[OperationType.Get] = Operation(target, $"{target.Source}.{(target.IsCollection ? "List" : "Get")}{property2.Name}", parameters, QueryOptions(target.IsCollection), null, Ok(target.Type, target.IsCollection));
                    break;

                case ODataOperationSegment operation:
                    var op = operation.Operation;
                    foreach (var parameter in operation.PathParameters)
                        parameters.Add(new OpenApiParameter { Name = parameter.Name, In = ParameterLocation.Path, Required = true, Schema = Schema(parameter.Type) });
                    var bound = target.Type is null ? op.Name
                        : target.IsCollection || target.Navigation is not null || segments[i - 1] is ODataNavigationSourceSegment ? $"{target.Source}.{op.Name}"
                        : $"{target.Source}.{target.Type.Name}.{op.Name}";
                    if (op.IsAction())
                        item.Operations[OperationType.Post] = Operation(target, bound, parameters, [], ActionBody(op.Parameters.Skip(op.IsBound ? 1 : 0)), Returns(op.ReturnType));
                    else
                        item.Operations[OperationType.Get] = Operation(target, bound, parameters, op.ReturnType?.IsCollection() == true ? QueryOptions(true) : [], null, Returns(op.ReturnType));
                    break;

                case ODataOperationImportSegment import:
                    var imported = import.OperationImport;
                    foreach (var parameter in import.PathParameters)
                        parameters.Add(new OpenApiParameter { Name = import.PathParameterName(parameter), In = ParameterLocation.Path, Required = true, Schema = Schema(parameter.Type) });
                    target.Source = imported.Name;
                    if (imported.IsActionImport())
                        item.Operations[OperationType.Post] = Operation(target, $"ActionImport.{imported.Name}", parameters, [], ActionBody(imported.Operation.Parameters), Returns(imported.Operation.ReturnType), imported.Name);
                    else
                        item.Operations[OperationType.Get] = Operation(target, $"FunctionImport.{imported.Name}", parameters, [], null, Returns(imported.Operation.ReturnType), imported.Name);
                    break;

                case ODataDollarCountSegment:
                    if (last)
                        item.Operations[OperationType.Get] = Operation(target, $"{target.Source}{(target.Navigation is null ? "" : "." + target.Navigation)}.GetCount", parameters,
                            [Query("$filter", new OpenApiSchema { Type = "string" }), Query("$search", new OpenApiSchema { Type = "string" })], null,
                            Response("200", "The count of the resource", new OpenApiSchema { Type = "integer", Format = "int32" }));
                    break;
            }
        }
        return item;
    }

    static OpenApiOperation Operation(Target target, string operationId, List<OpenApiParameter> pathParameters, List<OpenApiParameter> query, OpenApiRequestBody body, OpenApiResponses responses, string tag = null)
    {
        var operation = new OpenApiOperation
        {
            OperationId = operationId,
            Tags = [new OpenApiTag { Name = tag ?? (target.Type is null ? target.Source : $"{target.Source}.{target.Type.Name}") }],
            Parameters = [.. pathParameters, .. query],
            RequestBody = body,
            Responses = responses,
        };
        // Every operation gets a default response that has only a description. The library instead
        // refers to a shared error response, with an error schema, kept in the document's
        // components.
        operation.Responses["default"] = new OpenApiResponse { Description = "Error" };
        return operation;
    }

    /// <summary>
    /// Query options are written inline on each operation here. The library instead defines $top,
    /// $skip, $search, $filter and $count once as component parameters and refers to them.
    /// </summary>
    static List<OpenApiParameter> QueryOptions(bool collection)
    {
        var list = new List<OpenApiParameter>();
        if (collection)
        {
            list.Add(Query("$top", new OpenApiSchema { Type = "integer", Minimum = 0 }));
            list.Add(Query("$skip", new OpenApiSchema { Type = "integer", Minimum = 0 }));
            list.Add(Query("$search", new OpenApiSchema { Type = "string" }));
            list.Add(Query("$filter", new OpenApiSchema { Type = "string" }));
            list.Add(Query("$count", new OpenApiSchema { Type = "boolean" }));
            list.Add(Query("$orderby", new OpenApiSchema { Type = "array", Items = new OpenApiSchema { Type = "string" } }));
        }
        list.Add(Query("$select", new OpenApiSchema { Type = "array", Items = new OpenApiSchema { Type = "string" } }));
        list.Add(Query("$expand", new OpenApiSchema { Type = "array", Items = new OpenApiSchema { Type = "string" } }));
        return list;
    }

    static OpenApiParameter Query(string name, OpenApiSchema schema) => new() { Name = name, In = ParameterLocation.Query, Schema = schema };

    static OpenApiRequestBody Body(OpenApiSchema schema) => new()
    {
        Required = true,
        Content = new Dictionary<string, OpenApiMediaType> { ["application/json"] = new() { Schema = schema } },
    };

    static OpenApiRequestBody ActionBody(IEnumerable<IEdmOperationParameter> parameters)
    {
        var list = parameters.ToList();
        if (list.Count == 0) return null;
        var schema = new OpenApiSchema { Type = "object" };
        foreach (var parameter in list)
            schema.Properties[parameter.Name] = Schema(parameter.Type);
        return Body(schema);
    }

    static OpenApiResponses Ok(IEdmEntityType type, bool collection) =>
        Response("200", collection ? "Retrieved entities" : "Retrieved entity", collection ? Collection(Reference(type)) : Reference(type));

    static OpenApiResponses Returns(IEdmTypeReference type) =>
        type is null ? NoContent() : Response("200", "Success", type.IsCollection() ? Collection(Schema(type.AsCollection().ElementType())) : Schema(type));

    static OpenApiResponses NoContent() => new() { ["204"] = new OpenApiResponse { Description = "Success" } };

    static OpenApiResponses Response(string code, string description, OpenApiSchema schema) => new()
    {
        [code] = new OpenApiResponse
        {
            Description = description,
            Content = new Dictionary<string, OpenApiMediaType> { ["application/json"] = new() { Schema = schema } },
        },
    };

    /// <summary>An OData collection answer: an object whose value is the array.</summary>
    static OpenApiSchema Collection(OpenApiSchema items) => new()
    {
        Type = "object",
        Properties = new Dictionary<string, OpenApiSchema> { ["value"] = new() { Type = "array", Items = items } },
    };

    static OpenApiSchema Reference(IEdmSchemaElement type) =>
        new() { Reference = new OpenApiReference { Type = ReferenceType.Schema, Id = type.FullName() } };

    /// <summary>The schema of a property, parameter or return type.</summary>
    static OpenApiSchema Schema(IEdmTypeReference type)
    {
        if (type.IsCollection())
            return new OpenApiSchema { Type = "array", Items = Schema(type.AsCollection().ElementType()) };
        if (type.Definition is IEdmSchemaType { TypeKind: EdmTypeKind.Enum or EdmTypeKind.Complex or EdmTypeKind.Entity } schemaType)
        {
            var reference = Reference(schemaType);
            if (!type.IsNullable) return reference;
            // a nullable structured value: the type or null
            return new OpenApiSchema { AnyOf = [reference, new OpenApiSchema { Type = "object", Nullable = true }] };
        }
        var schema = type.IsPrimitive() ? Primitive(type.AsPrimitive().PrimitiveKind()) : new OpenApiSchema { Type = "object" };
        schema.Nullable = type.IsNullable;
        return schema;
    }

    static OpenApiSchema Primitive(EdmPrimitiveTypeKind kind) => kind switch
    {
        EdmPrimitiveTypeKind.Boolean => new() { Type = "boolean" },
        EdmPrimitiveTypeKind.Byte or EdmPrimitiveTypeKind.SByte or EdmPrimitiveTypeKind.Int16 or EdmPrimitiveTypeKind.Int32 => new() { Type = "integer", Format = "int32" },
        EdmPrimitiveTypeKind.Int64 => new() { Type = "integer", Format = "int64" },
        EdmPrimitiveTypeKind.Decimal => new() { Type = "number", Format = "decimal" },
        EdmPrimitiveTypeKind.Double => new() { Type = "number", Format = "double" },
        EdmPrimitiveTypeKind.Single => new() { Type = "number", Format = "float" },
        EdmPrimitiveTypeKind.DateTimeOffset => new() { Type = "string", Format = "date-time" },
        EdmPrimitiveTypeKind.Date => new() { Type = "string", Format = "date" },
        EdmPrimitiveTypeKind.TimeOfDay => new() { Type = "string", Format = "time" },
        EdmPrimitiveTypeKind.Duration => new() { Type = "string", Format = "duration" },
        EdmPrimitiveTypeKind.Guid => new() { Type = "string", Format = "uuid" },
        EdmPrimitiveTypeKind.Binary => new() { Type = "string", Format = "base64url" },
        EdmPrimitiveTypeKind.Stream => new() { Type = "string", Format = "binary" },
        _ => new() { Type = "string" },
    };
}
