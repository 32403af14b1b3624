/*
 * Stops requests from blocked remote addresses. When the manager reports the client IP as blocked,
 * the pipeline ends here with status 403 and an empty body; otherwise the request passes to the
 * next component unchanged.
 */
using Microsoft.AspNetCore.Http;
using ExtensionUtils;
using _BRIVOLIA.Authorization.Extensions;

namespace ManagementConsoleJS.Middleware
{
    public class BlacklistMiddleware
    {
        private readonly RequestDelegate next;
        private readonly IBlackListManager blackListManager;

        public BlacklistMiddleware(RequestDelegate next, IBlackListManager _blackListManager)
        {
            this.next = next;
            this.blackListManager = _blackListManager;
        }

        public async Task Invoke(HttpContext context)
        {
            if (blackListManager.IsIpBlocked(context.GetRemoteIp()) == true)
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
            else
                await this.next(context);
        }
    }
}
