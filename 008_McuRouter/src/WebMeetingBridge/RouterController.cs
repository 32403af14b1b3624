/*
 * Answers a guest's join request with the media server address, key and link to open, sent as
 * JSON. After sanitizing the input, it checks in turn: service readiness, portal expiry, that the
 * meeting exists, web meeting permission and the portal-wide participant cap. Only then does it
 * build the participant. A stored route to an online server is reused. Otherwise the first
 * participant gets the least-loaded local server, or a server assigned by the central router,
 * which is registered if new and polled until it connects. The chosen server becomes the meeting's
 * route.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MyPhone.Notifications;
using ProtoBuf;
using WMClasses;
using McuRouter;
using DataLayer;
using Microsoft.AspNetCore.Http;
using System.ComponentModel.DataAnnotations;
using DateTime = System.DateTime;

namespace WebMeetingBridge
{
    [Route("router")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class RouterController : WmController
    {
        private static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();

        private readonly IHttpClientFactory _clientFactory;
        public RouterController(IHttpClientFactory clientFactory)
        {
            _clientFactory = clientFactory;
        }

        /// <summary>
        /// One data layer instance is created for the class and shared by every request.
        /// </summary>
        static readonly IDataLayer DB = DataLayerFactory.Create(McuRouter.SM.TokenSource.Token);

        [HttpGet]
        [Produces("application/json")]
        public async Task<IActionResult> GetAsync([FromHeader(Name = "User-Agent")] string userAgentRaw, [FromQuery] [Required] string reference, [FromQuery] string name = "Guest", [FromQuery] int diag = 0)
        {
            // The reply is filled in step by step. Result stays false unless a server is found,
            // and any exception below only sets Error on it.
            JRouterReply routerReply = new JRouterReply();
            try
            {
                // The reference is cut to 64 characters and the name to 32 after sanitizing.
                reference = Security.SanitizeParanoidString(reference, 64);
                // An empty reference is the only case answered with a 400 instead of a JSON reply.
                if (string.IsNullOrEmpty(reference))
                {
                    MyLog.Warn("Empty reference");
                    return BadRequest();
                }
                name = Security.SanitizeParanoidString(name, 32);

                if (!Config.MyPhoneConnector.Ready)
                    throw new Exception("Video Conferencing service temporarily not available (0x0012)");

                //Trim the random part of Android's User-Agent: Mozilla/5.0 (Linux; Android 10; rv:90.0) Gecko/90.0 Firefox/90.0
                string userAgent;
                Browser browser = BrowserParser.Parse(userAgentRaw);
                // The parsed browser text, not the raw header, is what the participant records. An
                // unknown agent is logged but still allowed to join.
                userAgent = browser.ToString();
                if (browser.IsUnknown)
                    MyLog.Warn("Unknown User-Agent: " + userAgentRaw + " detected as " + userAgent);

                {
                    // Once the portal's expiration date has passed, every meeting is refused.
                    if (DateTime.UtcNow > Portal.ExpirationDate)
                    {
                        MyLog.Warn("Meeting access attempt on portal " + Portal.PbxFqdn + " expired on " + CMUtils.DateTimeToMySql(Portal.ExpirationDate));
                        throw new Exception("Maintenance Expired. Meetings are disabled. Contact administrator.");
                    }
                }
                Meeting meeting = await Meeting.LoadFromKey(null, reference);
                if (meeting == null)
                {
                    MyLog.Warn("Meeting not found: reference=" + reference);
                    throw new Exception("Meeting Not Found (0x0011)");
                }

                // A quick meeting without a friendly name is refused with the same message as an
                // organizer whose extension has web meetings disabled.
                if ((meeting.QuickMeeting && meeting.FriendlyName == null) || !(await DB.MeetingIsWebMeetingEnabledAsync(meeting.Organizer.PbxExtension)))
                {
                    MyLog.Info("Meeting access attempt but extension has WebMeeting disabled: extension={0}", meeting.Organizer.PbxExtension);
                    throw new Exception("Video Conferencing is disabled for this extension");
                }

                // With diag=1, the meeting is replaced by a diagnostic copy and the reference by
                // its open link. The participant and the router request below therefore use the
                // diagnostic meeting. The copy is stored in DiagnosticMeetings under its meeting
                // id.
                if (diag == 1)
                {
                    meeting = await Meeting.CreateDiagnosticMeetingAsync(meeting);
                    reference = meeting.OpenLink;
                    await SM.DiagnosticMeetings.Set(meeting.MeetingId, meeting);
                    MyLog.Info("Create Diagnostic Meeting mid={0} open={1}", meeting.MeetingId, meeting.OpenLink);
                }

                // Diagnostic meetings do not count against the participant cap.
                if (!meeting.Diagnostic)
                {
                    int n = await SM.Meetings.GetParticipantsPerPortalAsync();
                    MyLog.Debug("Participant count: {0} out of {1}", n, Portal.MaxParticipants);

                    // With MaxParticipants 10, a count of 10 already refuses the next guest. Error
                    // 30013 is reported to the phone system before the exception is thrown.
                    if (n >= Portal.MaxParticipants)
                    {
                        MyLog.Error("Maximum number of WebMeeting participants reached");
                        RequestWebMeetingError req = new RequestWebMeetingError { ErrorCode = 30013 };
                        IExtensible reply = await Config.MyPhoneConnector.Send(req);
                        MyLog.Info(reply);
                        throw new Exception("Maximum number of WebMeeting participants reached");
                    }
                }

                // The participant is built before routing, so its key is available for the local
                // server links below.
                Participant participant = meeting.GetParticipant(reference, name, userAgent);
                RouterData RD = await SM.Router.Get(meeting.MeetingId);
                // A stored route is reused only while its server is known and online. The later
                // branch then handles the case where no route applies.
                if (RD != null)
                {
                    McuData mcuData = await SM.Mcus.Get(RD.McuFqdn);
                    if (mcuData != null && mcuData.Online)
                    {
                        // The link is "host:port?key=" followed by the participant key.
                        routerReply.Mcu = mcuData.Mcu.Host + ":" + mcuData.Mcu.Port;
                        routerReply.Key = participant.Key;
                        routerReply.Link = routerReply.Mcu + "?key=" + participant.Key;
                        routerReply.Version = Security.SanitizeVersion(mcuData.Mcu.Version);
                        routerReply.Result = true;
                    }
                    else
                        RD = null; // Mcu went offline, graceful recovery
                }

                // This branch runs when the meeting has no route, or its server is offline, so
                // this guest is treated as the first participant.
                if (RD == null)
                {
                    // A non-empty message from CanJoinAsFirstParticipant refuses the join and
                    // becomes the reply's Error.
                    string str = meeting.CanJoinAsFirstParticipant(participant);
                    if (!string.IsNullOrEmpty(str))
                        throw new Exception(str);

                    if (routerReply.Mcu == null)
                    {
                        // Configuration value 1 selects local servers; any other value sends the
                        // request to the central router.
                        if (Config.McuOnBoardConfiguration == 1)
                        {
                            MyLog.Info("Selecting OnBoard MCU");
                            var onlineMCUs = await SM.Mcus.GetOnlineAndActive();


                            // OrderBy is stable, so with attendee counts 5, 2 and 2 the first
                            // server with 2 in the list is chosen.
                            if (onlineMCUs.Count > 0)
                            {
                                // Select based on load (AttendeeCount)
                                McuData mcuData = System.Linq.Enumerable.OrderBy(onlineMCUs, m => m.AttendeeCount).FirstOrDefault();
                                MyLog.Info("Selected OnBoard MCU {0}", mcuData.Mcu.Host);
                                routerReply.Mcu = mcuData.Mcu.Host + ":" + mcuData.Mcu.Port;
                                routerReply.Version = Security.SanitizeVersion(mcuData.Mcu.Version);
                                routerReply.Key = participant.Key;
                                routerReply.Link = routerReply.Mcu + "?key=" + participant.Key;
                                routerReply.Result = true;

                                //
                                // Update Router Table
                                //
                                MyLog.Debug("Update Router Table {0}", meeting.MeetingId);
                                // The route is stored before the allocate request is sent, so
                                // later guests of this meeting reuse this server.
                                await SM.Router.Set(meeting.MeetingId, new RouterData(meeting.MeetingId, mcuData.Mcu.Host, DateTime.UtcNow, false));
                                MyLog.Debug("Router Table Updated");
                                Mcu mcu = mcuData.Mcu;
                                // The allocate request is built from the meeting's server-side
                                // JSON for this participant and sent straight to the chosen
                                // server.
                                JObject allocateMeetingRequest = await RemoteServiceRequest.CreateAllocateMeetingAsync(await meeting.AsJsonMCU(participant));
                                await mcu.TrySendAsync(allocateMeetingRequest);
                            }
                            else
                                throw new Exception("No OnBoard MCU Available. Please try again later");
                        }
                        else
                        {
                            // CLOUD WebMeeting
                            MyLog.Info("Sending Router request to McuRouter " + Config.McuRouterFqdn);
                            var mcuRouterUrl = new Uri("https://" + Config.McuRouterFqdn + "/router");
                            // In diagnostic mode, the reference sent here is the diagnostic open
                            // link set above, and diag is sent as "1".
                            var postData = new System.Collections.Generic.Dictionary<string, string>
                            {
                                { "pbx_uri", meeting.GetPbxUrl() },
                                { "reference", reference },
                                { "name", name },
                                { "challenge", Config.ApiChallenge },
                                { "diag", (diag == 1 ? "1" : "0") },
                                { "meetingobj", await meeting.ToMeetingRouterAsync() }
                            };
                            // The guest's raw User-Agent header is passed on to the router instead
                            // of the parsed one.
                            JHttpReply httpReply = await SendJsonHttpRequest(mcuRouterUrl, userAgentRaw, postData, _clientFactory.CreateClient(), HttpMethod.Post, 30);
                            if (!httpReply.Result)
                            {
                                RequestWebMeetingError req = new RequestWebMeetingError();
                                // A status code of 0 is treated as a network failure. Both cases
                                // report code 50014 and throw the same message to the guest.
                                if (httpReply.StatusCode == 0)
                                {
                                    req.ErrorCode = 50014;
                                    IExtensible reply = await Config.MyPhoneConnector.Send(req);
                                    MyLog.Info(reply);
                                    MyLog.Error("WMR Connection Failed. Check your network");
                                    throw new Exception("Video Conferencing service temporarily not available. Please try again later (0x0018)");
                                }
                                else
                                {
                                    req.ErrorCode = 50014;
                                    MyLog.Error("Video Conferencing service temporarily not available (0x0012)");
                                    IExtensible reply = await Config.MyPhoneConnector.Send(req);
                                    MyLog.Info(reply);
                                    MyLog.Error(httpReply);
                                    throw new Exception("Video Conferencing service temporarily not available. Please try again later (0x0018)");
                                }
                            }

                            JMcuRouterReply mcuRouterReply = new JMcuRouterReply(httpReply.Content);
                            // The router answered but refused. An error text that contains "no mcu
                            // available" in any letter case switches the report to code 50015.
                            if (!mcuRouterReply.Result)
                            {
                                RequestWebMeetingError req = new RequestWebMeetingError { ErrorCode = 50014 };
                                if (mcuRouterReply.Error.Contains("no mcu available", StringComparison.OrdinalIgnoreCase))
                                {
                                    req.ErrorCode = 50015;
                                    MyLog.Error("No MCU Available in your Zone. Please try again later");
                                }
                                MyLog.Error("Video Conferencing service temporarily not available. Please try again later (0x0018)");
                                IExtensible reply = await Config.MyPhoneConnector.Send(req);
                                MyLog.Info(reply);
                                MyLog.Error(mcuRouterReply);
                                throw new Exception("Video Conferencing service temporarily not available. Please try again later (0x0018)");
                            }

                            string mcuHost = (string)mcuRouterReply.Mcu["host"];
                            // A missing or non-numeric port makes this cast throw, and like every
                            // exception here it ends up as the reply's Error.
                            int mcuPort = (int)mcuRouterReply.Mcu["port"];
                            // Only a host not yet in Mcus is added to McuTable and followed by a
                            // manager update. A known host is used as it is.
                            if ((await SM.Mcus.Get(mcuHost)) == null)
                            {
                                MyLog.Info("Adding new cloud MCU {0}", mcuHost);
                                MyLog.Debug("Updating McuTable {0}", mcuRouterReply.Mcu);
#pragma warning disable CS8604, CS8602, CS8600
                                await SM.McuTable.Set(mcuHost, new McuRow(mcuRouterReply.Mcu));
#pragma warning restore CS8604, CS8602, CS8600
                                MyLog.Debug("McuManager Update");
                                await SM.McuManager.UpdateAsync();
                            }
                            else
                            {
                                MyLog.Info("Cloud MCU already connected {0}", mcuHost);
                            }

                            //
                            // Wait until McuManager sets the MCU online
                            //
                            MyLog.Debug("Waiting for MCU connection to be ready");
                            // The loop checks every 200 ms and gives up once more than 20 seconds
                            // have passed, which is about 100 checks, with error 0x0020.
                            DateTime ts = DateTime.UtcNow;
                            while (true)
                            {
                                var mcuData = await SM.Mcus.Get(mcuHost);
                                if (mcuData != null && mcuData.Connected)
                                {
                                    MyLog.Debug("MCU Connected");
                                    break;
                                }

                                if (DateTime.UtcNow.Subtract(ts).TotalSeconds > 20)
                                {
                                    MyLog.Error("MCU Connection Failed: {0}:{1}", mcuHost, mcuPort);
                                    throw new Exception("MCU Connection Failed (0x0020)");
                                }

                                await Task.Delay(200);
                            }

                            // Unlike the local path, the key comes from the router's reply, not
                            // from the participant built above.
                            routerReply.Mcu = mcuHost + ":" + mcuPort;
                            routerReply.Version = Security.SanitizeVersion((string)mcuRouterReply.Mcu["version"]);
                            routerReply.Key = mcuRouterReply.Key;
                            routerReply.Link = routerReply.Mcu + "?key=" + mcuRouterReply.Key;
                            routerReply.Result = true;

                            //
                            // Update Router Table
                            //
                            MyLog.Debug("Update Router Table {0}", meeting.MeetingId);
                            // The route is stored only after the server has connected, so a
                            // timeout leaves the meeting without a route for the next guest.
                            await SM.Router.Set(meeting.MeetingId, new RouterData(meeting.MeetingId, mcuHost, DateTime.UtcNow, false));
                            MyLog.Debug("Router Table Updated");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The message of any exception becomes Error, and the reply is still returned as
                // JSON with Result false.
                routerReply.Error = e.Message;
            }

            return Content(routerReply.ToString(), new MediaTypeHeaderValue("application/json"));
        }
        
    }
}
