/*
 * Serves the HTML page behind a meeting link under /join, /open and /meet. It builds a JSON block
 * (wmdata) describing the meeting and the viewer, base64-encodes it, and sends it both in a
 * response header and inside the page template. Before that it redirects plain HTTP and foreign
 * hosts to the PBX URL, unsupported browsers to a configured page, phones to the app, and
 * organizers to the cloaked open link with a cookie. Per-request values live in private fields
 * that GetAsync sets and the template step reads. Failures don't fail the request: they set an
 * error in wmdata and the page is still rendered.
 */
using Microsoft.AspNetCore.Mvc;
using NLog;
using System;
using System.Text;
using System.Threading.Tasks;
using McuRouter;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Text.Json;
using System.Web;
using DataLayer;

namespace WebMeetingBridge
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("join"), Route("open"), Route("meet")]
    public class JoinController : WmController
    {
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();

        [HttpGet("{meetingKey}"), HttpHead("{meetingKey}")]
        [Produces("text/html")]
        public async Task<IActionResult> GetAsync([FromHeader(Name = "User-Agent")] string? userAgentRaw,
            [FromRoute][Required] string meetingKey,
            [FromQuery] string? title, 
            [FromQuery] bool embed,
            [FromQuery] bool recorder = false)
        {
            // These defaults go to the page whenever no meeting data gets built, for example when
            // the connector is not ready.
            JObject wmdata = new JObject();
            wmdata.Add("portal", "");
            wmdata.Add("meeting", "");
            wmdata.Add("error", "Cannot load meeting.");
            bool chromeOnIos = false;
            try
            {
                // Both values are cut to 64 characters by sanitizing. Only an empty key is
                // rejected with 400.
                meetingKey = Security.SanitizeParanoidString(meetingKey, 64);
                
                title = Security.SanitizeParanoidString(title, 64);
                
                if (String.IsNullOrEmpty(meetingKey))
                {
                    MyLog.Warn("Empty meetingKey");
                    return BadRequest();
                }

                if (!Config.MyPhoneConnector.Ready)
                {
                    // The thrown message is only logged: the outer catch replaces it on the page
                    // with the generic 0x0014 error.
                    throw new Exception("Video Conferencing service temporarily not available (0x0012)");
                }
                
                // Check WebMeetingZone is valid
                if (String.IsNullOrEmpty(Config.WebMeetingZone) || String.IsNullOrEmpty(Config.PbxFacilityId))
                {
                    MyLog.Warn("Empty WebMeetingZone or FacilityId");
                    throw new Exception("Video Conferencing is not correctly configured. Check your PBX license activation.");
                }

                // These fields are reset at the start of each request; Title stays "webmeeting"
                // unless a meeting is loaded and allowed.
                DefaultTitle = "";
                WmData = "{}";
                Title = "webmeeting";
                UrlCloaked = false;
                var DB = DataLayerFactory.Create(McuRouter.SM.TokenSource.Token);
                
                if (!String.IsNullOrEmpty(title))
                {
                    DefaultTitle = " - " + title;
                }
                
                try
                {
                    // A PBX older than the configured minimum forces embed on, which turns off
                    // both the cookie lookup and the organizer redirect below. A failed version
                    // compare is ignored, and embed keeps its requested value.
                    if (!string.IsNullOrEmpty(Config.UrlCloakingPbxMinVersion) && CMUtils.CompareVersion(Config.PbxVersion, Config.UrlCloakingPbxMinVersion) < 0)
                        // < PbxMinVersion
                    {
                        embed = true;
                    }
                }
                catch
                {
                    // ignored
                }

                
                // A HEAD request is treated as embedded, so it never reads or sets the cloaking
                // cookie.
                if (this.Request.Method == "HEAD")
                {
                    embed = true;
                }

                var browser = BrowserParser.Parse(userAgentRaw);
                UserAgent = browser.ToString();
                MyLog.Debug("Browser detected: " + UserAgent);
                if (browser.IsUnknown)
                {
                    MyLog.Warn("Unknown User-Agent: " + userAgentRaw + " detected as " + browser);
                }

                // The redirect target is PbxUrl followed by the path without its leading slash,
                // plus the original query. For example, "/join/abc?x=1" becomes PbxUrl +
                // "join/abc?x=1", so the separating slash must come from PbxUrl.
                if (XForwardedProto == "http")
                {
                    MyLog.Warn("WebMeeting Access attempt on HTTP, redirecting to HTTPS");
                    var url = new Uri(Portal.PbxUrl + this.HttpContext.Request.Path.ToString().Substring(1) +
                                      this.HttpContext.Request.QueryString);
                    return this.Redirect(url.ToString());
                }
                
                // This is an exact string compare of the request host with PbxFqdn. Any other host
                // name, even one that reaches the same server, gets the same redirect.
                if (this.HttpContext.Request.Host.Host.ToString() != Portal.PbxFqdn)
                {
                    MyLog.Warn("Access attempt from {0} does not match {1}", this.HttpContext.Request.Host,
                        Portal.PbxFqdn);
                    var url = new Uri(Portal.PbxUrl + this.HttpContext.Request.Path.ToString().Substring(1) +
                                      this.HttpContext.Request.QueryString);
                    return this.Redirect(url.ToString());

                }

                // Browser redirects happen only when a target URL is configured. Apple Safari with
                // a major version below 13 and Edge Legacy are sent there.
                if (Config.UnsupportedBrowserRedirectUrl != "")
                {
                    if (browser.Platform == "Apple" && browser.Name == "Safari" && browser.Version_Major < 13)
                    {
                        // Desktop !!INCOMPATIBLE!! Browser
                        MyLog.Info("Redirecting desktop Safari version<12: " + userAgentRaw);
                        return Redirect(Config.UnsupportedBrowserRedirectUrl);
                    }
                
                    if (browser.Name == "Edge Legacy")
                    {
                        // Unsupported for long time
                        MyLog.Info("Redirecting old Edge version: " + userAgentRaw);
                        return Redirect(Config.UnsupportedBrowserRedirectUrl);
                    }
                }

                // A cookie named after the requested key replaces that key with the real one
                // stored in it, and marks the request as cloaked. This is how the open link, whose
                // name the organizer cookie uses, resolves back to the organizer key. Embedded and
                // recorder requests ignore the cookie.
                if (!embed && !recorder && HttpContext.Request.Cookies.TryGetValue(meetingKey, out var cookieKey))
                {
                    meetingKey = Security.SanitizeParanoidString(cookieKey)!;
                    UrlCloaked = true;
                }

                // A missing meeting goes to the configured not-found URL when there is one.
                // Otherwise the page shows the 0x0010 error.
                var m = await McuRouter.Meeting.LoadFromKey(DB, meetingKey);
                if (m == null)
                {
                    if (Config.MeetingNotFoundRedirectUrl != "")
                    {
                        return this.Redirect(Config.MeetingNotFoundRedirectUrl);
                    }

                    wmdata["error"] = "Meeting Not Found (0x0010)";
                }
                else
                {
                    // Both URLs point at the current host. AppUrl keeps the app scheme inside
                    // wmdata but is rewritten to https after wmdata is built, so the template
                    // receives the https form.
                    AppUrl = "tcxwm://" + Request.Host + "/meet/" + meetingKey;
                    ClientUrl = "https://" + Request.Host + "/meet/" + meetingKey;

                    // iPhone, iPad and Android browsers go to the app unless the user agent is the
                    // app itself. Chrome on iOS is exempt and flagged, which later changes the
                    // join method.
                    if (Config.RedirectToApp && browser.Name != "BRIVOLIA WebMeeting")
                    {
                        // If not embedded in iOS/IPadOS app
                        // Open app if configured
                        var redirectToApp = false;
                        if (browser.Platform is "iPhone" or "iPad")
                        {
                            redirectToApp = true;
                            if (browser.Name == "Chrome")
                            {
                                // NO REDIRECT FOR NOW
                                redirectToApp = false;
                                chromeOnIos = true;
                                MyLog.Info("Disabling app redirect for Chrome on iOS");
                            }
                        }

                        if (browser.Platform == "Android")
                        {
                            redirectToApp = true;
                        }

                        if (redirectToApp)
                        {
                            return this.Redirect(AppUrl);
                        }
                    }

                    // Quick meetings with a friendly name are always allowed. Other meetings
                    // depend on whether the organizer's extension has web meetings enabled.
                    bool allowWebMeeting = m.QuickMeeting && m.FriendlyName != null;
                    if (!allowWebMeeting)
                    {
                        allowWebMeeting = await DB.MeetingIsWebMeetingEnabledAsync(m.Organizer.PbxExtension);
                    }

                    if (allowWebMeeting)
                    {
                        Participant p = m.GetParticipant(meetingKey, "Guest", UserAgent);
                        // An organizer opening the key link gets a cookie, named after the open
                        // link (or after the friendly name for quick meetings), that holds the
                        // real key. The organizer is then redirected to the open link. On that
                        // visit the cookie is found at the lookup above and UrlCloaked is set, so
                        // the redirect does not repeat.
                        if (p.IsOrganizer && embed == false)
                        {
                            // Add cloaking cookie and redirect
                            string openLink = m.OpenLink;
                            if (m.QuickMeeting && m.FriendlyName != null)
                            {
                                openLink = m.FriendlyName;
                            }

                            // An existing cookie is never overwritten, so its expiry still counts
                            // from the first visit. It is Secure, HttpOnly, SameSite None, and
                            // scoped to the request host.
                            if (!this.HttpContext.Request.Cookies.ContainsKey(openLink))
                            {
                                this.HttpContext.Response.Cookies.Append(openLink, meetingKey,
                                    new CookieOptions
                                    {
                                        Expires = DateTime.UtcNow.AddSeconds(Config.UrlCloakingCookieDuration),
                                        HttpOnly = true,
                                        IsEssential = true,
                                        Path = "/",
                                        Secure = true,
                                        Domain = this.Request.Host.Host,
                                        SameSite = SameSiteMode.None
                                    });
                            }

                            if (!UrlCloaked)
                            {
                                var url = new Uri(m.GetOpenLinkUrl() + this.HttpContext.Request.QueryString);
                                return this.Redirect(url.ToString());
                            }
                        }

                        // Named participants use "join" and anonymous visitors use "open". Chrome
                        // on iOS below forces "join" without auto-login.
                        var method = "join";
                        if (p.Anonymous)
                        {
                            method = "open";
                        }

                        if (m.QuickMeeting)
                        {
                            Title = "Quick Meeting" + DefaultTitle;
                        }
                        else
                        {
                            Title = m.MeetingTitle + DefaultTitle;
                        }

                        // Autologin if the link has correct key
                        bool autoLogin = !p.Anonymous;

                        if (Config.RedirectToApp)
                        {
                            if (chromeOnIos)
                            {
                                // Guest will be logged but not organizer
                                method = "join";
                                autoLogin = false;
                            }
                        }

                        Lang = FindBestLanguage(this.Request);
                        // Names, email and subject are HTML-encoded before going into the JSON.
                        // The "restricted" flag is true only when moderation covers all meetings
                        // or the meeting is quick, and the key is longer than 24 characters, and
                        // the meeting moderates participants. "maxuploadsize" turns megabytes into
                        // bytes, so 10 gives 10485760.
                        wmdata = new JObject
                        {
                            ["meeting"] = new JObject
                            {
                                ["organizer"] = new JObject
                                {
                                    ["name"] = WebUtility.HtmlEncode(String.IsNullOrEmpty(m.Organizer.Name.Trim()) ? "Organizer" : m.Organizer.Name.Trim()),
                                },
                                ["isorganizer"] = p.IsOrganizer,
                                ["key"] = p.Key,
                                ["password"] = false,
                                ["quickmeeting"] = m.QuickMeeting,
                                ["autologin"] = autoLogin,
                                ["yourname"] = WebUtility.HtmlEncode(String.IsNullOrEmpty(p.Name.Trim()) ? "Participant" : p.Name.Trim()),
                                ["email"] = WebUtility.HtmlEncode(p.Email),
                                ["subject"] = WebUtility.HtmlEncode(Title),
                                ["date"] = m.MeetingStart.ToString("MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " UTC",

                                ["hideparticipants"] = m.HideParticipants,
                                ["appurl"] = AppUrl,
                                ["clienturl"] = ClientUrl,
                                ["conferencepin"] = m.QuickMeeting ? "" : m.ConferencePin,
                                ["conferencenumber"] = m.QuickMeeting ? "" : Config.ConferenceMainNumber,
                                ["restricted"] = ((Config.ModerateParticipantsAllMeetings || m.QuickMeeting) && p.Key.Length > 24 && m.ModerateParticipants)
                            },
                            ["language"] = Lang,
                            ["error"] = "",
                            ["logseverity"] = Config.LogLevelClient,
                            ["method"] = method,
                            ["maxuploadsize"] = Config.MaxUploadSize * 1024 * 1024,
                            ["appstore"] = Config.AppStoreIos,
                            ["playstore"] = Config.PlayStoreAndroid
                        };
                        AppUrl = AppUrl.Replace("tcxwm://", "https://");
                        // The open link URL is exposed only to the organizer and to anonymous
                        // visitors.
                        if (p.IsOrganizer || p.Anonymous)
                        {
                            wmdata["meeting"]["openlink"] = m.GetOpenLinkUrl();
                        }

                    }
                    else
                    {
                        wmdata["error"] = "Video Conferencing is disabled for this extension";
                    }
                }
                
                // The version is added on every path that reaches here without an exception,
                // including the not-found and disabled cases.
                wmdata["version"] = Config.PbxVersion;
            }
            catch (Exception e1)
            {
                // Any exception replaces the whole error text with this generic message; details
                // go only to the log.
                wmdata["error"] = "Cannot join meeting. Please try again later (0x0014)";
                MyLog.Error(e1);
            }

            // Every path that is not a redirect reaches here, including error paths. The compact
            // JSON is UTF-8 encoded, then base64-encoded, and sent both as the X-WebMeeting-Data
            // header and inside the template.
            WmData = wmdata.ToString(Formatting.None);
            EncodedWmData = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(WmData));
            this.Response.Headers.Append("X-WebMeeting-Data", EncodedWmData);

            // A debug template, when set, wins and skips all checks below. An empty main template
            // serves the fallback page. On-board configuration 1 picks a template by the latest
            // on-board version with dots changed to underscores ("20.1" becomes "20_1"), then
            // tries "default", then keeps the main template.
            var indexHtml = Config.ClientIndexHtml;
            if (!string.IsNullOrEmpty(Config.ClientIndexHtmlDebug))
            {
                indexHtml = Config.ClientIndexHtmlDebug;
            }
            else 
            {
                if (string.IsNullOrEmpty(Config.ClientIndexHtml))
                {
                    MyLog.Error("Empty WEBMEETING_INDEX");
                    var c = String.Format(null, WebMeetingUnavailableMessage, Config.McuRouterFqdn);
                    return Content(WebMeetingUnavailablePage.Replace("@@CONTENT", c), new Microsoft.Net.Http.Headers.MediaTypeHeaderValue("text/html"));
                }

                if (Config.McuOnBoardConfiguration == 1) // Select OnBoard 20, 19, 18
                {
                    var version = await McuRouter.SM.Mcus.GetLatestOnBoardVersionAsync();
                    if (!String.IsNullOrEmpty(version))
                    {
                        version = version.Replace('.', '_');
                        if (Config.ClientIndexHtmlOnBoard.TryGetValue(version, out var jtoken))
                        {
                            indexHtml = (string)jtoken!;
                        }
                        else if (Config.ClientIndexHtmlOnBoard.TryGetValue("default", out jtoken))
                        {
                            indexHtml = (string)jtoken!;
                        }
                    }
                }
            }

            // Title and Theme are HTML-encoded and AppUrl is attribute-encoded. The base64 data
            // needs no encoding because it contains only letters, digits, "+", "/" and "=".
            return Content(indexHtml
                    .Replace("{{title}}", HttpUtility.HtmlEncode(Title))
                    .Replace("{{appurl}}", HttpUtility.HtmlAttributeEncode(AppUrl))
                    .Replace("{{encodedwmdata}}", EncodedWmData)
                    .Replace("{{theme}}", HttpUtility.HtmlEncode(Theme)),
                new Microsoft.Net.Http.Headers.MediaTypeHeaderValue("text/html"));
        }

        /// <summary>
        /// These fields are per-request state. ASP.NET Core creates a new controller instance for
        /// each request by default, so they are not shared between visitors.
        /// </summary>
        private string Lang;
        private string DefaultTitle;
        private string UserAgent;
        private bool UrlCloaked;
        private string EncodedWmData;
        private string WmData;
        private string Title;
        private string Theme;
        private string AppUrl;
        private string ClientUrl;

        private const string WebMeetingUnavailablePage = @"<!DOCTYPE html><html lang=""en""><head><meta charset=""UTF-8""><meta name=""viewport"" content=""width=device-width,initial-scale=1""><title>Access Issue Detected</title><style>body{font-family:Arial,sans-serif;text-align:center;padding:50px;background-color:#f4f4f4}.container{max-width:800px;margin:0 auto;padding:20px;background-color:#fff;border:1px solid #ccc;border-radius:10px;box-shadow:0 0 10px rgba(0,0,0,.1)}h1{color:#333}p{color:#666}.button{display:inline-block;padding:10px 20px;margin:10px;border:none;border-radius:5px;background-color:#007bff;color:#fff;text-decoration:none;font-size:16px}.button:hover{background-color:#0056b3}</style></head><body><div class=""container""><h1>Access Issue Detected</h1><p>@@CONTENT</p></div></body></html>";
        /// <summary>
        /// Parsed once and reused; {0} receives the MCU router FQDN that the PBX must be able to
        /// reach.
        /// </summary>
        private static readonly System.Text.CompositeFormat WebMeetingUnavailableMessage = System.Text.CompositeFormat.Parse("We're sorry, but we couldn't grant you access to this feature. This might be due to a license issue or network restrictions. Please verify your license validity, such as expiration or activation status.<br/>Your PBX must be able to reach https://{0} for this feature to work.");
    }
}
