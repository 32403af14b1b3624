/*
 * Opens web client sessions for the signed-in user and records errors the client reports. Post
 * builds a fingerprint from the server's file version and passes it to Session. Session needs a
 * user name and a jti claim, then wraps a new MyPhoneSession and hands it to ServerMessageFactory.
 * On any failure it disposes the session and maps the exception to a status code. Log writes the
 * client's error unless the WEBCLIENT_LOG_DISABLED parameter is set.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Security.Claims;
using ConfigurationManagementModel;
using GenericUtilsNet;
using ManagementConsoleJS.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using MyPhoneServer;
using XAPI;
using XAPI.Services;
using SOLLAVEX.Configuration;
using ManagementConsoleJS.MyPhone;
using LoginFingerprintVM = ManagementConsoleJS.Models.LoginFingerprintVM;
using _BRIVOLIA.Authorization.Extensions;

namespace ManagementConsoleJS.Controllers
{
    [ElectronCorsPolicy]
    [Authorize(Policy = "MyUser")]
    [Route("webclient/api/[controller]")]
    [ApiExplorerSettings(GroupName = "web")]
    public sealed class MyPhoneController : Controller
    {
        private ILogger _logger;

        public MyPhoneController(ILogger<MyPhoneController> logger)
        {
            this._logger = logger;
        }

        [Obsolete("Deprecated")]
        [HttpPost]
        [Produces("application/json")]
        [ProducesResponseType(200, Type = typeof(LoginData))]
        public IActionResult Post([FromServices] IMyPhoneSessionCache sessionCache,
                                  [FromServices] IVersionService versionService)
        {
            // This endpoint takes no body and describes the caller as "Webclient" with the
            // server's own file version.
            string v = versionService.FileVersion.ToString();

            LoginFingerprintVM fingerprint = new LoginFingerprintVM
            {
                Name = "Webclient",
                Version = v
            };

            return Session(fingerprint, sessionCache);
        }

        [HttpPost("session")]
        [Produces("application/json")]
        [ProducesResponseType(403)]
        [ProducesResponseType(503)]
        [ProducesResponseType(200, Type = typeof(LoginData))]
        public IActionResult Session([FromBody, Required] LoginFingerprintVM fingerprint,
                                     [FromServices] IMyPhoneSessionCache sessionCache)
        {
            // An invalid body, a missing user name or a missing jti each give a bare 400, and no
            // session is created in these cases.
            if (!ModelState.IsValid) return BadRequest();

            string? userName = HttpContext.User.Identity?.Name;
            if (string.IsNullOrEmpty(userName)) return BadRequest();

            string sessionId = HttpContext.User.FindFirstValue("jti");
            if (string.IsNullOrEmpty(sessionId)) return BadRequest();

            // A fresh uuid per call keeps two sessions opened with the same token distinct.
            string uuid = HttpContextExtensions.GenerateRandomGuid();

            string remoteIp = HttpContext.GetRemoteIp();

            MyPhoneSession myPhoneSession =
                new MyPhoneSession(sessionCache, remoteIp, uuid, sessionId);


            // The session survives only if login succeeds. Each catch disposes it before
            // returning, so a failed login leaves no session behind.
            try
            {
                LoginFingerprint fp = new LoginFingerprint
                {
                    IsHuman = fingerprint.IsHuman,
                    Name = fingerprint.Name,
                    Version = fingerprint.Version
                };
                return Ok(ServerMessageFactory.TrustedlLoginExtension(myPhoneSession, userName, fp));
            }
            catch (ServerBusyException)
            {
                myPhoneSession.Dispose();
                // A busy server gives 429 without a log entry. The general catch must stay last,
                // or it would swallow this case and the forbidden case as 503.
                return StatusCode(429);
            }
            catch (UnauthorizedAccessException ae)
            {
                myPhoneSession.Dispose();
                _logger.LogWarning("Sending Server Forbidden to WebClient/Desktop App {UserName}",
                                   userName);
                // The exception's message is returned to the client as the 403 body.
                return StatusCode(403, ae.Message);
            }
            catch (Exception)
            {
                myPhoneSession.Dispose();
                _logger.LogWarning("Sending Server Is Busy to WebClient/Desktop App {UserName}",
                                   userName);
                // Any other failure tells the client to retry after 60 seconds.
                Response.Headers.Append("Retry-After", "60");
                return StatusCode(503);
            }
        }

        [HttpPost("log")]
        public void Log([FromBody, Required] LogMessageVM logMessage,
                        [FromServices] IPhoneSystem phoneSystem)
        {
            string? userName = HttpContext.User.Identity?.Name;

            // Logging is on while the parameter is absent, and any value set for it turns logging
            // off.
            if (phoneSystem.GetParameterValue("WEBCLIENT_LOG_DISABLED") == null)
            {
                // Entries without a message or stack are dropped silently. The method returns
                // nothing, so the client gets the same success response either way.
                if (logMessage is not null && logMessage.message is not null && logMessage.stack is not null)
                {
                    // Message and stack are capped at 256 and 2048 characters to bound the size of
                    // each log entry.
                    _logger.LogError("User: {Name}, Message: {Message}, Stack: {Stack}", userName,
                                     Left(logMessage.message, 256), Left(logMessage.stack, 2048));

                }
            }
        }


        private static string Left(string src, int length)
        {
            return Utilities.MaxLen(src, length);
        }
    }
}
