/*
 * Starts an instant meeting for a staff member, found by email or by extension, through POST
 * webmeeting/api/v1/adhoc. After authentication the inputs are sanitised, and any input the
 * sanitiser changes is rejected. A given email takes priority and is resolved to an extension.
 * That extension needs a quick-meeting row with a friendly name before
 * MeetingFullRow.CreateAdHocMeeting is called. The reply holds the new meeting id, title, join URL
 * and owner name. Parameter exceptions become 400 with their message, and anything else becomes
 * 500.
 */
using System.Net.Mime;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using McuRouter;
using Newtonsoft.Json.Linq;
using NLog;
using GenericUtilsNet;
using Wm.PortalServer;
using CustomMessages;

namespace WebMeetingBridge
{
    [ApiController]
    [Route("webmeeting/api/v1/adhoc")]
    public class CreateAdHocController : WmController
    {
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();

        [HttpPost]
        [Produces(MediaTypeNames.Application.Json)]
        public async Task<IActionResult> GetAsync([FromQuery] string email, [FromQuery] string extension, [FromQuery] string? subject)
        {
            // Starts with empty error text, which every error path replaces and a success replaces
            // with the result.
            WMClasses.JApiReply reply = new WMClasses.JApiReply("");
            if (ApiUser == null)
            {
                reply.ErrorInformation = ApiAuthError;
                return Unauthorized(reply);
            }
            
            try
            {
                MeetingFullRow? theMeet;

                string emailClean = Security.SanitizeEmailString(email);
                string organizerExtension = Security.SanitizeExtension(extension);

                // Inputs are refused, not silently cleaned. If sanitising changed the email
                // (compared with EmailEquals) or the extension (exact comparison), the request
                // fails with 400.
                if (!Utilities.EmailEquals(email, emailClean))
                {
                    throw new ApiInvalidParameterException(string.Format(null, ApiMessages.InvalidParameter, "email"));
                }

                if (extension != organizerExtension)
                {
                    throw new ApiInvalidParameterException(string.Format(null, ApiMessages.InvalidParameter, "extension"));
                }

                // The subject is sanitised with a limit argument of 250, the same as the Subject
                // limit in the request models.
                subject = Security.SanitizeSimpleString(subject, 250);
                // At least one of email or extension must be present after sanitising.
                if (string.IsNullOrEmpty(emailClean) && string.IsNullOrEmpty(organizerExtension))
                {
                    throw new ApiRequiredParameterException(string.Format(null, ApiMessages.RequiredParameter, "extension/email"));
                }

                if (!string.IsNullOrEmpty(emailClean))
                {
                    if (!GenericValidators.IsValidEmail(emailClean))
                    {
                        throw new ApiInvalidParameterException(string.Format(null, ApiMessages.InvalidParameter, "email"));
                    }

                    // A given email overrides any extension passed in, because the organizer
                    // becomes the extension stored for that email. If the lookup yields null or
                    // empty, the 404 below applies.
                    organizerExtension = await MeetingRowsTable.GetExtensionByEmail(emailClean);
                }

                if (string.IsNullOrEmpty(organizerExtension))
                {
                    reply.ErrorInformation = "Extension Not Found";
                    return NotFound(reply);
                }

                // The staff member must already have a quick-meeting row; its organizer name
                // becomes the owner in the reply.
                theMeet = await MeetingRowsTable.GetQuickMeetingByExtension(organizerExtension);
                if (theMeet == null)
                {
                    reply.ErrorInformation = "Extension Not Found";
                    return NotFound(reply);
                }

                //Extension disbaled if no friendly name
                if (string.IsNullOrEmpty(theMeet.Meeting.FriendlyName))
                {
                    reply.ErrorInformation = "WebMeeting is disabled for this extension";
                    return NotFound(reply);
                }

                // Creation that returns null is answered with 500 without any exception being
                // thrown.
                MeetingFullRow? qm = await MeetingFullRow.CreateAdHocMeeting(organizerExtension, subject);
                if (qm == null)
                {
                    reply.ErrorInformation = "Request Failed";
                    return StatusCode(500, reply);
                }

                // The join URL is the phone system base URL, then "meet/", then the meeting's open
                // link. If PbxUrl is null, the URL starts with "meet/".
                JObject res = new JObject
                {
                    { "meetingid", qm.Meeting.MeetingId },
                    { "title", qm.Meeting.MeetingParams.MeetingTitle },
                    { "url", Portal.PbxUrl?.ToString() + "meet/" + qm.Meeting.OpenLink },
                    { "owner", theMeet.Meeting.Organizer.Name },
                };

                reply = new WMClasses.JApiReplyResult(res);
            }
            catch (System.Exception e)
            {
                // Only the three parameter-type exceptions become 400 with their own message, and
                // they are not logged. Every other exception is logged and answered with a generic
                // 500.
                if (e is ApiInvalidParameterException || e is ApiRequiredParameterException || e is ApiMyPhoneException)
                {
                    reply.ErrorInformation = e.Message;
                    return BadRequest(reply);
                }

                MyLog.Error(e.Message);
                reply.ErrorInformation = "Request Failed";
                return StatusCode(500, reply);
            }

            return Content(reply.ToString(), new MediaTypeHeaderValue("application/json"));
        }
    }
}
