/*
 * Strips OData media types and several JSON aliases from each documented operation, so request
 * bodies and responses list fewer content types.
 */
using System;
using System.Linq;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace ManagementConsoleJS.Swagger;

class AssignContentTypeFilter : IOperationFilter
{
    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        if (operation.RequestBody != null)
        {
            var content = operation.RequestBody.Content;
            // Keys are copied to an array first because removing entries while enumerating the
            // dictionary's keys would throw.
            var odataKeys = content.Keys.Where(key => key.Contains("odata", StringComparison.Ordinal)).ToArray();
            foreach (var key in odataKeys)
                content.Remove(key);
            // Only request bodies drop these JSON aliases; responses keep them, and the "odata"
            // match is ordinal and case-sensitive.
            content.Remove("application/json-patch+json");
            content.Remove("text/json");
            content.Remove("application/*+json");
        }

        foreach (var (_, response) in operation.Responses)
        {
            var odataKeys = response.Content.Keys.Where(key => key.Contains("odata", StringComparison.Ordinal)).ToArray();
            foreach (var key in odataKeys)
                response.Content.Remove(key);
        }
    }
}
