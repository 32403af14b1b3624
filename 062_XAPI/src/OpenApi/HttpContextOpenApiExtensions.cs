/*
 * The OpenAPI description of the OData routes under a route prefix: each endpoint of that prefix
 * has its route template turned into an OpenAPI path (ODataPathTranslater; routes it skips are left
 * out), the paths are given to the converter through ODataOpenApiPathProvider, and the converter
 * makes the document from the prefix's EDM model, served from the request's own address.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.OData;
using Microsoft.AspNetCore.OData.Routing;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi.Models;
using Microsoft.OpenApi.OData;

namespace XAPI.OpenApi;

public static class HttpContextOpenApiExtensions
{
    public static OpenApiDocument CreateDocument(this HttpContext context, string prefix)
    {
        var model = context.RequestServices.GetRequiredService<IOptions<ODataOptions>>().Value.RouteComponents[prefix].EdmModel;
        var provider = new ODataOpenApiPathProvider();
        foreach (var endpoint in context.RequestServices.GetRequiredService<EndpointDataSource>().Endpoints)
        {
            var routing = endpoint.Metadata.GetMetadata<IODataRoutingMetadata>();
            if (routing is null || routing.Prefix != prefix)
                continue;
            var path = routing.Template.Translate(model);
            if (path is not null)
                provider.Add(path);
        }
        var request = context.Request;
        return model.ConvertToOpenApi(new OpenApiConvertSettings
        {
            ServiceRoot = new Uri($"{request.Scheme}://{request.Host}{request.PathBase}/{prefix}"),
            PathProvider = provider,
        });
    }
}
