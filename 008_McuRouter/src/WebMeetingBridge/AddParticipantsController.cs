/*
 * Adds attendees to an existing meeting through POST webmeeting/api/v1/participants/{meetingId},
 * and holds the request models and the shared ApiUtils helpers. The controller first checks
 * authentication and sanitises the meeting id. It then loads the meeting row, treats a meeting
 * organized by a different caller extension as missing, and applies an optional participant cap.
 * Each request item is parsed into a WebMeetingParticipant, and all of them go to the phone system
 * connector in one Edit message. A single invalid or already present attendee rejects the whole
 * request before anything is sent. ApiUtils also builds the replies for failed model validation
 * and turns a finished recording into a usage report.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Mime;
using System.Threading.Tasks;
using GenericUtilsNet;
using McuRouter;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Net.Http.Headers;
using MyPhone.Notifications;
using Newtonsoft.Json.Linq;
using NLog;
using Wm.PortalServer;
using DateTime = System.DateTime;

namespace WebMeetingBridge
{
    /// <summary>
    /// One attendee in a request body. ApiUtils.ParseApiParticipant sanitises and checks it, and
    /// Role matters only when it is CoHost.
    /// </summary>
    public class ApiRequestParticipantsItem
    {
        /// <summary>
        ///     Display Name
        /// </summary>
        [DefaultValue("John Doe")]
        public string? Name { get; set; }

        /// <summary>
        ///     Valid Email address
        /// </summary>
        [DefaultValue("johndoe@example.com")]
        public string? Email { get; set; }

        /// <summary>
        ///     Participant role
        /// </summary>
        [DefaultValue("Participant")]
        public ParticipantRole? Role { get; set; }

        /// <summary>
        /// The error text for an attendee that cannot be parsed embeds this string, so a caller
        /// sees the values that were rejected.
        /// </summary>
        public override string ToString()
        {
            return $"Name={Name} Email={Email} Role={Role}";
        }
    }

    /// <summary>
    /// Every option is nullable, so a body that leaves a field out leaves it null rather than false
    /// or zero.
    /// </summary>
    public class ApiRequestEditMeeting
    {
        /// <summary>
        /// true - the meeting cannot start until the first participant joins
        /// false - a new meeting airlaod will be created when the first participant joins
        /// </summary>
        [DefaultValue(true)]
        public bool? HostJoinFirst { get; set; }

        /// <summary>
        ///     true - all participants (except hosts) cannot see other participant names
        ///     false - all participants can see all participants
        /// </summary>
        [DefaultValue(false)]
        public bool? HideParticipants { get; set; }

        /// <summary>
        ///     true - a participant can unmute themselves
        ///     false - the organizer and meeting admin are required to unmute any participants
        /// </summary>
        [DefaultValue(true)]
        public bool? SelfModeration { get; set; }

        /// <summary>
        ///     true - all participants are moderators
        ///     false - the organizer and meeting admin are moderators
        /// </summary>
        [DefaultValue(true)]
        public bool? AllParticipantsModerator { get; set; }

        /// <summary>
        /// true - audio is sent on login
        /// </summary>
        [DefaultValue(true)]
        public bool? AudioOnStart { get; set; }

        /// <summary>
        /// true - video is sent on login
        /// </summary>
        [DefaultValue(true)]
        public bool? VideoOnStart { get; set; }

        /// <summary>
        /// true - chat is enabled
        /// </summary>
        [DefaultValue(true)]
        public bool? ChatOnStart { get; set; }

        /// <summary>
        /// Meeting date and time
        /// </summary>
        [DefaultValue("YYYY-mm-ddTHH:mm|YYYY-mm-ddTHH:mm:ssZ")]
        public DateTime? DateTime { get; set; }

        /// <summary>
        /// Meeting duration in minutes
        /// </summary>
        [DefaultValue(30)]
        public int? Duration { get; set; }

        /// <summary>
        ///     Short Subject for your meeting (max. 250 characters)
        /// </summary>
        [DefaultValue("Contoso Video Conferencing")]
        [MaxLength(250)]
        public string? Subject { get; set; }

        /// <summary>
        ///     Short Description for your meeting (max. 250 characters)
        /// </summary>
        [DefaultValue("Meeting Description")]
        [MaxLength(250)]
        public string? Description { get; set; }


        public override string ToString()
        {
            return $"HostJoinFirst={HostJoinFirst} SelfModeration={SelfModeration} AllParticipantsModerator={AllParticipantsModerator} " +
                   $"AudioOnStart={AudioOnStart} VideoOnStart={VideoOnStart} ChatOnStart={ChatOnStart} DateTime={DateTime} Duration={Duration} Subject={Subject} Description={Description}";
        }
    }

    ////////////////////////////////////////////////////////////////////////////////
    //ApiRequestCreateMeeting
    ////////////////////////////////////////////////////////////////////////////////
    public class ApiRequestCreateMeeting : ApiRequestEditMeeting
    {
        /// <summary>
        ///    PBX Extension that will be the organizer (empty = ad-Hoc meeting)
        /// </summary>
        [DefaultValue("100")]
        [MaxLength(6)]
        public string? Extension { get; set; }

        /// <summary>
        /// The meeting type
        /// </summary>
        [DefaultValue("Webmeeting")]
        public ApiWebMeetingType? Type { get; set; }

        /// <summary>
        ///     All participants to add (optional) 
        ///     Each participant is specified by their full name and valid email
        /// </summary>
        public ApiRequestParticipantsItem[]? Participants { get; set; }

        public override string ToString()
        {
            return $"Extension={Extension} Type={Type} HostJoinFirst={HostJoinFirst} SelfModeration={SelfModeration} AllParticipantsModerator={AllParticipantsModerator} " +
                   $"AudioOnStart={AudioOnStart} VideoOnStart={VideoOnStart} ChatOnStart={ChatOnStart} DateTime={DateTime} Duration={Duration} Subject={Subject} " +
                   $"Description={Description} Participants={Participants} ";
        }
    }

    /// <summary>
    /// Static helpers shared by the API controllers; they keep no state apart from the logger.
    /// </summary>
    public static class ApiUtils
    {
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns a participant marked Add, or null when the sanitised email or name is empty or
        /// the email fails validation. An exception while sanitising is logged at Info and also
        /// gives null, so callers only need to check for null.
        /// </summary>
        public static WebMeetingParticipant? ParseApiParticipant(ApiRequestParticipantsItem participant)
        {
            try
            {
                WebMeetingParticipant res = new WebMeetingParticipant
                {
                    Action = ActionType.Inserted
                };

                res.Email = Security.SanitizeEmailString(participant.Email);
                // If line breaks survive sanitising, \n becomes a space and \r is dropped, so
                // "Ann\r\nLee" ends as "Ann Lee".
                res.Name = Security.SanitizeSimpleString(participant.Name)?.Replace("\n", " ")?.Replace("\r", "");

                // Only an explicit CoHost role makes the attendee a moderator; a missing role or
                // any other role leaves false.
                res.Moderator = false;
                if (participant.Role != null && participant.Role == ParticipantRole.CoHost)
                {
                    res.Moderator = true;
                }

                if (!string.IsNullOrEmpty(res.Email) && !string.IsNullOrEmpty(res.Name) && GenericValidators.IsValidEmail(res.Email))
                {
                    return res;
                }

                MyLog.Info("Invalid Participant: email={0} name={1}", res.Email, res.Name);
            }
            catch (Exception e)
            {
                MyLog.Info(e.Message);
            }

            return null;
        }

        /// <summary>
        /// Adds or removes the marker propName in a properties string. When bb is true and the
        /// marker is absent (ordinal search), it is put at the front. When bb is false, every
        /// occurrence is removed. Otherwise the string comes back unchanged. For example, bb=true,
        /// "x", "h;" gives "h;x", and bb=false, "h;xh;" gives "x". properties must not be null,
        /// because both branches call a method on it.
        /// </summary>
        public static string UpdatePartProperties(bool bb, string properties, string propName)
        {
            if (bb && properties.IndexOf(propName, StringComparison.Ordinal) < 0)
            {
                properties = propName + properties;
            }
            else if (!bb && properties.Contains(propName))
            {
                properties = properties.Replace(propName, "");
            }

            return properties;
        }

        /// <summary>
        /// Builds the 400 reply for failed model binding from context.ModelState. It takes the
        /// first invalid entry whose key is not the body parameter "request". The root key "$" is
        /// reported as "Invalid JSON". Any other key is named with its "$." prefix removed, so
        /// "$.Email" becomes "Email".
        /// </summary>
        public static IActionResult ApiFailedRequest(ActionContext context)
        {
            WMClasses.JApiReply reply = new WMClasses.JApiReply("Invalid API Request", "error");
            var firstBadParameter = context.ModelState.FirstOrDefault(ms => ms.Value!.ValidationState == ModelValidationState.Invalid && ms.Key != "request");
            // FirstOrDefault over key/value pairs returns a default pair with a null Key when
            // nothing matches, and in that case the reply is returned as it was built.
            if (!string.IsNullOrEmpty(firstBadParameter.Key))
            {
                if (firstBadParameter.Key == "$")
                {
                    reply.ErrorInformation = "Invalid JSON";
                }
                else
                {
                    reply.ErrorInformation = string.Format(null, McuRouter.ApiMessages.InvalidParameter, firstBadParameter.Key.Replace("$.", ""));
                }
            }

            return new BadRequestObjectResult(reply);
        }

        /// <summary>
        /// Builds and sends the usage report for one recorded session. It loads that session's
        /// participant usage rows and the meeting, and renders the report with the recording URL as
        /// compact JSON. It then sends the report to the phone system, keyed by meeting row id,
        /// session id and meeting id.
        /// </summary>
        public static async Task ProcessFinishedRecording(string meetingId, string sessionId, string recordingUrl)
        {
            var mudList = await McuRouter.SM.MeetingUsage.GetParticipants(sessionId);
            var meeting = await Meeting.LoadFromMeetingId(meetingId);
            WebMeetingInfo info = new WebMeetingInfo(mudList, meeting);

            var meetingRow = await MeetingRowsTable.GetByMeetingId(meetingId);
            RequestPutWebMeetingReports2 req = new RequestPutWebMeetingReports2
            {
                MeetingRowId = meetingRow.Id,
                SessionId = sessionId,
                MeetingId = meetingId,
                OrganizerExtension = null,
                Report = MeetingUsage.RenderMeetingReport(info, mudList, meeting, recordingUrl).ToString(Newtonsoft.Json.Formatting.None)
            };


            // The session's usage rows are deleted only after the report has been sent successfully.
            var res = await Config.MyPhoneConnector.Send(req);
            // The connector's response is logged, and a false Success keeps the usage rows.
            MyLog.Info(res);
            if (res is ResponseAcknowledge ack && ack.Success == false)
            {
                MyLog.Error(res);
                return;
            }
            await McuRouter.SM.MeetingUsage.DeleteBySessionId(sessionId);
        }
    }

    /// <summary>
    /// meetingId is an optional route segment. An id that is empty after sanitising gets the
    /// required-parameter 400 below.
    /// </summary>
    [ApiController]
    [Route("webmeeting/api/v1/participants/{meetingId?}")]
    public class AddParticipantsController : WmController
    {
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();

        [HttpPost]
        [Produces(MediaTypeNames.Application.Json)]
        public async Task<IActionResult> GetAsync([FromBody][Required] ApiRequestParticipantsItem[] request, [FromRoute][Required] string meetingId, [FromQuery] int? maxParticipants)
        {
            WMClasses.JApiReply reply = new WMClasses.JApiReply("Request Failed", "error");

            if (ApiUser == null)
            {
                reply.ErrorInformation = ApiAuthError;
                return Unauthorized(reply);
            }
            
            //don't really need sanitizing for this type
            meetingId = Security.SanitizeParanoidString(meetingId);
            // An id that sanitises to an empty string is treated as missing.
            if (string.IsNullOrEmpty(meetingId))
            {
                reply.ErrorInformation = string.Format(null, ApiMessages.RequiredParameter, "/meetingId");
                return BadRequest(reply);
            }

            if (request == null)
            {
                reply.ErrorInformation = "Invalid API Request";
                return BadRequest(reply);
            }

            // A missing cap becomes 0, which the cap check below treats as no limit.
            if (!maxParticipants.HasValue)
            {
                maxParticipants = 0;
            }
            
            //If meeting does not exist, this throws
            MeetingFullRow? mfr = null;
            // A failed lookup is logged at Info and leaves mfr null, so an unknown id ends in the
            // "Meeting Not Found" reply, not a 500.
            try
            {
                mfr = await MeetingRowsTable.GetByMeetingId(meetingId);
            }
            catch (Exception e)
            {
                MyLog.Info(e.Message);
            }

            if (mfr != null)
            {
                // A caller with an extension may only edit meetings it organizes, and a meeting
                // organized by someone else is answered exactly like a missing one. Admin keys
                // have an empty Extension and skip this check.
                if (!string.IsNullOrEmpty(ApiUser.Extension) && mfr.Meeting.Organizer.Extension != ApiUser.Extension)
                {
                    mfr = null;
                }
            }
            
            if (mfr != null)
            {
                try
                {
                    // The cap is checked against the participants already stored plus the ones in
                    // this request. With maxParticipants=5, four stored participants pass the
                    // check with one new attendee and are rejected with two.
                    if (maxParticipants > 0 && mfr.Meeting.Participants.Length + request.Length > maxParticipants)
                    {
                        reply.ErrorInformation = "Maximum number of participants reached";
                        return BadRequest(reply);
                    }

                    // One Edit message on the meeting row id gathers every new attendee, so they
                    // all reach the phone system together.
                    WebMeetingState req = new WebMeetingState
                    {
                        Action = ActionType.Updated,
                        Id = mfr.Id,
                        Participants = new WebMeetingParticipants()
                    };

                    foreach (var part in request)
                    {
                        WebMeetingParticipant? pi = ApiUtils.ParseApiParticipant(part);
                        if (pi != null)
                        {
                            // Emails are matched with EmailEquals, not plain equality. A match
                            // rejects the whole request, and attendees earlier in the same body
                            // are not sent either, since the send happens after the loop.
                            if (mfr.Meeting.Participants.Where(p => Utilities.EmailEquals(p.Email, pi.Email)).FirstOrDefault() != null)
                            {
                                MyLog.Info("Participant {0} already added to MeetingId {1}", pi.Email, mfr.Meeting.MeetingId);
                                reply.ErrorInformation = string.Format(null, ApiMessages.ParticipantAlreadyAdded, pi.Email);
                                return BadRequest(reply);
                            }

                            req.Participants.Items.Add(pi);
                            // The participants block is marked Edit only once at least one
                            // attendee has been added to it.
                            req.Participants.Action = ActionType.Updated;
                        }
                        else
                        {
                            // One attendee that fails parsing rejects the whole request, and the
                            // error text quotes that item's ToString.
                            reply.ErrorInformation = string.Format(null, ApiMessages.InvalidParameter, "participant (" + part + ")");
                            return BadRequest(reply);
                        }
                    }
                    
                    // With an empty array nothing is sent, yet the reply still reports success.
                    if (req.Participants.Items.Count > 0)
                    {
                        //MyPhone Message
                        var res = await Config.MyPhoneConnector.Send(req);

                        // The response is cast to ResponseAcknowledge. A false Success is logged
                        // and thrown, so the catch below answers with 500.
                        if (((ResponseAcknowledge)res).Success == false)
                        {
                            MyLog.Error(res);
                            throw new Exception("Add Participant failed");
                        }
                    }

                    // The count is the stored participant list plus one, taken from the row loaded
                    // before the edit, so it does not include the attendees just added. For
                    // example, three stored participants give 4.
                    JObject res2 = new JObject
                    {
                        {"participants", mfr.Meeting.Participants.Length+1},
                    };

                    reply = new WMClasses.JApiReplyResult(res2);
                }
                catch (Exception e)
                {
                    MyLog.Error(e.Message);
                    reply.ErrorInformation = "Request Failed";
                    return StatusCode(500, reply);
                }
            }
            else
            {
                // A missing meeting falls through to the normal 200 content response that carries
                // this error text.
                reply.ErrorInformation = "Meeting Not Found";
            }

            return Content(reply.ToString(), new MediaTypeHeaderValue("application/json"));
        }
    }
}
