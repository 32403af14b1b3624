/*
 * Answers a failed authentication with status 401 and a Basic challenge for the realm Rps, writing
 * no body, so the client knows to retry with credentials.
 */
using Microsoft.AspNetCore.Mvc;

namespace ManagementConsoleJS.Results
{
    internal class AuthenticationFailedActionResult : IActionResult
    {
        public const string ChallengeHeader = "WWW-Authenticate";
        public Task ExecuteResultAsync( ActionContext context )
        {
            var response = context.HttpContext.Response;
            response.StatusCode = 401;
            response.Headers[ChallengeHeader] = "Basic realm=\"Rps\"";
            return Task.FromResult((object)null);
        }
    }
}
