/*
 * Marks each operation as requiring the "Application" security scheme and documents a 401
 * response, unless its controller or its method carries AllowAnonymous.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace ManagementConsoleJS.Swagger;

class SecurityRequirementsOperationFilter : IOperationFilter
{
    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        if (context is not null && operation is not null)
        {
            // GetCustomAttributes(true) includes inherited attributes, and the != true comparison
            // treats a null declaring type as not anonymous, so only the method check decides
            // then.
            var isAuthorized =
                context.MethodInfo.DeclaringType?.GetCustomAttributes(true) // controller has [AllowAnonymous]?
                    .OfType<AllowAnonymousAttribute>().Any() != true
                && context.MethodInfo.GetCustomAttributes(true) // method has [AllowAnonymous]?
                    .OfType<AllowAnonymousAttribute>().Any() != true;

            if (isAuthorized)
            {
                var unauthorized = new OpenApiResponse { Description = "Unauthorized" };
                // TryAdd keeps any 401 response the operation already declares.
                operation.Responses.TryAdd( // see https://github.com/domaindrivendev/Swashbuckle.AspNetCore/pull/2213/
                    "401",
                    unauthorized);

                // Replaces any security list set earlier with one requirement that references the
                // scheme by its Id and asks for no scopes.
                operation.Security = new List<OpenApiSecurityRequirement>
                {
                    new()
                    {
                        {
                            new OpenApiSecurityScheme { Reference = new OpenApiReference { Type = ReferenceType.SecurityScheme, Id = "Application" }},
                            Array.Empty<string>()
                        }
                    }
                };
            }
        }
    }
}
