/*
 * Gates the requests it handles: in development, or when the phone system parameter ENABLE_SWAGGER
 * equals "1", it disables caching and passes the request on; otherwise it answers 404 and stops.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using SOLLAVEX.Configuration;
namespace ManagementConsoleJS.Swagger;

class SwaggerAllowMiddleware
{
    private readonly RequestDelegate _next;

    private readonly bool _isDevelopment;

    private readonly IPhoneSystem _phoneSystem;

    public SwaggerAllowMiddleware(IWebHostEnvironment env, IPhoneSystem phoneSystem, RequestDelegate next)
    {
        this._next = next;
        // The environment is read once at construction, while the parameter is read on every
        // request, so a changed value applies to the next request.
        this._isDevelopment = env.IsDevelopment();
        this._phoneSystem = phoneSystem;
    }

    public Task Invoke(HttpContext context)
    {
        if (_isDevelopment || _phoneSystem.GetParameterValue("ENABLE_SWAGGER") == "1")
        {
            context.Response.Headers.Append("Cache-Control", "no-cache, no-store, must-revalidate");
            context.Response.Headers.Append("Pragma", "no-cache");
        }
        else
        {
            // Short-circuits the pipeline: later middleware never runs and no body is written.
            context.Response.StatusCode = StatusCodes.Status404NotFound;

            return Task.CompletedTask;
        }

        return _next.Invoke(context);
    }
}
