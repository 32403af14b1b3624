/*
 * Converts an ASP.NET Core OData route template into the Microsoft.OpenApi.OData path model one
 * segment at a time, so that a route can become an OpenAPI path entry. Translate returns null to
 * mean the route is skipped. That happens when the template is empty or when any segment is a
 * property, $value, navigation link, path template or dynamic segment. An unknown segment type
 * throws NotSupportedException. Each ConvertTo overload maps one template segment to its OpenAPI
 * counterpart by passing on the EDM element the template holds, and only the cast conversion needs
 * the model.
 */
using Microsoft.AspNetCore.OData.Routing.Template;
using Microsoft.OData.Edm;
using Microsoft.OpenApi.OData.Edm;

namespace XAPI.OpenApi;

public static class ODataPathTranslater
{
    public static ODataPath? Translate(this ODataPathTemplate pathTemplate, IEdmModel model)
    {
        // An empty template gives null rather than an empty path, so callers can treat it like an
        // unsupported route.
        if (pathTemplate.Count is 0)
        {
            return null;
        }

        // The capacity matches the template length, and segments keep their template order, which
        // is the order of the generated path.
        var list = new List<ODataSegment>(pathTemplate.Count);
        foreach (var segment in pathTemplate)
        {
            switch (segment)
            {
                case MetadataSegmentTemplate:
                    list.Add(new ODataMetadataSegment());
                    break;

                case EntitySetSegmentTemplate entitySet:
                    list.Add(entitySet.ConvertTo());
                    break;

                case SingletonSegmentTemplate singleton:
                    list.Add(singleton.ConvertTo());
                    break;

                case KeySegmentTemplate key:
                    list.Add(key.ConvertTo());
                    break;

                case CastSegmentTemplate cast:
                    list.Add(cast.ConvertTo(model));
                    break;

                case PropertySegmentTemplate:
                    // unsupported
                    return null;

                case NavigationSegmentTemplate navigation:
                    list.Add(navigation.ConvertTo());
                    break;

                case FunctionSegmentTemplate function:
                    list.Add(function.ConvertTo());
                    break;

                case ActionSegmentTemplate action:
                    list.Add(action.ConvertTo());
                    break;

                case FunctionImportSegmentTemplate functionImport:
                    list.Add(functionImport.ConvertTo());
                    break;

                case ActionImportSegmentTemplate actionImport:
                    list.Add(actionImport.ConvertTo());
                    break;

                // Returning null drops the whole route even when earlier segments were already
                // converted; the partly built list is discarded.
                case ValueSegmentTemplate:
                    return null;

                case NavigationLinkSegmentTemplate:
                    return null;

                case CountSegmentTemplate count:
                    list.Add(count.ConvertTo());
                    break;

                case PathTemplateSegmentTemplate:
                    return null;

                case DynamicSegmentTemplate:
                    return null;

                // Segment types that are not listed fail loudly instead of being skipped silently.
                default:
                    throw new NotSupportedException();
            }
        }

        return new ODataPath(list);
    }

    public static ODataNavigationSourceSegment ConvertTo(this EntitySetSegmentTemplate entitySet)
    {
        return new ODataNavigationSourceSegment(entitySet.Segment.EntitySet);
    }

    public static ODataNavigationSourceSegment ConvertTo(this SingletonSegmentTemplate singleton)
    {
        return new ODataNavigationSourceSegment(singleton.Singleton);
    }

    public static ODataKeySegment ConvertTo(this KeySegmentTemplate key)
    {
        // Only the entity type is passed, so the key segment is built from that type and not from
        // key values in the template.
        return new ODataKeySegment(key.EntityType);
    }
    public static ODataTypeCastSegment ConvertTo(this CastSegmentTemplate cast, IEdmModel model)
    {
        return new ODataTypeCastSegment(cast.ExpectedType as IEdmEntityType, model);
    }

    public static ODataNavigationPropertySegment ConvertTo(this NavigationSegmentTemplate navigation)
    {
        return new ODataNavigationPropertySegment(navigation.Segment.NavigationProperty);
    }

    public static ODataOperationSegment ConvertTo(this FunctionSegmentTemplate function)
    {
        return new ODataOperationSegment(function.Function);
    }

    public static ODataOperationSegment ConvertTo(this ActionSegmentTemplate action)
    {
        return new ODataOperationSegment(action.Action);
    }

    public static ODataOperationImportSegment ConvertTo(this FunctionImportSegmentTemplate functionImport)
    {
        // Parameter mappings are carried over for function imports only; the action import
        // conversion below passes none.
        return new ODataOperationImportSegment(functionImport.FunctionImport, functionImport.ParameterMappings);
    }

    public static ODataOperationImportSegment ConvertTo(this ActionImportSegmentTemplate actionImport)
    {
        return new ODataOperationImportSegment(actionImport.ActionImport);
    }

    public static ODataDollarCountSegment ConvertTo(this CountSegmentTemplate count)
    {
        // The count template's contents are not read; every $count segment converts the same way.
        return new ODataDollarCountSegment();
    }
}
