/*
 * Clears the shared state and then pushes the PBX parameters again, for local debug use only. It
 * answers 401 unless debug mode is on and the request comes from loopback with Host 127.0.0.1. It
 * returns OK after both awaited steps finish.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using NLog;
namespace WebMeetingBridge
{
    [Route("webmeeting/reset")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class WebMeetingResetController : WmController
    {
        private static readonly NLog.Logger MyLog = LogManager.GetCurrentClassLogger();
        [HttpGet]
        [Produces("text/plain")]
        public async Task<IActionResult> GetAsync()
        {
            var remoteIp = this.HttpContext.Connection.RemoteIpAddress;
            if (!McuRouter.Config.WebMeetingDebug || this.Request.Host.Host != "127.0.0.1" || remoteIp == null || !IPAddress.IsLoopback(remoteIp))
                return Unauthorized();

            await McuRouter.SM.ResetAsync();
            await McuRouter.ApiHandler.TryAppendSetPbxParameters(true);
            return Ok("OK");
        }
    }
}
