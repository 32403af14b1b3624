/*
 * Serves the phone app and website widget endpoints under the MyPhone route. App requests reach
 * MPWebService in one of two forms: a raw protobuf body, or a SOAP envelope whose request element
 * carries the same protobuf message in base64. Both paths deserialize a GenericMessage, look up
 * the caller's client in the session cache, let that client write its reply into a pooled stream,
 * and return the reply in the matching format. The widget endpoints resolve a click-to-call id to
 * a DN, report its availability through IsDnAvailable, and store new visitor sessions in the
 * session cache. Recording, chat file and provider icon downloads check the caller's session
 * before streaming a file, and their HEAD variants reuse the GET code as dry runs.
 */
using ConfigurationManagementModel;
using ConfigurationManagementModel.Extensions;
using ExtensionUtils;
using GenericUtilsNet;
using ManagementConsoleJS.Controllers;
using ManagementConsoleJS.Extensions;
using ManagementConsoleJS.Filters;
using ManagementConsoleJS.Helpers;
using ManagementConsoleJS.Helpers.Throttler;
using ManagementConsoleJS.Models;
using ManagementConsoleJS.MyPhone;
using ManagementConsoleJS.MyPhone.Click2Talk;
using ManagementConsoleJS.Services;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Connections.Features;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.OpenApi.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.IO;
using MyPhone.Notifications;
using MyPhoneServer;
using MyPhoneServer.Common;
using MyPhoneServer.Http;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using XAPI;
using XAPI.Models;
using XAPI.Services;
using XAPI.Validators;
using _BRIVOLIA;
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.Authorization;
using _BRIVOLIA.Authorization.Extensions;
using _BRIVOLIA.Filesystem;
using _BRIVOLIA.Recordings;
using QueueStatusType = SOLLAVEX.Configuration.QueueStatusType;
using DateTime = System.DateTime;
using Group = SOLLAVEX.Configuration.Group;

namespace ManagementConsoleJS.Controllers
{
    /// <summary>
    /// Callers may be anonymous and the actions are left out of the API description, so each action
    /// below does its own session or token check where it needs one.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true), AllowAnonymous]
    [Route("MyPhone")]
    public sealed class MyPhoneRequestController : Controller
    {
        /// <summary>
        /// One pool is shared by every binary and SOAP request, so buffers are reused across
        /// requests. Every stream taken from it must be disposed to give its blocks back, which is
        /// why each GetStream call below sits in a using.
        /// </summary>
        private static readonly RecyclableMemoryStreamManager memoryStreamManager =
            new RecyclableMemoryStreamManager(new RecyclableMemoryStreamManager.Options()
            {
                BlockSize = 16 * 1024, // 16 KB
                LargeBufferMultiple = 512 * 1024, // 512 KB
                MaximumBufferSize = 2 * 1024 * 1024, // 2 MB
                MaximumLargePoolFreeBytes = 8 * 1024 * 1024, // 8 MB
                MaximumSmallPoolFreeBytes = 4800 * 1024, // 4800 KB
            });

        /// <summary>
        /// Maps a file extension to a content type for chat file downloads; Download falls back to
        /// application/octet-stream for unknown extensions.
        /// </summary>
        private static readonly FileExtensionContentTypeProvider MimeMapping = new();

        /// <summary>
        /// Only used as an argument to sessionCache.GetClient when a handler looks up the caller's
        /// client.
        /// </summary>
        private readonly IBlackListManager borker;
        /// <summary>
        /// Phone system model used to resolve DNs by number and to read parameters and properties.
        /// </summary>
        private readonly IPhoneSystem ps;
        /// <summary>
        /// Holds MyPhone clients by session id; C2cLogin adds entries and the two message handlers
        /// read them back.
        /// </summary>
        private readonly IMyPhoneSessionCache sessionCache;
        private readonly ILogger<MyPhoneRequestController> logger;

        public MyPhoneRequestController(IBlackListManager blackListManager, IPhoneSystem phoneSystem, IMyPhoneSessionCache sessionCache, ILogger<MyPhoneRequestController> logger)
        {
            this.borker = blackListManager;
            this.ps = phoneSystem;
            this.sessionCache = sessionCache;
            this.logger = logger;
        }

        /// <summary>
        /// The prefix and the suffix are concatenated around the base64 reply, so HandleSoap builds
        /// the response envelope without an XML writer.
        /// </summary>
        private const string SoapResponseBegin = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope " +
                                                         "xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                                                         "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                                                         "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
                                                         "<soap:Body><CallResponse xmlns=\"https://brivolia.com/webservices\">" +
                                                         "<CallResult>";

        private const string SoapResponseEnd = "</CallResult></CallResponse></soap:Body></soap:Envelope>";

