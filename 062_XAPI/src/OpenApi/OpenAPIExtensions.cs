/*
 * Describes the OpenAPI security scheme named "Application". It is an OAuth2 client-credentials
 * flow whose token endpoint is the relative path /connect/token.
 */
using Microsoft.OpenApi.Models;

namespace XAPI.OpenApi;

public static class OpenAPIExtensions
{
    public const string SchemeName = "Application";

    public static readonly OpenApiSecurityScheme ApplicationScheme = new OpenApiSecurityScheme
    {
        Type = SecuritySchemeType.OAuth2,
        Description = "Use service principal credentials created via Admin/Integrations/API",
        Flows = new OpenApiOAuthFlows
        {
            ClientCredentials = new OpenApiOAuthFlow
            {
                TokenUrl = new Uri("/connect/token", UriKind.Relative)
            }
        },
    };
}
