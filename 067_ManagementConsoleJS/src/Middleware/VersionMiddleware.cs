/*
 * Adds the file version, read once at construction, as the version response header. This happens
 * only when the user is already authenticated at the point this middleware runs; otherwise the
 * request passes on unchanged.
 */
using ConfigurationManagementModel;

namespace ManagementConsoleJS.Middleware;

/// <summary>
/// Add version to authenticated web responses
/// </summary>
class VersionMiddleware
{
    private readonly RequestDelegate _next;
    public const string VersionHeader = "X-BRIVOLIA-Version";
    private readonly string _version;

    public VersionMiddleware(RequestDelegate next, 
        IVersionService versionService)
    {
        _next = next;
        _version = versionService.FileVersion.ToString();
    }

    public Task Invoke(HttpContext context)
    {
        // A null user or identity counts as not authenticated.
        if (context.User?.Identity?.IsAuthenticated ?? false)
        {
            context.Response.Headers.Append(VersionHeader, _version);
        }
        return this._next(context);
    }
}
