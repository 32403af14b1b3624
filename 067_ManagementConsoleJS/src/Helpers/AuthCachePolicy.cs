/*
 * Output-cache policy that turns caching on for every request but lets only GET and HEAD responses
 * be looked up or stored, keyed by all query parameters. Before storing, responses that set a
 * cookie or whose status is not 200 are excluded. Because of this, cookie-setting replies and
 * error replies are never replayed to other callers. One shared Instance is exposed, since the
 * policy keeps no state of its own.
 */
using Microsoft.AspNetCore.OutputCaching;
using Microsoft.Extensions.Primitives;
namespace ManagementConsoleJS.Helpers
{
    /// <summary>
    /// OutputCachingPolicy that caches GET and HEAD responses,
    /// varying by all query-params of the request
    /// </summary>
    public class AuthCachePolicy : IOutputCachePolicy
    {
        public static readonly AuthCachePolicy Instance = new AuthCachePolicy();

        ValueTask IOutputCachePolicy.CacheRequestAsync(OutputCacheContext context, CancellationToken cancellationToken)
        {
            var attemptOutputCaching = AttemptOutputCaching(context);
            context.EnableOutputCaching = true;
            context.AllowCacheLookup = attemptOutputCaching;
            context.AllowCacheStorage = attemptOutputCaching;
            // Locking lets concurrent requests for the same key wait for one response to be
            // produced instead of each running the endpoint.
            context.AllowLocking = true;
            // The * value varies the key by every query parameter, so ?a=1 and ?a=2 are cached
            // separately.
            context.CacheVaryByRules.QueryKeys = "*";
            return ValueTask.CompletedTask;
        }

        ValueTask IOutputCachePolicy.ServeFromCacheAsync(OutputCacheContext context, CancellationToken cancellationToken)
        {
            // A cached response is served without further changes.
            return ValueTask.CompletedTask;
        }

        ValueTask IOutputCachePolicy.ServeResponseAsync(OutputCacheContext context, CancellationToken cancellationToken)
        {
            var response = context.HttpContext.Response;

            if (!StringValues.IsNullOrEmpty(response.Headers.SetCookie))
            {
                // A response carrying Set-Cookie is tied to one client, so it is not stored.
                context.AllowCacheStorage = false;
                return ValueTask.CompletedTask;
            }

            if (response.StatusCode != StatusCodes.Status200OK)
            {
                context.AllowCacheStorage = false;
                return ValueTask.CompletedTask;
            }

            return ValueTask.CompletedTask;
        }

        private static bool AttemptOutputCaching(OutputCacheContext context)
        {
            // Check if the current request fails any of the requirements
            // for caching with global cache policies like HTTP verbs
            var request = context.HttpContext.Request;

            // Verify the request method is the default policy verb (GET or HEAD) 
            if (!HttpMethods.IsGet(request.Method) && !HttpMethods.IsHead(request.Method))
            {
                return false;
            }

            return true;
        }
    }
}
