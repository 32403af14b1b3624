/*
 * Serves a GET that lists scheduled meetings as JSON, filtered by query parameters. All meeting
 * rows are loaded from the meeting table, and each row must pass a chain of skip conditions before
 * it is turned into a summary object. A user bound to an extension only sees meetings organized by
 * that extension, whatever the query asks for. An empty result is answered with 404, and any
 * exception with 500.
 */
using McuRouter;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using NLog;
using WMClasses;
using Microsoft.Net.Http.Headers;

namespace WebMeetingBridge
{
    [ApiController]
    [Route("webmeeting/api/v1/meetings")]
    [Route("webmeeting/api/v1/meetings/list")]
    public class ListMeetingsController : WmController
    {
        private static readonly NLog.Logger MyLog = LogManager.GetCurrentClassLogger();
        [HttpGet]
        [Produces("application/json", Type = typeof(JApiReply))]
        public async Task<IActionResult> GetAsync([FromQuery] string subjectContains = "", [FromQuery] int daysLimit = 0, [FromQuery] bool isPublic = true, [FromQuery] bool isWebinar = true, [FromQuery] bool isScheduled = true, [FromQuery] string extension = "")
        {
            JApiReply reply = new("Request Failed", "error");
            if (ApiUser == null)
            {
                reply.ErrorInformation = ApiAuthError;
                return Unauthorized(reply);
            }

            try
            {
                List<MeetingFullRow> rows = await MeetingRowsTable.GetAll();

                // The query extension is sanitized and then replaced by the user's own extension
                // when the user has one, so a restricted caller cannot widen the filter.
                extension = Security.SanitizeExtension(extension);

                if (!string.IsNullOrEmpty(ApiUser.Extension))
                {
                    extension = ApiUser.Extension;
                }

                Newtonsoft.Json.Linq.JArray a = [];
                if (rows.Count > 0)
                {
                    foreach (var r in rows)
                    {
                        // Quick meetings (QuickMeeting equal to 1) are never listed.
                        if (r.Meeting.MeetingParams.QuickMeeting == 1)
                        {
                            continue;
                        }

                        // The subject match is a case-insensitive substring test; an empty
                        // subjectContains matches every meeting.
                        if (!string.IsNullOrEmpty(subjectContains) && !r.Meeting.MeetingParams.MeetingTitle.Contains(subjectContains, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // With a positive daysLimit, only future meetings starting within that
                        // many days pass: with daysLimit 7, a meeting 3.5 days ahead is kept,
                        // while one 8 days ahead or one already started is skipped; 0 or less
                        // turns the filter off.
                        if (daysLimit > 0)
                        {
                            var aux = (r.Meeting.MeetingParams.MeetingStart).Subtract(DateTime.UtcNow).TotalDays;
                            if (aux > daysLimit || r.Meeting.MeetingParams.MeetingStart < DateTime.UtcNow)
                            {
                                continue;
                            }
                        }

                        // isWebinar=false drops the profile "webinar" and isScheduled=false drops
                        // "webmeeting", both compared case-insensitively; profiles with other
                        // names are never dropped by these flags.
                        if (!isWebinar && string.Equals(r.Meeting.MeetingProfile, "webinar", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        if (!isScheduled && string.Equals(r.Meeting.MeetingProfile, "webmeeting", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // The organizer extension must match exactly when an extension filter is
                        // in effect.
                        if (!string.IsNullOrEmpty(extension) && r.Meeting.Organizer.Extension != extension)
                        {
                            continue;
                        }

                        // participants is the number of participants, not their details; datetime
                        // is formatted by the API time helper.
                        a.Add(new Newtonsoft.Json.Linq.JObject {
                            { "extension", r.Meeting.Organizer.Extension },
                            { "name", r.Meeting.Organizer.Name },
                            { "meetingid", r.Meeting.MeetingId },
                            { "subject", r.Meeting.MeetingParams.MeetingTitle },
                            { "datetime", CMUtils.DateTimeToApiTime(r.Meeting.MeetingParams.MeetingStart) },
                            { "duration", r.Meeting.MeetingParams.MeetingDuration },
                            { "description", r.Meeting.MeetingParams.Note },
                            { "participants", r.Meeting.Participants.Length },
                            { "type", r.Meeting.MeetingProfile}
                        });
                    }
                }

                if (a.Count > 0)
                {
                    Newtonsoft.Json.Linq.JObject rp = new()
                    {
                        { "scheduledMeetings", a}
                    };
                    reply = new JApiReplyResult(rp);
                }
                else
                {
                    reply.ErrorInformation = "No Meetings";
                    return NotFound(reply);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the caller gets a generic 500 reply.
                MyLog.Error(ex.Message);
                reply.ErrorInformation = "Request Failed";
                return StatusCode(500, reply);
            }

            return Content(reply.ToString(), new MediaTypeHeaderValue("application/json"));
        }
    }
}
