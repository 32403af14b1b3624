/*
 * Serves a GET that returns meeting attendance reports for one organizer extension, either as a
 * JSON object keyed by session id or as CSV text. After authentication and an extension check, the
 * optional start and end dates are parsed, converted to UTC and sent to the phone system connector
 * in a meeting-details request. Each returned meeting that carries a report has its JSON parsed.
 * In JSON mode the report is stored under its session id; in CSV mode its participant rows and a
 * summary row are appended to one text buffer. A meeting whose report fails to parse is logged and
 * left out of both formats.
 */
using McuRouter;
using CustomMessages;
using WMClasses;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using NLog;
using Microsoft.Net.Http.Headers;

namespace WebMeetingBridge
{
    [ApiController]
    [Route("webmeeting/api/v1/reports/{extension}")]
    public class GetMeetingReportController : WmController
    {
        private static readonly NLog.Logger MyLog = LogManager.GetCurrentClassLogger();
        [HttpGet]
        [Produces("application/json", Type = typeof(JApiReply))]
        public async Task<IActionResult> GetAsync([FromRoute][Required] string extension, [FromQuery] string startDate, [FromQuery] string endDate, [FromQuery] bool csv=false)
        {
            // Starts as a failure reply and is only replaced by a result when the connector
            // answers with meeting details, so any other answer is sent back as this error body.
            JApiReply reply = new("Request Failed", "error");
            // default(DateTime) marks a date that was not supplied; every later check compares
            // against it to decide whether that bound applies.
            DateTime sDate = default;
            DateTime eDate = default;
            string csvContent = "";

            // A missing ApiUser ends the request with 401 before any parameter is read.
            if (ApiUser == null)
            {
                reply.ErrorInformation = ApiAuthError;
                return Unauthorized(reply);
            }

            // The empty check below runs after sanitizing, so it applies to the cleaned value.
            extension = Security.SanitizeParanoidString(extension);

            if (string.IsNullOrEmpty(extension))
            {
                reply.ErrorInformation = string.Format(null, ApiMessages.RequiredParameter, "/extension");
                return BadRequest(reply);
            }

            // A user tied to an extension may only read reports for that extension; a user with no
            // extension may ask for any extension.
            if (!string.IsNullOrEmpty(ApiUser.Extension) && extension != ApiUser.Extension)
            {
                reply.ErrorInformation = ApiAuthError;
                return Unauthorized(reply);
            }

            // Dates go through DateTime.Parse, so any format the current culture accepts works; an
            // unparsable value gives 400 naming the parameter.
            if (!string.IsNullOrEmpty(startDate))
            {
                try
                {
                    sDate = DateTime.Parse(startDate);
                }
                catch (Exception)
                {
                    reply.ErrorInformation = string.Format(null, ApiMessages.InvalidParameter, "startDate");
                    return BadRequest(reply);
                }
            }

            if (!string.IsNullOrEmpty(endDate))
            {
                try
                {
                    eDate = DateTime.Parse(endDate);
                }
                catch (Exception)
                {
                    reply.ErrorInformation = string.Format(null, ApiMessages.InvalidParameter, "endDate");
                    return BadRequest(reply);
                }
            }

            // The order check only runs when both bounds are given: a start later than the end is
            // refused, equal values pass, and either bound alone is accepted.
            if (sDate != default && eDate != default && sDate > eDate)
            {
                reply.ErrorInformation = string.Format(null, ApiMessages.InvalidParameter, "startDate-endDate range");
                return BadRequest(reply);
            }

            MyPhone.Notifications.RequestGetMeetingDetails req = new();
            req.OrganizerExtension = extension;

            // Unset bounds stay off the request; set ones are converted to UTC, with a parsed
            // value that has no zone information taken as local time.
            if (sDate != default)
            {
                req.StartDate = sDate.ToUniversalTime();
            }
            if (eDate != default)
            {
                req.EndDate = eDate.ToUniversalTime();
            }

            // The connector reply is checked by type; anything other than a meeting-details
            // response, null included, skips straight to returning the failure reply.
            ProtoBuf.IExtensible? rsp = await Config.MyPhoneConnector.Send(req);
            if (rsp is MyPhone.Notifications.ResponseMeetingDetails dr)
            {
                // Collects reports keyed by session id; a repeated session id keeps the last
                // report.
                Newtonsoft.Json.Linq.JObject all = [];

                foreach (var wm in dr.MeetingDetails)
                {
                    if (wm.Report != null)
                    {
                        try
                        {
                            Newtonsoft.Json.Linq.JObject wmReport = Newtonsoft.Json.Linq.JObject.Parse(wm.Report);
                            all[wm.SessionId] = wmReport;

                            if (csv == true)
                            {
                                string q = "\"";

                                // From the second meeting on, a row of eight empty quoted fields
                                // is written first to separate one meeting's rows from the next.
                                if (!string.IsNullOrEmpty(csvContent))
                                {
                                    csvContent += string.Concat(Enumerable.Repeat(q + q + ",", 8)) +"\r\n";
                                }

                                // A report without a details array adds no participant rows, only
                                // the meeting summary row below.
                                if (wmReport.TryGetValue("details", out Newtonsoft.Json.Linq.JToken? s))
                                {
                                    foreach (Newtonsoft.Json.Linq.JObject item in (Newtonsoft.Json.Linq.JArray)s)
                                    {
                                        var joinTime = (DateTime)item["join"];

                                        // One row per participant: local join time, leave time as
                                        // join plus duration seconds (join 10:00:00 with duration
                                        // 90 gives 10:01:30), the duration, then name, email, key,
                                        // user agent and IP in quotes, with any double quote
                                        // turned into a backtick so the quoting stays intact.
                                        csvContent += CMUtils.DateTimeToMySql(joinTime.ToLocalTime()) + ","
                                            + CMUtils.DateTimeToMySql(joinTime.ToLocalTime().AddSeconds((double)item["duration"])) + ","
                                            + item["duration"]?.ToString() + ","
                                            + q
                                            + ((string)item["name"])?.Replace('\"', '`')
                                            + q + ","
                                            + q
                                            + ((string)item["email"])?.Replace('\"', '`')
                                            + q + ","
                                            + q
                                            + ((string)item["key"])?.Replace('\"', '`')
                                            + q + ","
                                            + q
                                            + ((string)item["useragent"])?.Replace('\"', '`')
                                            + q + ","
                                            + q
                                            + ((string)item["ip"])?.Replace('\"', '`')
                                            + q +"\r\n";
                                    }
                                }

                                // The meeting summary row follows its participants: local begin
                                // time, begin plus duration seconds, duration and the quoted
                                // title; unlike the participant rows, these times use DateTime's
                                // default string form.
                                csvContent += ((DateTime)wm.MeetingBegin).ToLocalTime() + ","
                                    + ((DateTime)wm.MeetingBegin).ToLocalTime().AddSeconds((double)wm.Duration.Value) + ","
                                    + wm.Duration.ToString() + ","
                                    + q
                                    + wm.MeetingTitle
                                    + q + "\r\n";
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure in one meeting is logged and the loop moves on; rows
                            // already appended for that meeting stay in the buffer.
                            MyLog.Error(ex);
                        }
                    }
                }

                if (csv == true)
                {
                    // CSV mode returns the buffer as text/csv, which is an empty body when no
                    // meeting had a usable report.
                    return Content(csvContent, new MediaTypeHeaderValue("text/csv"));
                }
                else
                {
                    reply = new JApiReplyResult(all);
                }
            }

            // Both the success result and the failure reply built at the top are returned here
            // with status 200.
            return Content(reply.ToString(), new MediaTypeHeaderValue("application/json"));

        }
    }
}
