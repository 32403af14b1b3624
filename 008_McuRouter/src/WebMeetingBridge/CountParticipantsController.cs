/*
 * Answers GET webmeeting/api/v1/countparticipants/{meetingId} with the meeting id and a
 * participant count. It follows the same steps as AddParticipantsController: check the
 * authenticated ApiUser and sanitise the id. It then loads the meeting row and treats a failed
 * lookup or a meeting organized by another extension as missing, which here gives 404.
 */
using System.Net.Mime;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using System.ComponentModel.DataAnnotations;
using McuRouter;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using NLog;

namespace WebMeetingBridge
{
    [ApiController]
    [Route("webmeeting/api/v1/countparticipants/{meetingId?}")]
    public class CountParticipantsController : WmController
    {
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();

        [HttpGet]
        [Produces(MediaTypeNames.Application.Json)]
        public async Task<IActionResult> GetAsync([FromRoute][Required] string meetingId)
        {
            WMClasses.JApiReply reply = new WMClasses.JApiReply("Request Failed", "error");
            if (ApiUser == null)
            {
                reply.ErrorInformation = ApiAuthError;
                return Unauthorized(reply);
            }

            // An id that is empty after sanitising gives 400 with the required-parameter message.
            meetingId = Security.SanitizeParanoidString(meetingId);
            if (string.IsNullOrEmpty(meetingId))
            {
                reply.ErrorInformation = string.Format(null, ApiMessages.RequiredParameter, "/meetingId");
                return BadRequest(reply);
            }

            //If meeting does not exist, this throws
            MeetingFullRow? mfr = null;
            // A failed lookup is logged at Info and leaves mfr null, which ends in the 404 below.
            try
            {
                mfr = await MeetingRowsTable.GetByMeetingId(meetingId);
            }
            catch (System.Exception e)
            {
                MyLog.Info(e.Message);
            }

            if (mfr != null)
            {
                // A caller with an extension only sees meetings it organizes; admin keys have an
                // empty Extension and see all meetings.
                if (!string.IsNullOrEmpty(ApiUser.Extension) && mfr.Meeting.Organizer.Extension != ApiUser.Extension)
                {
                    mfr = null;
                }
            }

            if (mfr != null)
            {
                // The count is the stored participant list plus one, the same figure
                // AddParticipantsController returns, so three stored participants give 4.
                JObject res = new JObject
                {
                    { "meetingid", mfr.Meeting.MeetingId },
                    { "participants", mfr.Meeting.Participants.Length+1 },
                };

                reply = new WMClasses.JApiReplyResult(res);
            }
            else
            {
                reply.ErrorInformation = "Meeting Not Found";
                return NotFound(reply);
            }


            return Content(reply.ToString(), new MediaTypeHeaderValue("application/json"));
        }
    }
}
