/*
 * Applies a partial change to a scheduled meeting. Only fields present in the PATCH body are
 * copied into an Update WebMeetingState that carries the stored row's Id. Sanitizing the meeting
 * id, the lookup and the owner check by extension follow the same steps as deletion. The three
 * start flags are merged into the stored ParticipantsProperties string, which is sent only when
 * the result differs. The server's reply is logged but not checked, so any request that was sent
 * is reported as success.
 */
using CustomMessages;
using McuRouter;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using MyPhone.Notifications;
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using DateTime = System.DateTime;
using WMClasses;
using ProtoBuf;

namespace WebMeetingBridge
{
    [ApiController]
    [Route("webmeeting/api/v1/scheduled/{meetingId?}")]
    public class EditMeetingController : WmController
    {
        static private readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();

        [HttpPatch]
        [Produces("application/json")]
        public async Task<IActionResult> GetAsync([FromBody][Required] ApiRequestEditMeeting request, [FromRoute][Required] string meetingId)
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
                MyPhone.Notifications.WebMeetingState MPRequest = new MyPhone.Notifications.WebMeetingState()
                {
                    Action = MyPhone.Notifications.ActionType.Updated,
                    Id = mfr.Id
                };

                try
                {
                    // Starts from the stored properties string, so flags absent from the body keep
                    // their current letters when ApiUtils.UpdatePartProperties merges the given
                    // ones in.
                    string? ModeratorParameters = mfr.Meeting.MeetingParams.ParticipantsProperties;

                    // Fields left null in the body stay unset on the message; Duration and
                    // Description are passed on as given.
                    if (request.Duration != null) MPRequest.Duration = request.Duration;
                    if (request.Description != null) MPRequest.Description = request.Description;
                    // The new subject is sanitized with a limit of 250.
                    if (request.Subject != null) MPRequest.Name = Security.SanitizeSimpleString(request.Subject, 250);
                    // A new start time in the past is rejected with 400 before anything is sent;
                    // as at creation, it is compared with DateTime.UtcNow.
                    if (request.DateTime != null)
                    {
                        if (request.DateTime < DateTime.UtcNow)
                        {
                            throw new ApiInvalidParameterException(
                                String.Format(null, ApiMessages.InvalidParameter, "datetime in the past")
                                );
                        }
                        MPRequest.StartAtUTC = CMUtils.DateTimeToMySql(request.DateTime);
                    }
                    // HostJoinFirst, SelfModeration and AllParticipantsModerator map onto
                    // NeedOrganizer, CanChangeMedia and ForceModerator as they do at creation.
                    if (request.HostJoinFirst != null) MPRequest.NeedOrganizer = request.HostJoinFirst;
                    if (request.SelfModeration != null) MPRequest.CanChangeMedia = request.SelfModeration;
                    if (request.AllParticipantsModerator != null) MPRequest.ForceModerator = request.AllParticipantsModerator;
                    if (request.HideParticipants != null) MPRequest.HideParticipants = request.HideParticipants;
                    // Participants Optional Properties
                    if (request.AudioOnStart != null) ModeratorParameters = ApiUtils.UpdatePartProperties((bool)request.AudioOnStart, ModeratorParameters, "A");
                    if (request.VideoOnStart != null) ModeratorParameters = ApiUtils.UpdatePartProperties((bool)request.VideoOnStart, ModeratorParameters, "V");
                    if (request.ChatOnStart != null) ModeratorParameters = ApiUtils.UpdatePartProperties((bool)request.ChatOnStart, ModeratorParameters, "T");
                    // The field is set only when the merged string differs from the stored one, so
                    // an unchanged value is not sent again.
                    if (ModeratorParameters != mfr.Meeting.MeetingParams.ParticipantsProperties) MPRequest.ParticipantsProperties = ModeratorParameters;

                    // Sent even when the body changed nothing, in which case the message carries
                    // only the Update action and the Id.
                    IExtensible resultReceived = await McuRouter.Config.MyPhoneConnector!.Send(MPRequest);

                    MyLog.Info(resultReceived);
                    // We do not wait for a return as a meeting may appear long after the value has been changed (like clicking twice)
                    reply = new JApiReply("", "success");
                }
                catch (Exception e)
                {
                    MyLog.Info(e.Message);
                    if (e is ApiRequiredParameterException || e is ApiInvalidParameterException)
                    {
                        reply.ErrorInformation = e.Message;
                        return this.BadRequest(reply);
                    }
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
