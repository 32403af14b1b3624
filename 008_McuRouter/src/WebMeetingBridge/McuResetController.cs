/*
 * Takes the back-end notice that a media server was reset, and forgets that server by its FQDN.
 * After the challenge and connector readiness checks, it detaches the server from meetings and
 * then removes it from the cloud server table. Removal errors are logged and returned in the
 * reply's Error field, with Result left false.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using NLog;
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using McuRouter;
using WMClasses;

namespace WebMeetingBridge
{
    [Route("webmeeting/mcureset")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class McuResetController : WmController
    {
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();

        [HttpPost]
        [Produces("application/json")]
        public async Task<IActionResult> GetAsync([FromForm][Required] string challenge, [FromForm][Required] string mcuFqdn)
        {
            var mcuResetReply = new JReply();
            try
            {
                // A wrong challenge gets a bare 401 with no JSON body.
                if (challenge != Config.ApiChallenge) return Unauthorized();
                if (!Config.MyPhoneConnector.Ready)
                {
                    throw new Exception("Video Conferencing service temporarily not available (0x0012)");
                }

                try
                {
                    // Meetings are cleared before the table entry. If the first call throws, the
                    // second is skipped and the server stays in the table.
                    await McuRouter.SM.Meetings.RemoveMcuAsync(mcuFqdn);
                    await McuRouter.SM.McuTable.RemoveCloudAsync(mcuFqdn);
                }
                catch (Exception exception)
                {
                    MyLog.Error(exception.Message);
                    throw;
                }

                mcuResetReply.Result = true;
            }
            catch (Exception e)
            {
                mcuResetReply.Error = e.Message;
            }
            return Content(mcuResetReply.ToString(), new Microsoft.Net.Http.Headers.MediaTypeHeaderValue("application/json"));
        }
    }
}
