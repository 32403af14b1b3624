/*
 * Turns a posted meeting key into the JSON a guest's web meeting client needs to join. The request
 * first passes key, protocol, host and configuration checks, and a cookie named after the key can
 * replace the key. The meeting and participant are then loaded from the data layer. A guest on the
 * open link is promoted to organizer when the access token resolves, through
 * GetExtensionFromWebClientIdentity, to the organizer's extension. Past the early 400 checks,
 * every path builds a JSON object whose error field is empty only on success.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using DataLayer;
using WMClasses;
using McuRouter;
using static McuRouter.CMUtils;
using HttpMethod = System.Net.Http.HttpMethod;

namespace WebMeetingBridge {
    [Route ("webmeeting/token")]
    [ApiExplorerSettings (IgnoreApi = true)]
    public class TokenController : WmController {

        readonly IHttpClientFactory _clientFactory;
        private static readonly NLog.Logger MyLog = LogManager.GetCurrentClassLogger ();
        /// <summary>
        /// These per-request values are set by GetAsync; WmData ends up holding the final
        /// serialized JSON text.
        /// </summary>
        private string Lang;
        private string WmData;
        private string Title;
        private string AppUrl;
        private string ClientUrl;
        private string WebClientLoginUrl;

        public TokenController (IHttpClientFactory clientFactory) {
            _clientFactory = clientFactory;
        }

        [HttpPost]
        [Produces ("application/json")]
        public async Task<IActionResult> GetAsync ([FromHeader (Name = "User-Agent")] string userAgentRaw, [FromForm, Required] string meeting_key, [FromForm] string access_token, [FromForm] bool recorder = false) {
            // This is the default reply whenever no meeting data gets built. The local shadows the
            // WmData field, which only receives the serialized text at the end.
            JObject WmData = new JObject () {
                { "portal", "" },
                { "meeting", "" },
                { "error", "Cannot load meeting." }
            };
            try {
                string meetingKey = Security.SanitizeParanoidString (meeting_key);
                // If sanitizing leaves nothing, the request gets 400 before any configuration or
                // database access.
                if (string.IsNullOrEmpty (meetingKey)) {
                    MyLog.Warn ("Empty meetingKey");
                    return BadRequest ();
                }

                if (XForwardedProto == "http") {
                    MyLog.Warn ("WebMeeting Token attempt on HTTP");
                    return BadRequest ();
                }

                // Only the PBX's own FQDN is accepted as Host; any other name gets 400.
                if (HttpContext.Request.Host.Host.ToString () != McuRouter.Portal.PbxFqdn) {
                    MyLog.Warn ("WebMeeting Token attempt on wrong host {0} does not match {1}", HttpContext.Request.Host, McuRouter.Portal.PbxFqdn);
                    return BadRequest ();
                }

                // This throw and the next one are caught below, so the client sees the generic
                // 0x0014 error text, not these messages.
                if (!McuRouter.Config.MyPhoneConnector.Ready) {
                    throw new Exception ("Video Conferencing service temporarily not available (0x0012)");
                }
                if (string.IsNullOrEmpty (McuRouter.Config.WebMeetingZone) || string.IsNullOrEmpty (McuRouter.Config.PbxFacilityId)) {
                    MyLog.Warn ("Empty WebMeetingZone or FacilityId");
                    throw new Exception ("Video Conferencing is not correctly configured. Check your PBX license activation.");
                }
                // A cookie named after the posted key replaces the key with the cookie's sanitized
                // value, unless the caller is a recorder.
                if (!recorder && HttpContext.Request.Cookies.TryGetValue (meetingKey, out string cookieMeetingKey)) {
                    meetingKey = Security.SanitizeParanoidString (cookieMeetingKey);
                }
                var DB = DataLayerFactory.Create (McuRouter.SM.TokenSource.Token);
                Meeting m = await McuRouter.Meeting.LoadFromKey (DB, meetingKey);
                if (m == null) {
                    WmData["error"] = "Meeting Not Found (0x0010)";
                } else {
                    var browser = BrowserParser.Parse (userAgentRaw);
                    var userAgent = browser.ToString ();
                    MyLog.Debug ("Browser detected: {0}", userAgent);
                    if (browser.IsUnknown) {
                        MyLog.Warn ("Unknown User-Agent: {0} detected as {1}", userAgentRaw, browser);
                    }
                    // Quick meetings with a friendly name are always enabled; for any other
                    // meeting, the organizer's extension setting in the database decides.
                    bool isWebMeetingEnabled = (m.QuickMeeting && m.FriendlyName != null);
                    if (!isWebMeetingEnabled) isWebMeetingEnabled = await DB.MeetingIsWebMeetingEnabledAsync (m.Organizer.PbxExtension);
                    if (isWebMeetingEnabled) {
                        Lang = FindBestLanguage (Request);
                        Participant participant = m.GetParticipant (meetingKey, "Guest", userAgent);
                        string openLink = m.OpenLink;
                        string joinMethod = "join";
                        if (participant.IsOrganizer) {
                            if (m.QuickMeeting && m.FriendlyName != null) {
                                openLink = m.FriendlyName;
                            }
                        } else {
                            // The token is checked only for a guest who came in through the open
                            // link itself and sent an access token. If it resolves to the
                            // organizer's extension, the participant is swapped for the
                            // organizer's. Guests who stay anonymous get method "open" instead of
                            // "join".
                            if (!recorder && !string.IsNullOrEmpty (access_token) && openLink == meetingKey) {
                                string ext = await GetExtensionFromWebClientIdentity (Request, access_token);
                                if (!string.IsNullOrEmpty (ext) && ext == m.Organizer.PbxExtension) {
                                    participant = m.GetParticipant (m.Organizer.Key, "Guest", userAgent);
                                }
                            }
                            if (participant.Anonymous) {
                                joinMethod = "open";
                            }
                        }
                        if (m.QuickMeeting) {
                            Title = "Quick Meeting";
                        } else {
                            Title = m.MeetingTitle;
                        }
                        // All three links use the request's host and the participant key after
                        // FilterOpenKey.
                        AppUrl = "tcxwm://" + Request.Host.ToString () + "/meet/" + CMUtils.FilterOpenKey (participant.Key);
                        ClientUrl = "https://" + Request.Host.ToString () + "/meet/" + CMUtils.FilterOpenKey (participant.Key);
                        WebClientLoginUrl = "https://" + Request.Host.ToString () + "/#/login?webmeeting=" + CMUtils.FilterOpenKey (participant.Key);
                        // restricted is true only when moderation applies to all meetings or this
                        // is a quick meeting, the participant key is longer than 24 characters,
                        // and the meeting moderates participants. For a moderated quick meeting, a
                        // 32-character key gives true and a 20-character key gives false.
                        // maxuploadsize turns megabytes into bytes, so 10 becomes 10485760. Blank
                        // trimmed names fall back to "Organizer" and "Participant".
                        JObject wmdata = new JObject () {
                            {
                                "meeting",
                                new JObject () {
                                    { "organizer", new JObject () { { "name", WebUtility.HtmlEncode (string.IsNullOrEmpty (m.Organizer.Name.Trim ()) ? "Organizer" : m.Organizer.Name.Trim ()) } } },
                                    { "isorganizer", participant.IsOrganizer },
                                    { "key", participant.Key },
                                    { "password", false },
                                    { "quickmeeting", m.QuickMeeting },
                                    { "autologin", false },
                                    { "yourname", WebUtility.HtmlEncode (string.IsNullOrEmpty (participant.Name.Trim ()) ? "Participant" : participant.Name.Trim ()) },
                                    { "email", WebUtility.HtmlEncode (participant.Email) },
                                    { "subject", WebUtility.HtmlEncode (Title) },
                                    { "date", m.MeetingStart.ToString ("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " UTC" },
                                    { "hideparticipants", m.HideParticipants },
                                    { "appurl", AppUrl },
                                    { "clienturl", ClientUrl },
                                    { "conferencepin", (m.QuickMeeting ? "" : m.ConferencePin) },
                                    { "conferencenumber", (m.QuickMeeting ? "" : McuRouter.Config.ConferenceMainNumber) },
                                    { "restricted", ((Config.ModerateParticipantsAllMeetings || m.QuickMeeting) && participant.Key.Length > 24 && m.ModerateParticipants) }
                                }
                            },
                            { "language", Lang },
                            { "error", "" },
                            { "logseverity", McuRouter.Config.LogLevelClient },
                            { "method", joinMethod },
                            { "webclienturl", WebClientLoginUrl },
                            { "maxuploadsize", McuRouter.Config.MaxUploadSize * 1024 * 1024 },
                            { "appstore", McuRouter.Config.AppStoreIos },
                            { "playstore", McuRouter.Config.PlayStoreAndroid },
                        };
                        WmData = wmdata;
                        // Only organizers and anonymous participants receive the open link URL.
                        if (participant.IsOrganizer || participant.Anonymous) WmData["meeting"]["openlink"] = m.GetOpenLinkUrl ();
                    } else {
                        WmData["error"] = "Video Conferencing is disabled for this extension";
                    }
                }
                // The version is added on both the found and the not-found paths, but not when an
                // exception reaches the catch.
                WmData["version"] = McuRouter.Config.PbxVersion;
            } catch (Exception ex) {
                WmData["error"] = "Cannot join meeting. Please try again later (0x0014)";
                MyLog.Error (ex);
            }
            this.WmData = WmData.ToString (Newtonsoft.Json.Formatting.None);
            // An empty client index setting turns the whole reply into 404, whatever the JSON
            // holds.
            if (string.IsNullOrEmpty (McuRouter.Config.ClientIndexHtml)) {
                MyLog.Error ("Empty WEBMEETING_INDEX");
                return NotFound ();
            } else {
                return Content (this.WmData, "application/json");
            }
        }

        /// <summary>
        /// Asks the local API for the current user's Number with the caller's access token and
        /// returns it. It returns null when the reply is empty or lacks Number, or when the request
        /// or the parse throws; such failures are only logged as warnings.
        /// </summary>
        private async Task<string> GetExtensionFromWebClientIdentity (HttpRequest request, string access_token) {
            try {
                HttpClient httpClient = _clientFactory.CreateClient ();
                var httpResult = await SendJsonHttpRequest (new Uri ("http://127.0.0.1:5004/xapi/v1/MyUser?$select=Number"), DefaultUserAgent (), null, httpClient, HttpMethod.Get, 10, access_token);
                if (!string.IsNullOrEmpty (httpResult.Content)) {
                    var jo = JObject.Parse (httpResult.Content);
                    if (jo.Property ("Number") != null) {
                        return (string) jo.Property ("Number");
                    }
                }
            } catch (Exception ex) {
                MyLog.Warn ("XAPI Request Failed: {0}", ex.Message);
            }
            return null;
        }
    }
}
