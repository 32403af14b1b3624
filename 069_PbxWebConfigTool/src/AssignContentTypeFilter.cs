/*
 * Swagger operation filter that removes three JSON media types from request bodies, so the
 * generated documents list fewer JSON variants. Application/json and any other types are left in
 * place.
 */
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace PbxWebConfigTool
{
    internal sealed class AssignContentTypeFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            // Operations without a request body have nothing to remove.
            if (operation.RequestBody != null)
            {
                operation.RequestBody.Content.Remove("application/json-patch+json");
                operation.RequestBody.Content.Remove("text/json");
                operation.RequestBody.Content.Remove("application/*+json");
            }
        }
    }
}