        /// <summary>
        /// Walks the envelope strictly by first child: the root must be Envelope, its first child
        /// Body, then Call, then request. Names are compared by local name and without case, so any
        /// namespace prefix is accepted. Any other shape, bad base64 or an undecodable payload
        /// gives 400 before the session is looked up.
        /// </summary>
        private async Task<IActionResult> HandleSoap(CancellationToken cancellationToken)
        {
            var request = this.HttpContext;
            var document = await XDocument.LoadAsync(request.Request.Body, LoadOptions.None, request.RequestAborted);
            if (document.Root == null || !document.Root.Name.LocalName.Equals("Envelope", StringComparison.OrdinalIgnoreCase))
            {
                return this.BadRequest();
            }
            // First() throws when an element has no children; that exception reaches the catch in
            // MPWebService and becomes a 500, not a 400.
            var body = document.Root.Elements().First();
            if (!body.Name.LocalName.Equals("Body", StringComparison.OrdinalIgnoreCase))
            {
                return this.BadRequest();
            }
            var call = body.Elements().First();
            if (!call.Name.LocalName.Equals("Call", StringComparison.OrdinalIgnoreCase))
            {
                return this.BadRequest();
            }
            var encPayload = call.Elements().First();
            if (!encPayload.Name.LocalName.Equals("request", StringComparison.OrdinalIgnoreCase))
            {
                return this.BadRequest();
            }
            byte[] rawPayload;
            try
            {
                rawPayload = Convert.FromBase64String(encPayload.Value);
            }
            catch (FormatException)
            {
                return this.BadRequest();
            }

            GenericMessage? message;
            try
            {
                // Wraps the decoded bytes in a pooled stream for protobuf-net; the stream is
                // disposed as soon as the message is built.
                using var ms = memoryStreamManager.GetStream(rawPayload);
                message = Serializer.Deserialize<GenericMessage>(ms);
            }
            catch
            {
                // Any failure to deserialize is answered as a malformed request.
                return this.BadRequest();
            }

            // get authenticated interface
            var client = sessionCache.GetClient(borker, request, true);
            // Both a missing client and a TimedWaitClient are answered with 401, so neither ever
            // reaches HandleRequest.
            if (client == null || client is TimedWaitClient)
            {
                return new UnauthorizedResult();
            }

            // The client writes its reply into this pooled stream; ToArray then copies the whole
            // buffer out for base64 encoding.
            using var response = memoryStreamManager.GetStream();
            // A false result from HandleRequest becomes 401, and nothing already written to the
            // reply stream is returned.
            if (!await client.HandleRequest(HttpContext.RequestServices, message, new RequestContext(HttpContext.GetRemoteIp(),
                    HttpContext.Request.Headers.UserAgent.ToString()),
                    DateTime.UtcNow, response, request.TraceIdentifier, cancellationToken))
            {
                return this.Unauthorized();
            }

            // The reply bytes go between the CallResult tags as base64; for example a 3-byte reply
            // 01 02 03 is sent as AQID.
            var sb = new StringBuilder(SoapResponseBegin);
            sb.Append(Convert.ToBase64String(response.ToArray()));
            sb.Append(SoapResponseEnd);

            // Sent as text/xml. The whole envelope is built as one string in memory, so its size
            // grows with whatever HandleRequest wrote.
            return new ContentResult()
            {
                Content = sb.ToString(),
                ContentType = new Microsoft.Net.Http.Headers.MediaTypeHeaderValue("text/xml").ToString()
            };
        }

        /// <summary>
        /// Same flow as HandleSoap without the XML layer. The body is first copied into a pooled
        /// stream, so protobuf-net reads a seekable buffer rather than the network stream, and the
        /// reply is streamed back as octet-stream.
        /// </summary>
        private async Task<IActionResult> HandleProtobuf(CancellationToken cancellationToken)
        {
            var request = this.HttpContext;
            GenericMessage message;

            try
            {
                using var requestStream = memoryStreamManager.GetStream();
                await request.Request.Body.CopyToAsync(requestStream, cancellationToken);
                // Rewinds after the copy; without it the deserializer would start at the end and
                // see no bytes.
                requestStream.Position = 0;
                message = Serializer.Deserialize<GenericMessage>(requestStream);
            }
            catch
            {
                return this.BadRequest();
            }

            // get authenticated interface
            var client = sessionCache.GetClient(borker, request, true);
            if (client == null || client is TimedWaitClient)
            {
                return new UnauthorizedResult();
            }


            using var responseStream = memoryStreamManager.GetStream();
            if (!await client.HandleRequest(HttpContext.RequestServices, message, new RequestContext(HttpContext.GetRemoteIp(),
                    HttpContext.Request.Headers.UserAgent.ToString()),
                    DateTime.UtcNow, responseStream, request.TraceIdentifier, cancellationToken))
            {
                return this.Unauthorized();
            }

            // send response
            responseStream.Position = 0;
            // The reply stream was rewound just above, so the copy starts at the first byte.
            // ContentLength is set from the stream length before any body bytes are written, since
            // headers go out with the first write.
            request.Response.ContentType = "application/octet-stream";
            request.Response.ContentLength = responseStream.Length;
            await responseStream.CopyToAsync(request.Response.Body, cancellationToken);

            // Empty tells MVC the body has already been written, so it adds nothing more.
            return Empty;
        }

