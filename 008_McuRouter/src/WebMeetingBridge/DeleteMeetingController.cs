/*
 * Deletes a scheduled meeting named in the route after checking that the caller may reach it. The
 * meeting id is sanitized and the stored row is looked up. A caller bound to an extension only
 * finds meetings that extension organizes. A WebMeetingState with Action Delete and the row's Id
 * is then sent to the phone server, and only a ResponseAcknowledge reply counts as success.
 */
using GenericUtilsNet;
using McuRouter;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using WMClasses;

namespace WebMeetingBridge
{
    [ApiController]
    [Route("webmeeting/api/v1/scheduled/{meetingId?}")]
    public class DeleteMeetingController : WmController
    {
        static private readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();


        [HttpDelete]
        [Produces("application/json")]
        public async Task<IActionResult> GetAsync([FromRoute][Required] string meetingId)
        {
            JApiReply reply = new JApiReply("Request Failed", "error");

            if (ApiUser == null)
            {
                // Invalid or Empty Auth header
                reply.ErrorInformation = ApiAuthError;
                return this.Unauthorized(reply);
            }

            // The id is replaced by its sanitized form; an id missing from the route or emptied by
            // sanitizing gets 400.
            meetingId = McuRouter.Security.SanitizeParanoidString(meetingId);
            if (string.IsNullOrEmpty(meetingId))
            {
                reply.ErrorInformation = String.Format(null, ApiMessages.RequiredParameter, "/meetingId");
                return this.BadRequest(reply);
            }


            MeetingFullRow? mfr = null;

            // A failed lookup is logged at Info and treated like a missing row, ending in 404.
            try
            {
                mfr = await MeetingRowsTable.GetByMeetingId(meetingId);
            }
            catch (Exception e)
            {
                MyLog.Info(e.Message);
            }
            // For a caller bound to an extension, a meeting organized by another extension is
            // dropped and answered with the same 404 as a missing one; callers without an
            // extension can reach any meeting.
            if ((mfr != null) && (!String.IsNullOrEmpty(ApiUser.Extension)))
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
                    MyPhone.Notifications.WebMeetingState DeleteMeeting = new MyPhone.Notifications.WebMeetingState()
                    {
                        Action = MyPhone.Notifications.ActionType.Deleted,
                        Id = mfr.Id
                    };
                    ProtoBuf.IExtensible resultReceived = await McuRouter.Config.MyPhoneConnector!.Send(DeleteMeeting);
                    MyLog.Info(resultReceived);
                    // Any reply other than ResponseAcknowledge keeps the initial "Request Failed"
                    // error, which is sent with status 500.
                    if (resultReceived is MyPhone.Notifications.ResponseAcknowledge)
                    {
                        reply = new JApiReply("", "success");
                    }
                    else
                    {
                        reply.ErrorInformation = "Request Failed";
                        return this.StatusCode(500, reply);
                    }
                }
                catch (Exception e)
                {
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
