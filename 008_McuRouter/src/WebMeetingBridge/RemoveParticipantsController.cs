/*
 * Removes invited participants, matched by email, from one meeting in answer to an authenticated
 * DELETE call. The caller is checked first, then the meeting id is sanitized and the meeting row
 * is loaded. A caller with an extension can only touch meetings whose organizer has that same
 * extension. Each valid email must match a stored participant, and it becomes one delete item in a
 * single edit request sent to the phone system connector. One valid email with no match stops the
 * whole call with 404 before anything is sent.
 */
using GenericUtilsNet;
using McuRouter;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using NLog;
using ProtoBuf;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using Wm.PortalServer;
using WMClasses;

namespace WebMeetingBridge
{
    [ApiController] // Enable ModelState auto check
    [Route("webmeeting/api/v1/participants/{meetingId?}")]
    public class RemoveParticipantsController : WmController
    {
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();

        [HttpDelete]
        [Produces("application/json")]
        public async Task<IActionResult> GetAsync([FromBody][Required] ApiRequestParticipantsItem[] request, [FromRoute][Required] string meetingId)
        {
            var reply = new JApiReply("Request Failed", "error");
            // The caller is checked before any parameter, so a call with no valid API user gets
            // 401 even when its body or meeting id is also bad.
            if (ApiUser == null)
            {
                reply.ErrorInformation = ApiAuthError;
                return Unauthorized(reply);
            }

            // An id that is empty after sanitizing is rejected here with 400, before any lookup.
            meetingId = Security.SanitizeParanoidString(meetingId, 0);
            if (String.IsNullOrEmpty(meetingId))
            {
                reply.ErrorInformation = string.Format(null, ApiMessages.RequiredParameter, "/meetingId");
                return BadRequest(reply);
            }

            if (request == null)
            {
                reply.ErrorInformation = "Invalid API Request";
                return BadRequest(reply);
            }

            MeetingFullRow? mfr = null;
            try
            {
                // A failed lookup is only logged, so mfr stays null and the call ends on the
                // "Meeting Not Found" branch.
                mfr = await MeetingRowsTable.GetByMeetingId(meetingId);
            }
            catch (Exception e)
            {
                MyLog.Info(e.Message);
            }

            // An ownership mismatch is handled exactly like a missing meeting, not as forbidden. A
            // caller with an empty extension skips this check.
            if (mfr != null && (!String.IsNullOrEmpty(ApiUser.Extension) && mfr.Meeting.Organizer.Extension != ApiUser.Extension))
            {
                mfr = null;
            }

            if (mfr != null)
            {
                try
                {
                    var participantRequest = new WebMeetingState
                    {
                        Action = ActionType.Updated,
                        Id = mfr.Id,
                        Participants = new WebMeetingParticipants()
                    };

                    foreach (var s in request)
                    {
                        var part = new WebMeetingParticipant()
                        {
                            Action = ActionType.Deleted
                        };

                        part.Email = Security.SanitizeEmailString(s.Email);
                        if (!String.IsNullOrEmpty(part.Email) && GenericValidators.IsValidEmail(part.Email, 254))
                        {
                            // The match is an exact, case-sensitive string compare on the stored
                            // email, and the first match wins. Its Key is what identifies the
                            // participant to be deleted.
                            var found = mfr.Meeting.Participants.Where(p => p.Email == part.Email).FirstOrDefault();
                            if (found != null)
                            {
                                part.Key = found.Key;
                                participantRequest.Participants.Action = ActionType.Updated;
                                participantRequest.Participants.Items.Add(part);
                            }
                            else
                            {
                                MyLog.Info("Participant {0} not found in MeetingId {1}", part.Email, mfr.Meeting.MeetingId);
                                reply.ErrorInformation = string.Format(null, ApiMessages.ParticipantNotFound, part.Email);
                                // This returns from inside the loop, so items already collected
                                // for earlier emails are discarded and nothing is sent.
                                return NotFound(reply);
                            }
                        }
                    }

                    // If every entry was skipped, the request is empty and the call answers 400
                    // instead of sending a no-op edit.
                    if (participantRequest.Participants.Items.Count > 0)
                    {
                        MyLog.Info(participantRequest);
                        var res = await Config.MyPhoneConnector.Send(participantRequest);
                        MyLog.Info(res);
                    }
                    else
                    {
                        reply.ErrorInformation = string.Format(null, ApiMessages.InvalidParameter, "participants");
                        return BadRequest(reply);
                    }
                    // The reply becomes success once Send returns; its result is only logged, not
                    // inspected.
                    reply = new JApiReply("", "success");
                }
                catch (Exception ex1)
                {
                    MyLog.Error(ex1.Message);
                    reply.ErrorInformation = "Request Failed";
                    return StatusCode(500, reply);
                }
            }
            else
            {
                // This branch reaches the same Content return as success, so it goes out with the
                // default status and only the reply body tells the two apart.
                reply.ErrorInformation = "Meeting Not Found";
            }
            return Content(reply.ToString(),
                new Microsoft.Net.Http.Headers.MediaTypeHeaderValue("application/json"));
        }
    }
}