        /// <summary>
        /// Single entry for app messages, with bodies of up to 10 MB. Only a content type of
        /// exactly application/octet-stream picks the binary path; any other value, including one
        /// with a charset parameter or no value at all, goes to the SOAP parser.
        /// </summary>
        [HttpPost("MPWebService.asmx"), EnableCors("MyPhoneCors"), RequestSizeLimit(10 * 1024 * 1024)]
        public async Task<IActionResult> MPWebService(CancellationToken cancellationToken, [FromServices] MyPhoneMetrics myPhoneMetrics)
        {
            // OverallRequests goes up on entry and down in finally, so it counts requests in
            // flight, including ones that throw.
            myPhoneMetrics.OverallRequests.Add(1);   
            try
            {
                var request = this.HttpContext;
                if (request.Request.ContentType == "application/octet-stream")
                {
                    return await this.HandleProtobuf(cancellationToken);
                }

                return await this.HandleSoap(cancellationToken);
            }
            catch (Exception e)
            {
                // Errors from either path are logged only at trace level and returned as 500
                // without detail.
                logger.LogTrace(e, "MPWebService");
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }
            finally
            {
                myPhoneMetrics.OverallRequests.Add(-1);
            }
        }

        /// <summary>
        /// Public widget lookup, throttled by C2cThrottlerPolicy. The id is tried first as a
        /// website link route that yields a DN number, then as a live chat configuration key. A
        /// number containing * short-circuits to a fixed conference answer that is reported
        /// available with chat off.
        /// </summary>
        [HttpGet("c2cinfo"), EnableCors("MyPhoneCors"), TypeFilter(typeof(ThrottleFilterAttribute), Arguments = [typeof(C2cThrottlerPolicy)])]
        public IActionResult C2cInfo([FromQuery, Required, ClickToCallId(AllowUppercase = true)]string c2cid, [FromServices] IWebsiteLinksHelper websiteLinks, [FromServices] ILiveChatConfigurationService configService)
        {
            // Ids that fail the Required or ClickToCallId checks are rejected before any lookup.
            if (!this.ModelState.IsValid)
            {
                return BadRequest(this.ModelState);
            }

            DN? dn = null;
            var dnNumber = websiteLinks.GetDnNumberFromRoute(c2cid);
            if (string.IsNullOrEmpty(dnNumber))
            {
                dn = configService.GetDn(c2cid);
                if (dn == null)
                {
                    return NotFound();
                }
            }
            else
            {
                // Numbers containing an asterisk never go through GetDNByNumber; the reply keeps
                // the same field set as the normal one, so the widget reads both the same way.
                if (dnNumber.Contains('*'))
                {
                    return new JsonResult(new
                    {
                        webRtcCodecs = MyPhoneServer.Common.WebRtcCodecs.GetWebRtcCodecs(ps),
                        isQueue = false,
                        isAvailable = true,
                        name = "Audio Conference",
                        profilePicture = "",
                        isChatEnabled = false
                    });
                }
                dn = ps.GetDNByNumber(dnNumber);
            }

            if (dn == null)
            {
                return NotFound();
            }

            // Chat is advertised only when the chat property is on and CHAT_VERSION is exactly 4.
            // A missing CHAT_VERSION counts as 0, which keeps chat off; for example, the chat
            // property on with CHAT_VERSION 3 gives isChatEnabled false.
            var chatEnabled = ps.GetProperty<bool>(ParameterDefinitions.ChatIsEnabled);
            var cv = ps.GetParameterValue("CHAT_VERSION") ?? "0";
            var v4Enabled = (cv == "4");

            // isQueue is true for queues, ring groups and groups alike, although IsDnAvailable
            // checks each of them differently.
            return new JsonResult(new
            {
                webRtcCodecs = MyPhoneServer.Common.WebRtcCodecs.GetWebRtcCodecs(ps),
                isQueue = dn is Queue or RingGroup or Group,
                isAvailable = IsDnAvailable(ps, dn),
                name = dn.ToName() ?? string.Empty,
                profilePicture = dn.GetContactImage() ?? string.Empty,
                isChatEnabled = chatEnabled && v4Enabled
            });
        }

