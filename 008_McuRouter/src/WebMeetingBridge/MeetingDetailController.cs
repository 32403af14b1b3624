/*
 * Serves a GET that returns the full details of one scheduled meeting by id: its settings, its
 * organizer and its participants with their join links. The id is sanitized and the meeting is
 * loaded. A load error, an unknown id and a meeting owned by another extension all end in the same
 * 404. Building the reply is guarded separately, so a failure there gives 500.
 */
using McuRouter;
using WMClasses;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using Microsoft.Net.Http.Headers;

namespace WebMeetingBridge
{
    [ApiController]
    [Route("webmeeting/api/v1/scheduled/{meetingId?}")]
    public class MeetingDetailController : WmController
    {
        private static readonly NLog.Logger MyLog = LogManager.GetCurrentClassLogger();
        [HttpGet]
        [Produces("application/json", Type = typeof(JApiReply))]
        public async Task<IActionResult> GetAsync([FromRoute][Required] string meetingId)
        {
            JApiReply reply = new("Request Failed", "error");
            if (ApiUser == null)
            {
                reply.ErrorInformation = ApiAuthError;
                return Unauthorized(reply);
            }

            // Sanitizing comes before the empty check, so the check applies to the cleaned id.
            meetingId = Security.SanitizeParanoidString(meetingId);

            if (string.IsNullOrEmpty(meetingId))
            {
                reply.ErrorInformation = string.Format(null, ApiMessages.RequiredParameter, "/meetingId");
                return BadRequest(reply);
            }

            Meeting? meet = null;

            try
            {
                // Load errors are logged at info level only and leave meet null, which leads to
                // the 404 below.
                meet = await Meeting.LoadFromMeetingId(meetingId);
            }
            catch (Exception e)
            {
                MyLog.Info(e.Message);
            }

            // A restricted user asking for another extension's meeting is treated as not found, so
            // the reply does not reveal that the meeting exists.
            if (meet != null && !string.IsNullOrEmpty(ApiUser.Extension) && meet.Organizer.PbxExtension != ApiUser.Extension)
            {
                meet = null;
            }

            if (meet != null)
            {
                try
                {
                    JArray pa = [];
                    // Each participant entry's Value supplies the name, email and role, plus a
                    // join link made of the PBX URL, "meet/" and the participant key.
                    foreach (var i in meet.Participants)
                    {
                        pa.Add(new JObject {
                            { "name", i.Value.Name },
                            { "email", i.Value.Email },
                            { "join", $"{Portal.PbxUrl}meet/{i.Value.Key}" },
                            { "role", Participant.GetRole(i.Value)},
                            });
                    }

                    // Quick meetings report an empty pin and dial-in number; the audio, video and
                    // chat start flags come from the letters A, V and T in PartProperties; the
                    // organizer's join link is built the same way as a participant's.
                    reply = new JApiReplyResult(new JObject {
                            { "meetingid", meet.MeetingId },
                            { "type", meet.MeetingProfile?.ToLowerInvariant() },
                            { "openlink", meet.GetOpenLinkUrl() },
                            { "pin", meet.QuickMeeting?"":meet.ConferencePin },
                            { "dialIn", meet.QuickMeeting?"":Config.ConferenceMainNumber },
                            { "hostJoinFirst", meet.NeedOrganizer },
                            { "selfModeration", meet.CanChangeMedia},
                            { "hideParticipants", meet.HideParticipants},
                            { "audioOnStart", meet.PartProperties.Contains('A') },
                            { "videoOnStart", meet.PartProperties.Contains('V') },
                            { "chatOnStart", meet.PartProperties.Contains('T') },
                            { "datetime", CMUtils.DateTimeToApiTime(meet.MeetingStart) },
                            { "duration", meet.MeetingDuration },
                            { "subject", meet.MeetingTitle },
                            { "description", meet.Note },
                            { "organizer",
                                new JObject {{ "name", meet.Organizer.Name },
                                            { "email", meet.Organizer.Email },
                                            { "join", $"{Portal.PbxUrl}meet/{meet.Organizer.Key}"},
                                            { "extension", meet.Organizer.PbxExtension},
                                }
                            },
                            { "participants", pa },
                        });
                }
                catch(Exception e)
                {
                    // Errors while building the reply are logged by message and answered with a
                    // generic 500.
                    MyLog.Error(e.Message);
                    reply.ErrorInformation = "Request Failed";
                    return StatusCode(500, reply);
                }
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
