/*
 * Opens a long-lived event stream for a phone session. It hands the session id, pass, optional
 * eventsource value, blacklist service, logger and the host's stopping token to
 * MyPhoneStreamActionResult, which does the streaming.
 */
using ExtensionUtils;
using ManagementConsoleJS.MyPhone;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;

namespace ManagementConsoleJS.Controllers
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("MyPhone/a.MyPhoneAsyncHandler")]
    [EnableCors("MyPhoneCors")]
    [AllowAnonymous]
    public class MyPhoneStreamController : Controller
    {
        [HttpGet]
        public IActionResult Get([Required][FromQuery] string sessionId, [Required][FromQuery] string pass, [FromQuery] string eventsource, [FromServices] IBlackListManager ps, [FromServices] ILogger<MyPhoneStreamController> logger, [FromServices] IHostApplicationLifetime hostApplicationLifetime)
        {
            try
            {
                // Creating the result can throw ThrottlingException, and the client then gets HTTP
                // 429 Too Many Requests instead of a stream.
                return new MyPhoneStreamActionResult(logger, hostApplicationLifetime.ApplicationStopping, ps, sessionId, pass, eventsource);
            }
            catch (ThrottlingException)
            {
                return new StatusCodeResult(429);
            }
        }
    }
}