        /// <summary>
        /// Decides availability by DN type. An extension must be enabled and in an online profile;
        /// a queue needs a logged-in agent and must be registered. A ring group needs any member
        /// extension in an online profile, and a group follows its current destination. Any other
        /// DN follows its FORWARD_SMS_TO number; a null DN, or no match at all, gives false.
        /// </summary>
        public static bool IsDnAvailable(IPhoneSystem ps, DN? dn)
        {
            if (dn is Extension ext)
            {
                if (ext.Enabled)
                {
                    // C2C_ONLINE_PROFILES is a comma list of profile names, matched exactly and
                    // with case. When it is unset, the list is Available and Custom 1. With
                    // Available,Away an extension in Away counts as available and one in any other
                    // profile does not. Entries are not trimmed, so a space after a comma becomes
                    // part of the next name.
                    var onlineProfiles = (ps.GetParameterValue("C2C_ONLINE_PROFILES") ?? "Available,Custom 1").Split(',');
                    // An active override profile takes precedence over the regular one. A null
                    // profile becomes an empty name, which only matches if the list has an empty
                    // entry.
                    var profile = ext.IsOverrideActiveNow ? ext.CurrentProfileOverride : ext.CurrentProfile;
                    var profileName = profile?.Name ?? "";
                    return onlineProfiles.Contains(profileName);
                }

                return false;
            }

            if (dn is Queue)
            {
                // Reads the agent set from a clone made through IOMSnapshot rather than from the
                // DN passed in.
                var q = ((IOMSnapshot)dn).Clone() as Queue;
                var found = q.QueueAgentsSet.Any(ag =>
                {
                    // A logged-out agent never counts, whatever its profile says.
                    if (ag.QueueStatus == QueueStatusType.LoggedOut)
                    {
                        return false;
                    }

                    ext = ag.DN as Extension;
                    var profile = ext.IsOverrideActiveNow ? ext.CurrentProfileOverride : ext.CurrentProfile;
                    // When the override is active but has no profile, the regular profile is used
                    // instead.
                    profile ??= ext.CurrentProfile;
                    // A ForceQueueStatus other than -1 decides the agent's status; with -1 or no
                    // profile, the extension's own queue status is used.
                    if (profile != null && profile.ForceQueueStatus != -1)
                    {
                        // not a validation bug, it is either -1 or 1 from model
                        return profile.ForceQueueStatus == (int)QueueStatusType.LoggedIn;
                    }
                    return ext.QueueStatus == QueueStatusType.LoggedIn;
                });
                // Even with a logged-in agent, a queue that is not registered counts as
                // unavailable.
                return found && ((DN)q).IsRegistered;
            }

            if (dn is RingGroup rGroup)
            {
                // Only extension members count, and other member kinds are ignored, so a ring
                // group without extension members is unavailable. Only each member's profile is
                // checked here.
                var extensions = rGroup.Members.Where(x => x is Extension);
                var found = extensions.Any(ag =>
                {
                    ext = ag as Extension;
                    // Reads the online profile list again for each member, with the same default
                    // and the same exact matching as for a single extension.
                    var onlineProfiles = (ps.GetParameterValue("C2C_ONLINE_PROFILES") ?? "Available,Custom 1").Split(',');
                    var profile = ext.IsOverrideActiveNow ? ext.CurrentProfileOverride : ext.CurrentProfile;
                    var profileName = profile?.Name ?? "";
                    return onlineProfiles.Contains(profileName);
                });
                return found;
            }

            if (dn is Group g)
            {
                // An offline group is unavailable, and its destination is not looked at.
                if (g.IsOffline())
                {
                    return false;
                }

                // When the current destination has an internal number, the result is that DN's
                // availability, computed recursively; a destination without one falls through to
                // false.
                var dest = g.GetCurrentDestination();
                if (dest.HasValue)
                {
                    var destdn = dest.Value.Internal.Number;
                    if (!string.IsNullOrEmpty(destdn))
                    {
                        var userDest = ps.GetDNByNumber(destdn);
                        return IsDnAvailable(ps, userDest);
                    }
                }
            }
            else
            {
                // Any DN not handled above takes its availability from the DN named by
                // FORWARD_SMS_TO, again recursively; without that property the result is false.
                var number = dn?.GetPropertyValue("FORWARD_SMS_TO");
                if (!string.IsNullOrEmpty(number))
                {
                    var userDest = ps.GetDNByNumber(number);
                    return IsDnAvailable(ps, userDest);
                }
            }
            return false;
        }

        /// <summary>
        /// Client name passed to TrustedLoginLiveChatUser when a visitor session logs in.
        /// </summary>
        private const string clientName = "BRIVOLIA CallUs 1.0";

