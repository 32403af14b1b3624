/*
 * Answers whether an OData $select/$expand names a given property or navigation property. A null
 * option or clause counts as "everything included", so these methods return true when the query
 * has no $select or $expand.
 */
using Microsoft.AspNetCore.OData.Query;
using Microsoft.OData.UriParser;

namespace XAPI.Extensions;

internal static class SelectExpandQueryOptionExtension
{
    public static SelectExpandClause? GetExpandedPropExpanded(this SelectExpandClause selectExpand,
        string propertyName)
    {
        // Returns the nested clause of the first expand item whose path starts with the name. A
        // null result means that property is not expanded.
        return selectExpand.SelectedItems.OfType<ExpandedNavigationSelectItem>().FirstOrDefault(nav =>
            nav.PathToNavigationProperty?.FirstSegment?.Identifier == propertyName)?.SelectAndExpand;
    }

    public static bool IsNavigationPropExpanded(this SelectExpandClause? selectExpand, string propertyName)
    {
        return selectExpand is null || selectExpand.GetExpandedPropExpanded(propertyName) != null;
    }

    public static bool IsNavigationPropExpanded(this SelectExpandQueryOption selectExpand, string propertyName)
    {
        return selectExpand is null || selectExpand.SelectExpandClause.GetExpandedPropExpanded(propertyName) != null;
    }

    public static bool IsPropSelected(this SelectExpandClause? selectExpand, string propertyName)
    {
        // Only PathSelectItem entries count, and only the first segment of each path is compared.
        // For example, $select=Name matches "Name".
        return selectExpand is null || selectExpand.SelectedItems.Any(item =>
            item is PathSelectItem pathItem && pathItem.SelectedPath.FirstSegment?.Identifier == propertyName);
    }

    public static bool IsPropSelected(this SelectExpandQueryOption selectExpand, string propertyName)
    {
        return selectExpand is null || selectExpand.SelectExpandClause.IsPropSelected(propertyName);
    }
}
