/*
 * Schedules a new meeting for one extension from a POST body and returns the join links of
 * everyone in it. The request is checked in order: caller, body, extension, date, subject. The
 * extension's quick-meeting row must then exist with a non-empty FriendlyName, and the options are
 * resolved against profile defaults and packed into a WebMeetingState with Action Schedule. That
 * message goes to the phone server through Config.MyPhoneConnector; on a WebMeetingState reply the
 * stored row is polled by schedule id until it appears, and its participants and organizer are
 * turned into the JSON result. Check failures are raised as ApiInvalidParameterException or
 * ApiRequiredParameterException and mapped to 400 by the outer catch.
 */
using CustomMessages;
using GenericUtilsNet;
using McuRouter;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using MyPhone.Notifications;
using Newtonsoft.Json.Linq;
using ProtoBuf;
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using Wm.PortalServer;
using WMClasses;
using DateTime = System.DateTime;

namespace WebMeetingBridge
{
    [ApiController]
    [Route("webmeeting/api/v1/scheduled")]
    public class CreateMeetingController : WmController
    {
        static private readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Answers POST requests on the scheduled route and creates a meeting; with
        /// [ApiController], a body that fails model validation is rejected with 400 before this
        /// code runs.
        /// </summary>
        [HttpPost]
        [Produces("application/json")]
        public async Task<IActionResult> GetAsync([FromBody][Required] ApiRequestCreateMeeting request)
        {
            // Starts as an error reply with empty text and is replaced by a result only on the
            // success path, so any path that reaches the final return without replacing it sends
            // this error JSON with status 200.
            JApiReply reply = new JApiReply("", "error");

            if (ApiUser == null)
            {
                // Invalid or Empty Auth header
                reply.ErrorInformation = ApiAuthError;
                return this.Unauthorized(reply);
            }

            if (request == null)
            {
                reply.ErrorInformation = "Invalid API Request";
                return this.BadRequest(reply);
            }

            try
            {
                // The extension is required in the body only when the authenticated user has no
                // extension of its own; a user bound to an extension may leave it out.
                if (String.IsNullOrEmpty(ApiUser.Extension) && (request.Extension == null))
                {
                    throw new ApiRequiredParameterException(
                        String.Format(null, ApiMessages.RequiredParameter, "extension")
                        );
                }

                // Checks
                if (request.DateTime == null)
                {
                    throw new ApiRequiredParameterException(
                        String.Format(null, ApiMessages.RequiredParameter, "datetime")
                        );
                }
                if (request.Subject == null)
                {
                    throw new ApiRequiredParameterException(
                        String.Format(null, ApiMessages.RequiredParameter, "subject")
                        );
                }

                // A user bound to an extension always acts for that extension and any extension in
                // the body is ignored; an unbound user must send a value that
                // Security.SanitizeExtension leaves unchanged, so a value the sanitizer would
                // alter is rejected rather than altered.
                var extension = "";
                if (String.IsNullOrEmpty(ApiUser.Extension))
                {
                    extension = request.Extension;
                    if (extension != Security.SanitizeExtension(extension))
                    {
                        throw new ApiInvalidParameterException(
                            String.Format(null, ApiMessages.InvalidParameter, "extension")
                            );
                    }
                }
                else
                {
                    extension = ApiUser.Extension;
                }


                // Catches an empty extension that got past the null-only check above.
                if (String.IsNullOrEmpty(extension))
                {
                    reply.ErrorInformation = "Extension Not Found";
                    return this.NotFound(reply);
                }

                // The quick-meeting row for the extension must exist, otherwise nothing is
                // scheduled and the caller gets 404.
                MeetingFullRow? mfr = await MeetingRowsTable.GetQuickMeetingByExtension(extension);

                if (mfr == null)
                {
                    reply.ErrorInformation = "Extension Not Found";
                    return this.NotFound(reply);
                }

                // A row with an empty FriendlyName is answered with 404 and the disabled message,
                // not the missing-extension message.
                if (string.IsNullOrEmpty(mfr.Meeting.FriendlyName))
                {
                    mfr = null;
                    // No Working URL
                    reply.ErrorInformation = "WebMeeting is disabled for this extension";
                    return this.NotFound(reply);
                }

                // The start time is compared directly with DateTime.UtcNow, so it is read as UTC
                // whatever its Kind; a start one second in the past is rejected.
                if (request.DateTime < DateTime.UtcNow)
                {
                    throw new ApiInvalidParameterException(
                        String.Format(null, ApiMessages.InvalidParameter, "datetime in the past")
                        );
                }



                // The subject is sanitized with a limit of 250, then each line feed becomes a
                // space and carriage returns are dropped, so "Plan\r\nReview" becomes "Plan
                // Review". A subject that sanitizing reduces to nothing gives the invalid-subject
                // error, distinct from the missing-subject error above.
                string? mySubject = Security.SanitizeSimpleString(request.Subject, 250)?.Replace("\n", " ")?.Replace("\r", "");
                if (string.IsNullOrEmpty(mySubject))
                {
                    throw new ApiInvalidParameterException(
                        String.Format(null, ApiMessages.InvalidParameter, "subject")
                        );
                }

                // The caller's extension becomes the organizer, always a moderator, inserted
                // together with the new meeting.
                WebMeetingParticipant fromParticipant = new WebMeetingParticipant()
                {
                    ExtensionNumber = extension,
                    Moderator = true,
                    Action = ActionType.Inserted
                };

                // Collects the invited participants; the set is marked Insert so they are added
                // along with the meeting, and it stays empty when the body lists none.
                WebMeetingParticipants theOthers = new WebMeetingParticipants();
                theOthers.Action = ActionType.Inserted;

                // Decode Profiles & Params
                WebMeetingProfile isWebinar = WebMeetingProfile.Webmeeting;
                // Any type other than Webinar, including an absent one, keeps the Meeting profile.
                if (request.Type == ApiWebMeetingType.Webinar)
                {
                    isWebinar = WebMeetingProfile.Webinar;
                }

                // Defaults for options the body leaves null: a plain meeting starts with audio,
                // video and chat on and lets participants change their own media, while a webinar
                // waits for the host, hides participants and starts with only chat on.
                bool DefaultHostJoinFirst = false;
                bool DefaultSelfModeration = true;
                bool DefaultAllParticipantsModerator = false;
                bool DefaultHideParticipants = false;
                bool DefaultAudioOnStart = true;
                bool DefaultVideoOnStart = true;
                bool DefaultChatOnStart = true;
                if (isWebinar == WebMeetingProfile.Webinar)
                {
                    DefaultHostJoinFirst = true; //Default
                    DefaultSelfModeration = false; // Default
                    DefaultHideParticipants = true;
                    DefaultVideoOnStart = false;
                    DefaultAudioOnStart = false;
                    DefaultChatOnStart = true;
                }

                // Each option takes the body's value when present and the profile default
                // otherwise, so a webinar request with only AudioOnStart true still gets
                // HostJoinFirst true and VideoOnStart false.
                bool HostJoinFirst = (request.HostJoinFirst == null) ? DefaultHostJoinFirst : (bool)request.HostJoinFirst;
                bool SelfModeration = (request.SelfModeration == null) ? DefaultSelfModeration : (bool)request.SelfModeration;
                bool AllParticipantsModerator = (request.AllParticipantsModerator == null) ? DefaultAllParticipantsModerator : (bool)request.AllParticipantsModerator;
                bool HideParticipants = (request.HideParticipants == null) ? DefaultHideParticipants : (bool)request.HideParticipants;
                bool AudioOnStart = (request.AudioOnStart == null) ? DefaultAudioOnStart : (bool)request.AudioOnStart;
                bool VideoOnStart = (request.VideoOnStart == null) ? DefaultVideoOnStart : (bool)request.VideoOnStart;
                bool ChatOnStart = (request.ChatOnStart == null) ? DefaultChatOnStart : (bool)request.ChatOnStart;

                HostJoinFirst = (request.HostJoinFirst == null) ? DefaultHostJoinFirst : (bool)request.HostJoinFirst;

                // Duration defaults to 30 and, when given, must lie from 1 to 1440 (24 * 60); the
                // range error thrown inside the try is caught by its own catch and rethrown as the
                // same error, so 0, 1441 and a failed conversion all give one invalid-duration
                // 400.
                int duration = 30;
                if (request.Duration != null)
                {
                    try
                    {
                        duration = (int)request.Duration;
                        if (duration <= 0 || duration > 24 * 60) throw new ApiInvalidParameterException(
                            String.Format(null, ApiMessages.InvalidParameter, "duration")
                            );
                    }
                    catch (Exception)
                    {
                        throw new ApiInvalidParameterException(
                            String.Format(null, ApiMessages.InvalidParameter, "duration")
                            );
                    }
                }

                // A missing description is sent as an empty string, never null.
                string MyDescription = "";
                if (request.Description != null)
                {
                    MyDescription = request.Description.ToString();
                }


                // Participants are added in body order; the first item that
                // ApiUtils.ParseApiParticipant cannot turn into a participant ends the request
                // with a 400 naming that item before anything is sent, and any exception from
                // parsing becomes a generic invalid-participants error.
                if (request.Participants != null)
                {
                    try
                    {
                        foreach (ApiRequestParticipantsItem par in request.Participants)
                        {
                            WebMeetingParticipant? participant = ApiUtils.ParseApiParticipant(par);
                            if (participant != null)
                            {
                                theOthers.Items.Add(participant);
                            }
                            else // Bad Mail Address
                            {
                                reply.ErrorInformation = String.Format(null, ApiMessages.InvalidParameter, "participant (" + par + ")");
                                return this.BadRequest(reply);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        throw new ApiInvalidParameterException(
                            String.Format(null, ApiMessages.InvalidParameter, "participants")
                            );
                    }
                }


                // The meeting is always sent as a scheduled Office365 calendar entry, with
                // HostJoinFirst mapped to NeedOrganizer, SelfModeration to CanChangeMedia and
                // AllParticipantsModerator to ForceModerator. ParticipantsProperties packs the
                // three start flags as the letters A, V and T in that order: meeting defaults give
                // "AVT", webinar defaults give "T", and all three off gives an empty string.
                WebMeetingState NewMeeting = new WebMeetingState()
                {
                    Action = ActionType.Inserted,
                    Organizer = fromParticipant,
                    StartAtUTC = CMUtils.DateTimeToMySql(request.DateTime),
                    Name = mySubject,
                    MeetingProfile = isWebinar,
                    Participants = theOthers,
                    Duration = duration,
                    HideParticipants = HideParticipants,
                    NeedOrganizer = HostJoinFirst,
                    CanChangeMedia = SelfModeration,
                    ForceModerator = AllParticipantsModerator,
                    ParticipantsProperties = (AudioOnStart ? "A" : "") + (VideoOnStart ? "V" : "") + (ChatOnStart ? "T" : ""),
                    Description = MyDescription,
                    CalendarType = CalendarServiceType.Office365,
                    Type = MeetingType.Mixed
                };

                // The code handles two reply types, the stored WebMeetingState or a
                // ResponseAcknowledge carrying a message; a null connector or a failed send throws
                // and ends in the 500 branch of the outer catch.
                IExtensible resultReceived = await Config.MyPhoneConnector!.Send(NewMeeting);
                if (resultReceived is WebMeetingState)
                {
                    MyLog.Info(resultReceived);
                    WebMeetingState mpReply = (WebMeetingState)resultReceived;
                    MeetingFullRow? Mfr = null;
                    // The meeting row may not be readable yet when the reply arrives, so it is
                    // looked up by the reply's Id up to 10 times with 100 ms between tries, about
                    // 0.9 s of waiting in all; any lookup exception, including an Id that
                    // Convert.ToInt32 cannot convert, counts as a failed try.
                    int attempts = 0;
                    while (attempts < 10)
                    {
                        try
                        {
                            Mfr = await MeetingRowsTable.GetByScheduleId(Convert.ToInt32(mpReply.Id));
                        }
                        catch
                        {
                            // Nothing to do
                        }
                        if (Mfr != null)
                        {
                            break;
                        }
                        attempts++;
                        // After the tenth failed lookup the request ends with 500 and a plain text
                        // body instead of the JSON reply.
                        if (attempts == 10)
                        {
                            MyLog.Error("Cannot Load Meeting Id={0} Retry={1}", mpReply.Id, attempts);
                            return this.StatusCode(500, "Request Failed");
                        }
                        MyLog.Info("Cannot Load Meeting Id={0} Retry={1}", mpReply.Id, attempts);
                        await Task.Delay(100);
                    }
                    if (Mfr != null)
                    {
                        // Each join link is PbxUrl followed by "meet/" and the participant key; if
                        // PbxUrl is null the link starts at "meet/". The organizer is listed apart
                        // from the participants and carries its extension instead of a role.
                        JArray ensembleParti = new();

                        foreach (ParticipantDetails par in Mfr.Meeting.Participants)
                        {
                            ensembleParti.Add(new JObject
                                {
                                    { "name", par.Name },
                                    { "email", par.Email },
                                    { "join", Portal.PbxUrl?.ToString() + "meet/" + par.Key },
                                    { "role", Participant.GetRole(par) }
                                });
                        }

                        JObject partiOrga = new JObject
                        {
                            { "name", Mfr.Meeting.Organizer.Name },
                            { "email", Mfr.Meeting.Organizer.Email },
                            { "join", Portal.PbxUrl?.ToString() + "meet/" + Mfr.Meeting.Organizer.Key },
                            { "extension", Mfr.Meeting.Organizer.Extension }
                        };

                        JObject result = new JObject
                        {
                            { "meetingid", Mfr.Meeting.MeetingId },
                            { "participants", ensembleParti },
                            { "organizer", partiOrga }
                        };

                        // Only here does the reply become a success result, holding meetingid,
                        // participants and organizer.
                        reply = new JApiReplyResult(result);
                    }

                }
                else if (resultReceived is ResponseAcknowledge)
                {
                    // A ResponseAcknowledge here carries the server's refusal; its message is
                    // rethrown as ApiMyPhoneException so the catch below returns it to the caller
                    // with 400.
                    ResponseAcknowledge RA = (ResponseAcknowledge)resultReceived;
                    MyLog.Warn("MyPhone unexpected reply {0}", resultReceived);
                    throw new ApiMyPhoneException(RA.Message);
                }

            }
            catch (Exception e)
            {
                // Only these three API exception types expose their message to the caller with
                // 400; anything else is logged and hidden behind a generic 500.
                if ((e is ApiInvalidParameterException) || (e is ApiRequiredParameterException) || (e is ApiMyPhoneException))
                {
                    reply.ErrorInformation = e.Message;
                    return this.BadRequest(reply);
                }
                else
                {
                    MyLog.Error(e.Message);
                    reply.ErrorInformation = "Request Failed";
                    return this.StatusCode(500, reply);
                }
            }

            // Serializes the reply with ToString and sends it as JSON content with status 200.
            return Content(reply.ToString(), new MediaTypeHeaderValue("application/json"));

        }


    }
}
