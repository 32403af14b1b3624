/*
 * Signs the caller out through ILoginService, then disconnects any HTTP clients tied to the
 * current JWT's jti claim and clears the refresh token from the context.
 */
using _BRIVOLIA.Authorization;
using XAPI;
using XAPI.Services;
using Microsoft.AspNetCore.Mvc;
using _BRIVOLIA.Authorization.Extensions;
using System.Security.Claims;
using MyPhoneServer.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ManagementConsoleJS.Controllers
{
    [ApiExplorerSettings(GroupName = "web")]
    [ElectronCorsPolicy]
    [Route("webclient/api/[controller]")]
    public class LogoutController : Controller
    {
        [HttpPost]
        public async Task Get([FromServices] ILoginService loginService, CancellationToken cancellationToken)
        {
            await loginService.Logout(HttpContext, cancellationToken);

            string jwtIdentifier = HttpContext.User.FindFirstValue("jti");
            // When the user has no jti claim, the disconnect step is skipped, but logout and
            // refresh-token clearing still run.
            if (jwtIdentifier != null)
            {
                HttpClientFactory.DisconnectClientsByToken(jwtIdentifier);
            }

            HttpContext.ClearRefreshToken();
        }
    }
}
