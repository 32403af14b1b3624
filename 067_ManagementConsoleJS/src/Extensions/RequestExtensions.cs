/*
 * Tells whether a request path begins with the whole /xapi segment, so /xapi/x matches and /xapis
 * does not.
 */
using Microsoft.AspNetCore.Http;

namespace ManagementConsoleJS.Extensions
{
    public static class RequestExtensions
    {
        public static bool IsXAPI(this HttpRequest request)
        {
            return request.Path.StartsWithSegments("/xapi");
        }
    }
}
