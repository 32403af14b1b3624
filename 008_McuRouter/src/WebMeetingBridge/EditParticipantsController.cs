/*
 * Updates existing participants of a scheduled meeting from a PATCH body that holds an array of
 * participant items. Sanitizing the id, the lookup and the owner check are the same as in the
 * other meeting routes. Each item is then parsed and matched by email against the stored
 * participants, and all items are checked before anything is sent. The matched participants travel
 * in one Update WebMeetingState for the row's Id; an item whose email is not already in the
 * meeting is refused, so participants cannot be added here.
 */
using CustomMessages;
using GenericUtilsNet;
using McuRouter;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using Wm.PortalServer;
using WMClasses;

namespace WebMeetingBridge
{
    [ApiController]
    [Route("webmeeting/api/v1/participants/{meetingId?}")]
    public class EditParticipantsController : WmController
    {
        static private readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();

        [HttpPatch]
        [Produces("application/json")]
        public async Task<IActionResult> GetAsync([FromBody][Required] ApiRequestParticipantsItem[] request, [FromRoute][Required] string meetingId)
        {
            JApiReply reply = new JApiReply("Request Failed", "error");

            if (ApiUser == null)
            {
                // Invalid or Empty Auth header
                reply.ErrorInformation = ApiAuthError;
                return this.Unauthorized(reply);
            }
            meetingId = McuRouter.Security.SanitizeParanoidString(meetingId);
            if (string.IsNullOrEmpty(meetingId))
            {
                reply.ErrorInformation = String.Format(null, ApiMessages.RequiredParameter, "/meetingId");
                return this.BadRequest(reply);
            }

            // A null array gives 400, while an empty array passes and ends as success without
            // contacting the server.
            if (request == null)
            {
                reply.ErrorInformation = "Invalid API Request";
                return this.BadRequest(reply);
            }

            MeetingFullRow? mfr = null;

            try
            {
                mfr = await MeetingRowsTable.GetByMeetingId(meetingId);
            }
            catch (Exception e)
            {
                MyLog.Info(e.Message);
            }
            if ((mfr != null) && (!string.IsNullOrEmpty(ApiUser.Extension)))
            {
                if (mfr.Meeting.Organizer.Extension != ApiUser.Extension)
                {
                    mfr = null;
                }
            }
            if (mfr != null)
            {
                try
                {
                    MyPhone.Notifications.WebMeetingState MPRequest = new MyPhone.Notifications.WebMeetingState()
                    {
                        Action = MyPhone.Notifications.ActionType.Updated,
                        Id = mfr.Id,
                        Participants = new MyPhone.Notifications.WebMeetingParticipants()
                    };

                    // The loop stops at the first bad item: one that cannot be parsed gives 400
                    // and one whose email matches no stored participant gives 404. In both cases
                    // earlier matched items are dropped, because nothing has been sent yet.
                    foreach (ApiRequestParticipantsItem par in request)
                    {
                        MyPhone.Notifications.WebMeetingParticipant? part = ApiUtils.ParseApiParticipant(par);
                        if (part != null)
                        {
                            // Matching uses EmailEquals against the stored participants; a matched
                            // item is marked Update, and so is the participant set that holds it.
                            if (mfr.Meeting.Participants.Where(p => p.Email.EmailEquals(part.Email)).FirstOrDefault() != null)
                            {
                                part.Action = MyPhone.Notifications.ActionType.Updated;
                                MPRequest.Participants.Items.Add(part);
                                MPRequest.Participants.Action = MyPhone.Notifications.ActionType.Updated;
                            }
                            else
                            {
                                MyLog.Info("Participant {0} not found in MeetingId {1}", part.Email, mfr.Meeting.MeetingId);
                                reply.ErrorInformation = string.Format(null, ApiMessages.ParticipantNotFound, part.Email);
                                return this.NotFound(reply);
                            }

                        }
                        else
                        {
                            reply.ErrorInformation = String.Format(null, ApiMessages.InvalidParameter, "participant (" + par + ")");
                            return this.BadRequest(reply);
                        }
                    }
                    // The server is contacted only when at least one participant matched; its
                    // reply is logged but not checked, so a sent request is reported as success.
                    if (MPRequest.Participants.Items.Count > 0)
                    {
                        ProtoBuf.IExtensible resultReceived = await McuRouter.Config.MyPhoneConnector!.Send(MPRequest);
                        MyLog.Info(resultReceived);
                    }

                    reply = new JApiReply("", "success");
                }
                catch (Exception e)
                {
                    // ApiMyPhoneException messages go back to the caller with 400; any other
                    // exception, such as a failed send, is logged and gives a generic 500.
                    if (e is ApiMyPhoneException)
                    {
                        reply.ErrorInformation = e.Message;
                        return this.BadRequest(reply);
                    }
                    MyLog.Error(e.Message);
                    reply.ErrorInformation = "Request Failed";
                    return this.StatusCode(500, reply);
                }
            }
            else
            {
                reply.ErrorInformation = "Meeting Not Found";
                return this.NotFound(reply);
            }


            return Content(reply.ToString(), new MediaTypeHeaderValue("application/json"));
        }
    }
}