        /// <summary>
        /// Starts a website visitor session, throttled by C2cThrottlerSessionPolicy. Visitor
        /// details come from a previously issued protected token or from the query. A fresh session
        /// is stored in the session cache, and the reply carries the session id, the session nonce
        /// and a token protected again from the same details, so the widget can present it on later
        /// calls.
        /// </summary>
        [HttpGet("c2clogin"), ProducesResponseType(typeof(Click2TalkLoginResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest),
         ProducesResponseType(StatusCodes.Status404NotFound),
         ProducesResponseType(StatusCodes.Status429TooManyRequests),
         ProducesResponseType(StatusCodes.Status500InternalServerError)]
        [EnableCors("MyPhoneCors"), TypeFilter(typeof(ThrottleFilterAttribute), Arguments = [typeof(C2cThrottlerSessionPolicy)])]
        public IActionResult C2cLogin([FromQuery, Required, ClickToCallId(AllowUppercase = true)] string c2cid, [FromQuery] bool login, [FromQuery] string? token,
            [FromQuery] string? displayname, [FromQuery] string? email, [FromQuery] string? phone,
            [FromServices] IWebsiteLinksHelper websiteLinks, [FromServices] IClick2TalkSessionHandler sessionHandler,
            [FromServices] IClick2TalkContactHandler contactHandler, [FromServices] ICallUsCacheService callUsCacheService)
        {
            if (!this.ModelState.IsValid)
            {
                return BadRequest(this.ModelState);
            }

            Click2TalkSessionToken? sessionToken;
            // A supplied token must unprotect successfully. Its contents are then used, and the
            // displayname, email and phone from the query are ignored.
            if (!string.IsNullOrEmpty(token))
            {
                if (!sessionHandler.TryUnprotect(token, out sessionToken))
                {
                    return BadRequest();
                }
            }
            else
            {
                // A given email must be valid and at most 254 characters long; no email at all is
                // allowed.
                if (!string.IsNullOrEmpty(email) && !GenericValidators.IsValidEmail(email, 254))
                {
                    return BadRequest();
                }
                // With neither email nor name the visitor is named Webvisitor; a phone number
                // alone does not prevent that.
                if (string.IsNullOrEmpty(email) && string.IsNullOrEmpty(displayname))
                {
                    displayname = "Webvisitor";
                }
                // A new random id identifies the visitor. It is stored in the session as
                // CLIENT_TOKEN and kept in the returned token, so a later login with that token
                // reuses it.
                sessionToken = new()
                {
                    Email = email,
                    Name = displayname,
                    Phone = phone,
                    Id = Guid.NewGuid().ToString()
                };
            }

            if (string.IsNullOrEmpty(c2cid))
            {
                return BadRequest();
            }

            // A route-style id is stored in the session as DN. Otherwise the id must exist in the
            // call-us cache and is stored as C2CID; an unknown id gives 404 before any session is
            // created.
            var dnNumber = websiteLinks.GetDnNumberFromRoute(c2cid);
            if (string.IsNullOrEmpty(dnNumber))
            {
                var config = callUsCacheService.GetClicktoCallDN(c2cid);
                if (config == null)
                {
                    return NotFound();
                }
            }

            try
            {
                // The session is created and put in the cache before the optional login, so a
                // login that fails returns 404 while the cache still holds the new session.
                var sessionId = XAPI.Services.HttpContextExtensions.GenerateRandomGuid();
                var remoteIp = this.HttpContext.GetRemoteIp();
                var client = HttpClientFactory.CreateClient(new MyPhoneSession(sessionCache, remoteIp, sessionId, null));
                sessionCache.Set(sessionId, client);
                // Session values are stored under fixed key names; empty name, email or phone
                // values are left out rather than stored.
                client.Session["CLIENT_TOKEN"] = sessionToken.Id;
                if (string.IsNullOrEmpty(dnNumber))
                {
                    client.Session["C2CID"] = c2cid;
                }
                else
                {
                    client.Session["DN"] = dnNumber;
                }
                if (!string.IsNullOrEmpty(sessionToken.Name))
                {
                    client.Session["CLIENT_NAME"] = sessionToken.Name;
                }
                if (!string.IsNullOrEmpty(sessionToken.Email))
                {
                    client.Session["CLIENT_EMAIL"] = sessionToken.Email;
                }
                if (!string.IsNullOrEmpty(sessionToken.Phone))
                {
                    client.Session["CLIENT_PHONE"] = sessionToken.Phone;
                }

                // Called with the email even when it is null or empty.
                contactHandler.FillContact(client, sessionToken.Email);

                // With login false the session exists without a trusted login, and the caller
                // still receives its ids and token.
                if (login)
                {
                    if (!ServerMessageFactory.TrustedLoginLiveChatUser(client, new RequestContext(remoteIp, HttpContext.Request.Headers.UserAgent.ToString()), clientName))
                    {
                        return this.NotFound();
                    }
                }

                return Ok(new Click2TalkLoginResponse
                {
                    pass = client.Session.AsyncNonce,
                    sessionId = client.Session.SessionID,
                    token = sessionHandler.Protect(sessionToken)
                });
            }
            catch (ServerBusyException)
            {
                // A busy server maps to 429, a BadRequestException to 400 with its message, and
                // any other exception to 500 without detail.
                return StatusCode(StatusCodes.Status429TooManyRequests);
            }
            catch (BadRequestException ex)
            {
                return BadRequest(ex.Message);
            }
            catch (Exception)
            {
                return StatusCode(StatusCodes.Status500InternalServerError); 
            }
        }

        /// <summary>
        /// Validates the model, then reuses DownloadRecording, which sees the HEAD method and runs
        /// as a dry run.
        /// </summary>
        [HttpHead("downloadRecording/{id}"), ElectronCorsPolicy]
        public Task<IActionResult> DownloadRecordingHead([FromServices] IRecordings recordingsFactory, [FromQuery, ShortString] string? sessionId, [FromRoute] int id, CancellationToken cancellationToken)
        {
            if (!this.ModelState.IsValid)
            {
                return Task.FromResult<IActionResult>(BadRequest(this.ModelState));
            }
            return DownloadRecording(recordingsFactory, sessionId, id, cancellationToken);
        }

        /// <summary>
        /// Serves one recording as audio/wav after three checks. The session must give a client
        /// with a user id, and that user's DN must be an extension allowed to see recordings
        /// directly or through a group right; failing either gives 401. The recording must also
        /// appear in the user's own lookup, or the result is 404.
        /// </summary>
        [HttpGet("downloadRecording/{id}"), ElectronCorsPolicy]
        public async Task<IActionResult> DownloadRecording([FromServices] IRecordings recordings, [FromQuery, ShortString] string? sessionId, [FromRoute] int id, CancellationToken cancellationToken)
        {
            if (!this.ModelState.IsValid)
            {
                return BadRequest(this.ModelState);
            }

            var dryRun = this.Request.Method == HttpMethods.Head;

            try
            {
                // Without a sessionId query value, the session id is taken from the request
                // context.
                if (string.IsNullOrWhiteSpace(sessionId))
                {
                    sessionId = this.HttpContext.GetSessionIdFromContext(true);
                }
                // The client is looked up through HttpClientFactory, not sessionCache; a session
                // id that resolves to no client gives 401.
                var client = HttpClientFactory.GetClient(sessionId);
                if (client == null)
                {
                    return this.StatusCode(StatusCodes.Status401Unauthorized);
                }
                if (string.IsNullOrEmpty(client.UserID))
                {
                    return this.StatusCode(StatusCodes.Status401Unauthorized);
                }

                // check rights for the authenticated DN
                using (var dn = ps.GetDNByNumber(client.UserID)) // we are only testing for existance, there is no side effect
                {
                    // Passes if the extension may show recordings, or if any of its group
                    // memberships grants canSeeGroupRecordings; a DN that is not an extension
                    // never passes.
                    if (dn is not Extension ext || (!ext.GetMyPhoneShowRecordings() && !dn.GroupMembership.Where(x => x.CumulativeRights.canSeeGroupRecordings == true).Any()))
                    {
                        return this.StatusCode(StatusCodes.Status401Unauthorized);
                    }
                }

                try
                {
                    var recording = await recordings.GetRecordingById(id, cancellationToken);
                    if (null == recording)
                    {
                        return this.NotFound();
                    }

                    // check existance of recording in the current user recordings
                    var recordingCollection = await recordings.Lookup(anyParticipant: new _BRIVOLIA.Recordings.ParticipantFilter { DidNumber = client.UserID }, recordingUrl: recording.RecordingUrl, cancellationToken: cancellationToken);
                    // The id alone is not enough: the recording's URL must appear among the
                    // recordings where this user is a participant, so an id from another user's
                    // history gives 404.
                    if (recordingCollection.Count == 0)
                    {
                        return this.NotFound();
                    }

                    // A dry run opens the stream and disposes it at once. A missing file therefore
                    // still raises FileNotFoundException and gives 404, while a present one gives
                    // 204.
                    if (dryRun)
                    {
                        using var _ = recording.GetStream();
                        return this.NoContent();
                    }

                    // File takes ownership of the stream and disposes it after sending.
                    return this.File(recording.GetStream(), "audio/wav", FixQuoteIssue(Path.GetFileName(recording.RecordingUrl)));
                }
                catch (FileNotFoundException)
                {
                    // A recording that is known by id but absent on disk maps to 404 rather than
                    // 500.
                    return this.NotFound();
                }
            }
            catch (Exception ex)
            {
                logger.LogTrace(ex, "downloadRecording");
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Chooses which template image GetProviderIcon returns; the query value binds by name, and
        /// Icon is the default.
        /// </summary>
        public enum ProviderLogoType
        {
            Icon,
            Logo,
        }

        /// <summary>
        /// Returns the trunk template image for a messaging provider, which clients may cache for a
        /// day. The session must resolve to a client. A Logo request falls back to the template
        /// picture when the template has no logo.
        /// </summary>
        [HttpGet("providericon"), ResponseCache(Duration = 24 * 60 * 60)]
        public IActionResult GetProviderIcon([FromServices] SOLLAVEX.Configuration.Templates.ITemplatesFactory templatesService,
                                [FromQuery, ShortString] string? sessionId,
                                [FromQuery, ShortString, Required] string encodedProvider,
                                [FromQuery] ProviderLogoType type = ProviderLogoType.Icon)
        {
            if (!this.ModelState.IsValid)
            {
                return this.BadRequest(this.ModelState);
            }

            if (string.IsNullOrWhiteSpace(sessionId))
            {
                sessionId = this.HttpContext.GetSessionIdFromContext(true);
            }

            var client = HttpClientFactory.GetClient(sessionId);
            if (client == null)
            {
                return this.StatusCode(StatusCodes.Status401Unauthorized);
            }
            // Shouldn't doing this for every provider that is using this call, but Templates are in memory
            // so no one should really care really. Caller is client with token, so we can be assured
            // that this doesn't allow open phising
            var template = templatesService.GetTrunkTemplateByMessagingProvider(encodedProvider);
            if (template != null)
            {
                if (type == ProviderLogoType.Logo)
                {
                    if (!string.IsNullOrEmpty(template.Logo))
                    {
                        // The path joins the template folder, the template's own folder and the
                        // image name; if that file is missing, GetPicture gives 404.
                        return GetPicture(Path.Combine(templatesService.TemplateFolder, template.Folder, template.Logo));
                    }
                }
                return GetPicture(Path.Combine(templatesService.TemplateFolder, template.Folder, template.Picture));
            }

            return this.NotFound();
        }

        /// <summary>
        /// Opens the file read-only and lets FileStreamResult stream and dispose it; MimeKit picks
        /// the content type from the file extension.
        /// </summary>
        private IActionResult GetPicture(string path)
        {
            if (!System.IO.File.Exists(path))
            {
                return this.NotFound();
            }
            return new FileStreamResult(new FileStream(path, FileMode.Open, FileAccess.Read), MimeKit.MimeTypes.GetMimeType(path));
        }

        /// <summary>
        /// Wraps the download name in double quotes only when some User-Agent value contains
        /// facebook, matched with case; for such an agent rec.wav becomes "rec.wav", and all other
        /// agents get the bare name.
        /// </summary>
        private string FixQuoteIssue(string fileName)
        {
            var ua = this.HttpContext.Request.Headers.UserAgent;
            if (!ua.Any(x => x?.Contains("facebook") ?? false))
            {
                return fileName;
            }
            return $"\"{fileName}\"";
        }

        /// <summary>
        /// HEAD twin of Download; it sends a one-year public cache header and validates the
        /// model before delegating.
        /// </summary>
        [HttpHead("downloadchatfile/{token}"), EnableCors("MyPhoneCors"), ResponseCache(Duration = 365 * 24 * 60 * 60, Location = ResponseCacheLocation.Any)]
        public Task<IActionResult> DownloadHead([FromRoute, Required] string token, [FromQuery] string? sessionId, [FromServices] Func<RemoteStorageSubsystem, IRemoteStorageService> remoteStorageServiceFactory)
        {
            if (!this.ModelState.IsValid)
            {
                return Task.FromResult<IActionResult>(BadRequest(this.ModelState));
            }
            return Download(token, sessionId, remoteStorageServiceFactory);
        }

        /// <summary>
        /// Serves a chat attachment or its preview by token. A token ending in .preview asks for
        /// the preview image, and the token without its extension is the file lookup key. Protected
        /// files need a session for the full file but not for the preview, and files still awaiting
        /// their upload answer 102. Full files come from local disk or, once archived, from the
        /// chat remote storage.
        /// </summary>
        [HttpGet("downloadchatfile/{token}"), EnableCors("MyPhoneCors"), ResponseCache(Duration = 365 * 24 * 60 * 60, Location = ResponseCacheLocation.Client)]
        public async Task<IActionResult> Download([FromRoute, Required] string token, [FromQuery] string? sessionId, [FromServices] Func<RemoteStorageSubsystem, IRemoteStorageService> remoteStorageServiceFactory)
        {
            if (!this.ModelState.IsValid)
            {
                return this.BadRequest(this.ModelState);
            }

            var dryRun = this.Request.Method == HttpMethods.Head;

            try
            {
                // For abc.preview the lookup uses abc with preview on; for abc.pdf it uses abc
                // with preview off, so any other extension is ignored.
                var ext = Path.GetExtension(token);
                var fileName = Path.GetFileNameWithoutExtension(token);
                var preview = false;
                if (ext.Equals(".preview", StringComparison.OrdinalIgnoreCase))
                {
                    preview = true;
                }
                var file = await ChatFilesManager.GetFileByToken(fileName);
                if (file == null)
                {
                    return this.NotFound();
                }
                if (file.IsProtected && !preview)
                {
                    if (string.IsNullOrWhiteSpace(sessionId))
                    {
                        sessionId = this.HttpContext.GetSessionIdFromContext(true);
                    }
                    // Any session id that resolves to a client is accepted here.
                    var client = HttpClientFactory.GetClient(sessionId);
                    if (client == null)
                    {
                        return this.StatusCode(StatusCodes.Status401Unauthorized);
                    }
                }

                if (file.CanUpload)
                {
                    return this.StatusCode(102); // valid file, but can't download unless "Part 2" is performed
                }

                if (!preview)
                {
                    if (dryRun)
                    {
                        // HEAD succeeds if the local file exists or the file is already archived.
                        // Otherwise the state is refreshed once and archive is checked again
                        // before falling through to the preview check.
                        if (System.IO.File.Exists(file.InternalFilePath) || file.IsArchived)
                        {
                            return this.NoContent();
                        }

                        await file.Refresh();
                        if (file.IsArchived)
                        {
                            return this.NoContent();
                        }
                    }
                    else
                    {
                        // The content type comes from the extension of the public file name; an
                        // unknown one is sent as application/octet-stream.
                        if (!MimeMapping.TryGetContentType(file.PublicFileName, out var contentType))
                        {
                            contentType = "application/octet-stream";
                        }
                        logger.LogInformation("Download file `{Name}`, contentType={ContentType}", file.PublicFileName, contentType);
                        var src = file.InternalFilePath;

                        // The local copy wins when it exists, so an archived file still on disk is
                        // served from disk.
                        if (System.IO.File.Exists(src))
                        {
                            return this.PhysicalFile(src, contentType, FixQuoteIssue(file.PublicFileName));
                        }

                        // Rereads the file state before deciding on remote storage, but only when
                        // the cached state says the file is not archived.
                        if (!file.IsArchived)
                        {
                            await file.Refresh();
                        }

                        // this logic is split b/c of the initial download, if the file was big
                        // it may have not been uploaded in archive status already
                        if (file.IsArchived)
                        {
                            // Archived files are read from the chat remote storage root folder by
                            // internal name; storage that is missing or not configured gives 404.
                            var storage = remoteStorageServiceFactory(RemoteStorageSubsystem.CHAT);
                            if (storage == null || !storage.IsConfigured())
                            {
                                return this.NotFound();
                            }
                            var folder = await storage.OpenFolderAsync(null);
                            if (folder == null)
                            {
                                return this.NotFound();
                            }
                            var item = folder.OpenFile(file.InternalFileName);
                            return this.File(item.GetStream(null), contentType, FixQuoteIssue(file.PublicFileName));
                        }
                    }
                }

                // Reached for preview requests, and also for full requests whose file is neither
                // on disk nor archived, so such a full request can receive the preview image.
                if (file.HasPreview)
                {
                    // The preview sits next to the stored file with .preview appended and is
                    // always sent as JPEG.
                    var preview_file = file.InternalFilePath + ".preview";
                    if (System.IO.File.Exists(preview_file))
                    {
                        return dryRun ? this.NoContent() : this.PhysicalFile(preview_file, "image/jpeg");
                    }
                }

                return this.NotFound();
            }
            catch (Exception ex)
            {
                // Any other failure is logged only at trace level and returned as 500 without
                // detail.
                logger.LogTrace(ex, "downloadchatfile");
                return this.StatusCode(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Second step of a chat file transfer: streams the request body into the file reserved
        /// under the token. Only the session that sent the file may upload, and only while the file
        /// still accepts an upload. The checks run in order and give 413, 401, 404, 405, then 401
        /// for a different sender.
        /// </summary>
        [HttpPost("uploadchatfile/{token}"), EnableCors("MyPhoneCors")]
        public async Task<IActionResult> Upload([FromRoute, Required] string token)
        {
            if (!this.ModelState.IsValid)
            {
                return this.BadRequest(this.ModelState);
            }

            try
            {
                // A declared length over MaxChatFileSize is refused before the body is read. A
                // body without Content-Length skips this check and is passed to GetStreamForUpload
                // with a null length.
                if (this.Request.ContentLength.HasValue)
                {
                    if ((ulong)this.Request.ContentLength.Value > ChatFilesManager.MaxChatFileSize)
                    {
                        return this.StatusCode(StatusCodes.Status413PayloadTooLarge);
                    }
                }

                var sessionId = this.HttpContext.GetSessionIdFromContext(true);
                if (sessionId == null)
                {
                    return this.StatusCode(StatusCodes.Status401Unauthorized);
                }

                var file = await ChatFilesManager.GetFileByToken(token);
                if (file == null)
                {
                    return this.StatusCode(StatusCodes.Status404NotFound);
                }

                if (!file.CanUpload)
                {
                    return this.StatusCode(StatusCodes.Status405MethodNotAllowed);
                }

                if (file.SenderSessionId != sessionId)
                {
                    return this.StatusCode(StatusCodes.Status401Unauthorized);
                }

                try
                {
                    var src = this.Request.Body;
                    // The destination stream is closed before FinishUpload(true) runs.
                    using (var dest = file.GetStreamForUpload(this.Request.ContentLength))
                    {
                        await src.CopyToAsync(dest);
                    }

                    file.FinishUpload(true);
                    return this.StatusCode(StatusCodes.Status200OK);
                }
                catch
                {
                    // A failed copy marks the upload unsuccessful and rethrows, and the outer
                    // catch turns that into 500.
                    file.FinishUpload(false);
                    throw;
                }
            }
            catch (Exception ex)
            {
                logger.LogTrace(ex, "uploadchatfile");
                return this.StatusCode(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Returns the live chat configuration for a route, throttled like C2cInfo, with enum
        /// values written as names instead of numbers.
        /// </summary>
        [HttpGet("config/{route}"), EnableCors("MyPhoneCors"), TypeFilter(typeof(ThrottleFilterAttribute), Arguments = [typeof(C2cThrottlerPolicy)])]
        public IActionResult GetC2cConfiguration([FromRoute, Required] string route, [FromServices] ILiveChatConfigurationService configService)
        {
            if (string.IsNullOrEmpty(route))
            {
                return NotFound();
            }

            var config = configService.ConfigurationFactory(route);
            if (config == null)
            {
                return NotFound();
            }

            // New options are built on each request; JsonStringEnumConverter makes an enum value
            // such as 1 come out as its member name.
            var options = new JsonSerializerOptions();
            options.Converters.Add(new JsonStringEnumConverter());
            return new JsonResult(config, options);
        }
    }
}
