// Stand-in for the OData-to-OpenAPI converter library: the path model. A path is the list of its
// segments; each segment holds the EDM element it stands for and gives its text in the path.
using System.Collections;
using Microsoft.OData.Edm;

namespace Microsoft.OpenApi.OData.Edm;

/// <summary>Gives the paths an OpenAPI document is made of.</summary>
public interface IODataPathProvider
{
    bool CanFilter(IEdmElement element);

    IEnumerable<ODataPath> GetPaths(IEdmModel model, OpenApiConvertSettings settings);
}

public class ODataPath(IEnumerable<ODataSegment> segments) : IEnumerable<ODataSegment>
{
    public IList<ODataSegment> Segments { get; } = segments.ToList();

    public ODataSegment FirstSegment => Segments.FirstOrDefault();

    public ODataSegment LastSegment => Segments.LastOrDefault();

    /// <summary>The path's text, e.g. /Users({Id})/Pbx.GetPhones(mac={mac}).</summary>
    public string GetPathItemName() => Segments.Count == 0 ? "/" : string.Concat(Segments.Select(s => s.GetPathItemName()));

    public IEnumerator<ODataSegment> GetEnumerator() => Segments.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public override string ToString() => GetPathItemName();
}

public abstract class ODataSegment
{
    public abstract string GetPathItemName();
}

public class ODataMetadataSegment : ODataSegment
{
    public override string GetPathItemName() => "/$metadata";
}

public class ODataNavigationSourceSegment(IEdmNavigationSource navigationSource) : ODataSegment
{
    public IEdmNavigationSource NavigationSource { get; } = navigationSource;

    public override string GetPathItemName() => "/" + NavigationSource.Name;
}

public class ODataKeySegment(IEdmEntityType entityType) : ODataSegment
{
    public IEdmEntityType EntityType { get; } = entityType;

    public IReadOnlyList<IEdmStructuralProperty> Keys => EntityType.Key().ToList();

    public override string GetPathItemName() => Keys.Count == 1
        ? $"({{{Keys[0].Name}}})"
        : "(" + string.Join(",", Keys.Select(k => $"{k.Name}={{{k.Name}}}")) + ")";
}

public class ODataTypeCastSegment(IEdmStructuredType structuredType, IEdmModel model) : ODataSegment
{
    public IEdmStructuredType StructuredType { get; } = structuredType;

    public IEdmModel Model { get; } = model;

    public override string GetPathItemName() => "/" + ((IEdmSchemaElement)StructuredType).FullName();
}

public class ODataNavigationPropertySegment(IEdmNavigationProperty navigationProperty) : ODataSegment
{
    public IEdmNavigationProperty NavigationProperty { get; } = navigationProperty;

    public override string GetPathItemName() => "/" + NavigationProperty.Name;
}

public class ODataOperationSegment(IEdmOperation operation) : ODataSegment
{
    public IEdmOperation Operation { get; } = operation;

    /// <summary>The parameters given in the path (a function's, the binding one left out).</summary>
    public IEnumerable<IEdmOperationParameter> PathParameters =>
        Operation.IsFunction() ? Operation.Parameters.Skip(Operation.IsBound ? 1 : 0) : [];

    public override string GetPathItemName() =>
        "/" + Operation.FullName() + (Operation.IsFunction() ? "(" + string.Join(",", PathParameters.Select(p => $"{p.Name}={{{p.Name}}}")) + ")" : "");
}

public class ODataOperationImportSegment(IEdmOperationImport operationImport, IDictionary<string, string> parameterMappings) : ODataSegment
{
    public ODataOperationImportSegment(IEdmOperationImport operationImport) : this(operationImport, null)
    {
    }

    public IEdmOperationImport OperationImport { get; } = operationImport;

    /// <summary>Function parameter name to the name it has in the path's template, where they differ.</summary>
    public IDictionary<string, string> ParameterMappings { get; } = parameterMappings ?? new Dictionary<string, string>();

    public IEnumerable<IEdmOperationParameter> PathParameters =>
        OperationImport.IsFunctionImport() ? OperationImport.Operation.Parameters : [];

    public string PathParameterName(IEdmOperationParameter parameter) =>
        ParameterMappings.TryGetValue(parameter.Name, out var name) ? name : parameter.Name;

    public override string GetPathItemName() =>
        "/" + OperationImport.Name + (OperationImport.IsFunctionImport() ? "(" + string.Join(",", PathParameters.Select(p => $"{p.Name}={{{PathParameterName(p)}}}")) + ")" : "");
}

public class ODataDollarCountSegment : ODataSegment
{
    public override string GetPathItemName() => "/$count";
}
