/*
 * Takes the back-end callback for a finished recording and hands the meeting id, session id and
 * recording URL to ApiUtils.ProcessFinishedRecording. A shared challenge and connector readiness
 * are checked first. A processing error or a not-ready connector ends in an Error reply with
 * Result false, and a wrong challenge gets a bare 401.
 */
using McuRouter;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using NLog;
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using WMClasses;

namespace WebMeetingBridge
{
    [Route("webmeeting/finishedconversion")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class FinishedConversion : WmController
    {
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();

        [HttpPost]
        [Produces("application/json")]
        public async Task<IActionResult> GetAsync([FromForm][Required] string challenge, [FromForm][Required] string meetingId, [FromForm][Required] string sessionId, [FromForm][Required] string recordingUrl)
        {
            var finishedConversionReply = new JFinishedConversionReply();
            try
            {
                // Every callback is logged at Error level with its recording URL, before the
                // challenge is compared.
                MyLog.Error("Received FinishedConversion {0} {1} {2}", meetingId, sessionId, recordingUrl);
                if (challenge != Config.ApiChallenge) return Unauthorized();
                if (!Config.MyPhoneConnector.Ready)
                {
                    throw new Exception("Video Conferencing service temporarily not available (0x0012)");
                }

                try
                {
                    // An exception from processing is logged and passed on to the reply.
                    await ApiUtils.ProcessFinishedRecording(meetingId, sessionId, recordingUrl);
                }
                catch (Exception exception)
                {
                    MyLog.Error(exception.Message);
                    throw;
                }

                finishedConversionReply.Result = true;
            }
            catch (Exception e)
            {
                finishedConversionReply.Error = e.Message;
            }
            return Content(finishedConversionReply.ToString(), new Microsoft.Net.Http.Headers.MediaTypeHeaderValue("application/json"));
        }
    }
}
