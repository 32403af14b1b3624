/*
 * Answers GET webmeeting/api/v1/meetings/active with the running meetings split into ad-hoc
 * (Click2Meet) and scheduled arrays, plus a total count. A null ApiUser from the WmController base
 * means authentication failed, and the reply is 401. Callers that are not admins see only the
 * meetings their own extension organizes. An empty meeting list gives 404, and any exception gives
 * 500.
 */
using System.Net.Mime;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using NLog;

namespace WebMeetingBridge
{
    [ApiController]
    [Route("webmeeting/api/v1/meetings/active")]
    public class ActiveMeetingsController : WmController
    {
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();

        // Define an asynchronous GET method within the controller
        [HttpGet]
        [Produces(MediaTypeNames.Application.Json)]
        public async Task<IActionResult> GetAsync()
        {
            //the return value
            var reply = new WMClasses.JApiReply("Request Failed", "error"); 

            if (ApiUser == null)
            {
                reply.ErrorInformation = ApiAuthError;
                return Unauthorized(reply);
            }

            try
            {
                // When no meeting is running, the reply is 404, not a result with a count of 0.
                var meetingList = await McuRouter.SM.Meetings.GetAll();
                if (meetingList.Count == 0)
                {
                    reply.ErrorInformation = "No Meetings";
                    return NotFound(reply);
                }

                // mcount counts only meetings that pass the caller filter, so it can be lower than
                // meetingList.Count. At the end it overwrites the placeholder 0 in "count".
                int mcount = 0;
                JObject res = new JObject
                {
                    { "count", 0 },
                    { "Click2Meet", new JArray() },
                    { "Scheduled", new JArray() },
                };

                foreach (var meeting in meetingList)
                {
                    // Admins see every meeting; other callers skip any meeting whose organizer
                    // extension differs from their own.
                    if (!ApiUser.IsAdmin && meeting.Meeting.Organizer.PbxExtension != ApiUser.Extension)
                    {
                        continue;
                    }

                    mcount++;

                    //Ad Hoc meeting
                    if (meeting.Meeting.QuickMeeting)
                    {
                        // Quick meetings go into Click2Meet without a title, and the continue
                        // keeps them out of Scheduled.
                        JArray arr = (JArray)res["Click2Meet"];
                        arr.Add(new JObject
                        {
                            { "extension", meeting.Meeting.Organizer.PbxExtension },
                            { "host", meeting.Meeting.Organizer.Name },
                            { "meetingid", meeting.Meeting.MeetingId },
                            { "participants", await meeting.ConnectedParticipants.Count() }
                        });

                        continue;
                    }

                    JArray arr2 = (JArray)res["Scheduled"];
                    arr2.Add(new JObject
                    {
                        { "extension", meeting.Meeting.Organizer.PbxExtension },
                        { "host", meeting.Meeting.Organizer.Name },
                        { "meetingid", meeting.Meeting.MeetingId },
                        { "title", meeting.Meeting.MeetingTitle },
                        { "participants", await meeting.ConnectedParticipants.Count() }
                    });
                }

                res["count"] = mcount;
                // The failure reply is swapped for the result only after every meeting has been
                // added. If a participant count throws partway through, the caller gets 500 and no
                // partial list.
                reply = new WMClasses.JApiReplyResult(res);
            }
            catch (System.Exception e)
            {
                MyLog.Error(e.Message);
                reply.ErrorInformation = "Request Failed";
                return StatusCode(500, reply);
            }

            // On success the reply is written out through its own ToString as raw JSON. The error
            // paths instead hand the reply object to the MVC result helpers.
            return Content(reply.ToString(), new MediaTypeHeaderValue("application/json"));
        }
    }
}
