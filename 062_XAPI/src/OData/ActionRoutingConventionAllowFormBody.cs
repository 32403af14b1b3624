/*
 * A routing convention that matches every EDM action to a controller method without comparing
 * parameters, so parameters bound from a form body still match.
 */
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.OData.Routing;
using Microsoft.AspNetCore.OData.Routing.Conventions;
using Microsoft.AspNetCore.OData.Routing.Template;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace XAPI.OData;

// same as ActionRoutingConvention but allow form body
class ActionRoutingConventionAllowFormBody : ActionRoutingConvention
{
    protected override bool IsOperationParameterMatched(IEdmOperation operation, ActionModel action)
    {
        // EDM functions are never matched by this convention; only actions get past this check.
        if (!operation.IsAction())
        {
            return false;
        }

        return true;
    }
}
