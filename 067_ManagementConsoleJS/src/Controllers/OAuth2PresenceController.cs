/*
 * Receives the authorization code posted back after presence sign-in and passes it to the presence
 * service to authorize. It answers with a page that loads window.close.js.
 */
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Threading.Tasks;
using _BRIVOLIA.Integration.Presence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using XAPI.Filters;
using ManagementConsoleJS.Models;

namespace ManagementConsoleJS.Controllers
{
    [ApiExplorerSettings(GroupName = "web")]
    [Route("[controller]")]
    [Authorize(Roles = "Microsoft365")]
    public class OAuth2PresenceController : Controller
    {
        [HttpPost]
        [AllowTokenInQuery("state", true)]
        public async Task<IActionResult> Get([FromServices] IMicrosoft365Presence microsoft365Presence, [Required][FromForm] AuthorizeBody body, CancellationToken cancellationToken)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The request's cancellation token is passed on, so an aborted request can cancel the
            // authorization; an exception from Authorize is not caught here.
            await microsoft365Presence.Authorize(body.Code, cancellationToken);

            return Content("<html><head><script src=\"window.close.js\"></script></head></html>", "text/html");
        }
    }
}
