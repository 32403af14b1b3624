/*
 * Registers Swagger generation with three documents (web client, XAPI and call control), one
 * security definition and the three filters defined alongside. The definition named "Application"
 * is the scheme that SecurityRequirementsOperationFilter references by Id.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using XAPI.OpenApi;

namespace ManagementConsoleJS.Swagger;

static class SwaggerExtensions
{
    public static void AddSwagger(this IServiceCollection services)
    {
        services.AddSwaggerGen(options =>
        {
            options.SwaggerDoc(ApiExplorerGroupByTypeConvention.WebclientDocumentName, new OpenApiInfo { Title = @"BRIVOLIA PhoneSystem Webclient API", Version = "v1" });
            options.SwaggerDoc("xapi", new OpenApiInfo { Title = @"BRIVOLIA XAPI API V1", Version = "v1" });
            options.SwaggerDoc("ccapi", new OpenApiInfo { Title = @"BRIVOLIA CALL CONTROL API V1", Version = "v1", Description = "Call Control WebHook/REST API (DRAFT)" });

            // When several actions share a route and HTTP method, only the first is documented, so
            // generation does not fail on the conflict.
            options.ResolveConflictingActions(apiDescriptions => apiDescriptions.First());
            // Ids take the form controller_method, so a method GetUsers on controller Users gives
            // Users_GetUsers; without method info the id is null.
            options.CustomOperationIds(apiDesc => apiDesc.TryGetMethodInfo(out var mi) ? $"{apiDesc.ActionDescriptor.RouteValues["controller"]}_{mi.Name}" : null);
            options.AddSecurityDefinition("Application", OpenAPIExtensions.ApplicationScheme);

            options.OperationFilter<SecurityRequirementsOperationFilter>();
            options.SchemaFilter<EnumSchemaFilter>();
            options.OperationFilter<AssignContentTypeFilter>();
        });
    }
}
