/*
 * Builds and sends call, missed-call and chat notifications to every registered push device of an
 * extension. SendPushToExtension reads the extension's S_PUSH statistics records and creates a
 * PushTask for each one. Run then starts the sender that matches the record's delivery type, and
 * WhenAll awaits those senders and deletes records that the services reported as gone. Service
 * tokens are fetched from the ERP links and stored as phone-system parameters with an expiry time.
 * Two semaphores serialize token refreshes and the rebuilding of the shared default FirebaseApp.
 * SendCallEndPush reuses the tasks returned by SendCallStartPush to send the matching call-ended
 * notification.
 */
using ExtensionUtils;
using FirebaseAdmin;
using FirebaseAdmin.Messaging;
using GenericUtilsNet;
using Google.Apis.Auth.OAuth2;
using LoggerNet;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using WebPush;

namespace _BRIVOLIA.Push
{
    class PushTransport : IPushTransport, IDisposable
    {
        // VAPID PUSHes doesn't guarantee delivery on Android in time if almost equal to incoming call's PUSH expire time
        // also set on Cordova side (utils.js, utils.PUSH_START_CALL_DELTA_TTL_SEC)
        const int VapidStartCallExpireSec = 15;
        // Actually this time unit has no effect on Apple's iOS
        // a PUSH object will be delivered immediately if possible, otherwise it will be stored for maximum defined time
        const int NotImmediateNotification = 24 * 3600; //1 day
        /// <summary>
        /// The phone system is the store for all tunable parameters, cached tokens and push
        /// subscription records, so nearly every method reads or writes through this field.
        /// </summary>
        readonly ILogger logger;
        readonly IPhoneSystem _phoneSystem;
        readonly string _facilityId;
	// Firebase app must be recreated when we have fresh FCM token.
	// We cannot get it at once, but get it in TryPushAndroidFcmV1 when 401 error is obtained.
	// After that we should get new token from ERP, initialize FirebaseApp and send push in the second time
        FirebaseApp _firebaseApp;
        /// <summary>
        /// Guards _firebaseApp: every read-and-recreate of the app happens while holding this
        /// semaphore, including in Dispose.
        /// </summary>
        readonly SemaphoreSlim _firebaseLock = new SemaphoreSlim(1);
        readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Shared by all instances; its handler is used only by the APNS path taken when
        /// APNS_VERSION is not "1".
        /// </summary>
        static readonly PushHttpHandlerFactory pushHttpHandlerFactory = new PushHttpHandlerFactory();
        /// <summary>
        /// Created on the first "H" push only, so instances that never send through that service
        /// never build it.
        /// </summary>
        readonly Lazy<PushHms> _pushHms;
        readonly bool ImageAllowed;
        /// <summary>
        /// Serializes ERP requests for the APNS token so concurrent Apple pushes that all see a
        /// stale token trigger a single fetch.
        /// </summary>
        readonly SemaphoreSlim _apnsTokenLock = new SemaphoreSlim(1);

        /// <summary>
        /// Only stores dependencies and reads one parameter; tokens and the FirebaseApp are
        /// obtained lazily on the first push of each kind.
        /// </summary>
        public PushTransport(ILogger<PushTransport> logger, IPhoneSystem ps, QuareZa.ILicenseService licenseService, IHttpClientFactory httpFactory)
        {
            this.logger = logger;
            _phoneSystem = ps;
            _facilityId = licenseService.FacilityId;
            _httpClientFactory = httpFactory;
            // The ERP token fetcher is passed as a delegate so PushHms stores its token through
            // the same parameter-based cache as APNS and FCM.
            _pushHms = new Lazy<PushHms>(() => new PushHms(logger, httpFactory, ps, GetTokenFromERP));
            // Read once here, so changing PUSH_INCLUDE_IMAGE takes effect only for a new instance;
            // a missing parameter counts as "1" and allows images.
            ImageAllowed = (_phoneSystem.GetParameterValue("PUSH_INCLUDE_IMAGE") ?? "1") == "1";
        }

        /// <summary>
        /// Starts sending and stores the running task in push.Task without awaiting it; the caller
        /// awaits the tasks later through WhenAll.
        /// </summary>
        public void Run(PushTask push)
        {
            // Keeps a message that was already set, which lets SendCallEndPush put in its
            // rewritten payload before calling Run again.
            push.Message ??= push.BuildMessage();
            // The Apple variants filter by event. "I" sends everything over the VoIP topic,
            // immediately only for call start or end. "IV" sends only call starts. "IS" sends only
            // non-call messages on the plain topic. "IC" sends chat, delete and call-start
            // messages on the plain topic.
            switch (push.Type)
            {
                case "H":
                    logger.LogInformation("H: Sending PUSH to extension {ExtNumber} device {DeviceName}", push.ExtNumber, push.DeviceName);
                    push.Task = _pushHms.Value.PushAndroidHcm(push);
                    return;
                case "A":
                    logger.LogInformation("A: Sending PUSH to extension {ExtNumber} device {DeviceName}", push.ExtNumber, push.DeviceName);
                    // we cannot use `Task.Run` here since it may create causing deadlocks
                    push.Task = PushAndroidFcm(push);
                    return;
                case "I":
                    logger.LogInformation("I: Sending PUSH to extension {ExtNumber} device {DeviceName}", push.ExtNumber, push.DeviceName);
                    // The VoIP topic is always used here; the expiration is immediate only for
                    // call start or end, while chat or missed-call pushes get a one-day
                    // expiration.
                    push.Task = PushAppleStandard(push, true, push.IsStartCall || push.IsEndCall);
                    return;
                case "IV":
                    // On a call-end rerun IsStartCall is false, so an "IV" device falls through to
                    // the completed task below and gets no call-ended push.
                    if (push.IsStartCall)
                    {
                        logger.LogInformation("IV: Sending PUSH to extension {ExtNumber} device {DeviceName}", push.ExtNumber, push.DeviceName);
                        push.Task = PushAppleStandard(push, true, true);
                        return;
                    }
                    break;

                case "IS":
                    // Call start and call end are skipped here because those events go to the same
                    // phone through its VoIP registration.
                    if (!push.IsStartCall && !push.IsEndCall)
                    {
                        logger.LogInformation("IS: Sending PUSH to extension {ExtNumber} device {DeviceName}", push.ExtNumber, push.DeviceName);
                        push.Task = PushAppleStandard(push, false, false);
                        return;
                    }
                    break;

                case "IC":
                    // `chat` PUSH are also sent via "I"
                    if (push.MessageType == MessageTypes.Chat || push.MessageType == MessageTypes.Delete || push.IsStartCall)
                    {
                        logger.LogInformation("IC: Sending {Type} PUSH to extension {ExtNumber} device {DeviceName}", push.MessageType, push.ExtNumber, push.DeviceName);
                        push.Task = PushAppleStandard(push, false, false);
                        return;
                    }
                    break;

                // Browser subscriptions get a full JSON notification object instead of the app
                // fragment; see the V branches of the Send methods.
                case "V":
                    logger.LogInformation("Sending VAPID PUSH to extension {ExtNumber} device {DeviceName}", push.ExtNumber, push.DeviceName);
                    push.Task = PushVapid(push);
                    return;
            }
            // Filtered or unknown delivery types get a completed task with the value true, so
            // WhenAll never meets a null task and nothing is marked for deletion.
            push.Task = Task.FromResult(true);
        }
        /// <summary>
        /// Looks up a per-service, per-message-type override named like PRIORITY_APNS_CHAT or
        /// PRIORITY_FCMV1_CALL, built from the enum name in upper case. If that parameter is
        /// missing, the priority passed to SendPushToExtension is used.
        /// </summary>
        string GetPriority(PushTask pushTask, string system)
        {
            return _phoneSystem.GetParameterValue("PRIORITY_" + system.ToUpperInvariant() + "_" + pushTask.MessageType.ToString().ToUpperInvariant()) ?? pushTask.Priority;
        }
        /// <summary>
        /// Returns false instead of throwing on every failure. Only a 410 Gone answer sets Deleted,
        /// which makes WhenAll remove the subscription.
        /// </summary>
        async Task<bool> PushVapid(PushTask pushTask)
        {
            try
            {
                // For V records, SendPushToExtension fills DataForApp with the record's options
                // value; without it no subscription can be built.
                var p256dh = pushTask.DataForApp?.Value;
                if (p256dh == null)
                {
                    return false;
                }
                var subscription = new PushSubscription(pushTask.Instance, pushTask.Device, p256dh);
                // The with expression below changes only the local copy, so the start-call
                // expiration does not carry over to later pushes.
                var vapidDetails = _phoneSystem.GetVapidDetais();
                using (var hc = _httpClientFactory.CreateClient())
                using (var webPushClient = new WebPushClient(hc))
                {
                    if (pushTask.IsStartCall)
                    {
                        // VAPID PUSHes doesn't guarantee delivery in time if almost equal to incoming call's PUSH expire time
                        vapidDetails = vapidDetails with { Expiration = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + VapidStartCallExpireSec };
                    }
                    // The message is the serialized notification JSON built by the V branch of the
                    // caller's data callback.
                    await webPushClient.SendNotificationAsync(subscription, pushTask.Message, vapidDetails);
                    return true;
                }
            }
            catch (WebPushException ex)
            {
                // Any other WebPush failure status is only logged, and the subscription is kept.
                Log.Exception(ex);
                // SubscriptionGone
                pushTask.Deleted = ex.HttpResponseMessage.StatusCode == HttpStatusCode.Gone;
                return false;
            }
            catch (Exception ex)
            {
                // Covers failures before sending too, such as building the subscription or reading
                // the VAPID details.
                Log.Exception(ex);
                return false;
            }
        }
        /// <summary>
        /// At most three ERP requests per fetch, two seconds apart, and only for 5xx answers.
        /// </summary>
        const int ErpRetryCount = 3;
        const int ErpRetryDelayMs = 2000;
        /// <summary>
        /// A stored token counts as expired 3590 seconds after it was fetched, ten seconds short of
        /// an hour, so it is refreshed slightly before that.
        /// </summary>
        const int TokenValidForSeconds = 3590;
        /// <summary>
        /// Returns (token, null) on success or (null, last status name) on failure. The token and
        /// its expiry are saved as "&lt;name&gt;_TOKEN" and "&lt;name&gt;_TOKEN_EXPIRED_AT"
        /// parameters, which the *TokenIsExpired checks read back. Network exceptions from GetAsync
        /// are not caught here and reach the caller.
        /// </summary>
        async Task<(string Token, string ErrorCode)> DoGetTokenFromERP(string link, string paramName)
        {
            string error = null;
            using var hc = _httpClientFactory.CreateClient();
            for (int i = 0; i < ErpRetryCount; i++)
            {
                using var resp = await hc.GetAsync(link);
                // Any status other than 200, including other 2xx codes, counts as a failure.
                if (resp.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    // A reply without a "token" field yields an empty string, which is stored and
                    // returned as success; the expiry checks treat an empty token as expired.
                    var token = JObject.Parse(await resp.Content.ReadAsStringAsync())["token"]?.ToString() ?? "";
                    _phoneSystem.SetParameter(paramName + "_TOKEN", token);
                    // The expiry is written with the invariant culture so that the TryParse calls
                    // in the expiry checks read it back the same way.
                    _phoneSystem.SetParameter(paramName + "_TOKEN_EXPIRED_AT", DateTimeOffset.UtcNow.AddSeconds(TokenValidForSeconds).ToString(CultureInfo.InvariantCulture));
                    logger.LogInformation("New `{Name}` token was successfully received", paramName);
                    return (token, null);
                }
                error = resp.StatusCode.ToString();
                // Three 503 answers in a row cause two 2-second waits and then return (null,
                // "ServiceUnavailable"). A 4xx answer stops at once without retrying.
                if (resp.StatusCode >= HttpStatusCode.InternalServerError && i < ErpRetryCount - 1)
                {
                    Log.Error($"ERP returns {error}. Will retry in {ErpRetryDelayMs} ms");
                    await Task.Delay(ErpRetryDelayMs);
                }
                else
                {
                    break;
                }
            }
            return (null, error);
        }
        /// <summary>
        /// A "&lt;type&gt;_ERP_LINK" parameter overrides the built-in link. In either case {0} is
        /// filled with the facility id from the license service.
        /// </summary>
        string GetErpLink(string type, string defaultLink)
        {
            return string.Format(_phoneSystem.GetParameterValue(type + "_ERP_LINK") ?? defaultLink, _facilityId);
        }
        /// <summary>
        /// Shared by the APNS and FCM fetchers and handed to PushHms, so all three keep their
        /// tokens in parameters named after the type.
        /// </summary>
        Task<(string Token, string ErrorCode)> GetTokenFromERP(string type, string defaultLink)
        {
            return DoGetTokenFromERP(GetErpLink(type, defaultLink), type);
        }
        /// <summary>
        /// A token is expired when it is empty, when the stored expiry is missing or unparsable, or
        /// when that time has passed.
        /// </summary>
        bool ApnsTokenIsExpired(string token)
        {
            return string.IsNullOrEmpty(token) ||
                !DateTimeOffset.TryParse(_phoneSystem.GetParameterValue("APNS_TOKEN_EXPIRED_AT"), CultureInfo.InvariantCulture, out var expiredAt) ||
                DateTimeOffset.UtcNow > expiredAt;
        }
        /// <summary>
        /// Returns the cached APNS token unless it is stale or a refresh is forced. Refreshing uses
        /// double-checked locking: the parameter is read again inside the lock, and a different,
        /// still-valid token written by a concurrent caller is reused instead of fetching again.
        /// </summary>
        async Task<string> GetApnsToken(bool forceRefresh)
        {
            var token = _phoneSystem.GetParameterValue("APNS_TOKEN") ?? "";
            if (forceRefresh || ApnsTokenIsExpired(token))
            {
                logger.LogInformation("New APNS token will be requested");
                // Checked before taking the lock, so a missing facility id fails at once without
                // blocking other senders.
                if (string.IsNullOrEmpty(_facilityId))
                {
                    throw new Exception("Cannot send APNS PUSH without FACILITYID specified");
                }
                await _apnsTokenLock.WaitAsync();
                try
                {
                    var newToken = _phoneSystem.GetParameterValue("APNS_TOKEN") ?? "";
                    // On a forced refresh after a 403, the stored token usually still equals the
                    // rejected one, so this check fails and a new token is fetched.
                    if (newToken != token && !ApnsTokenIsExpired(newToken))
                    {
                        return newToken;
                    }
                    var (gotToken, errCode) = await GetTokenFromERP("APNS", "https://push-tokens.example/apple-token?facilityId={0}");
                    if (gotToken != null)
                    {
                        return gotToken;
                    }
                    // The exception reaches PushAppleStandard, which reports it as event 50020 and
                    // returns false.
                    throw new Exception("ERP didn't provide a token. Error code: " + errCode);
                }
                finally
                {
                    _apnsTokenLock.Release();
                }
            }
            return token;
        }
        /// <summary>
        /// Same rule as ApnsTokenIsExpired, applied to FCM_TOKEN_EXPIRED_AT.
        /// </summary>
        bool FcmTokenIsExpired(string token)
        {
            return string.IsNullOrEmpty(token) ||
                !DateTimeOffset.TryParse(_phoneSystem.GetParameterValue("FCM_TOKEN_EXPIRED_AT"), CultureInfo.InvariantCulture, out var expiredAt) ||
                DateTimeOffset.UtcNow > expiredAt;
        }
        /// <summary>
        /// Unlike GetApnsToken, this always fetches and takes no lock itself; callers hold
        /// _firebaseLock while they call it.
        /// </summary>
        async Task<string> GetFcmToken()
        {
            logger.LogInformation("New FCM token will be requested");
            if (string.IsNullOrEmpty(_facilityId))
            {
                throw new Exception("Cannot send FCM PUSH without FACILITYID specified");
            }
            var (gotToken, errCode) = await GetTokenFromERP("FCM", "https://push-tokens.example/google-token?facilityId={0}");
            if (gotToken != null)
            {
                return gotToken;
            }
            throw new Exception("ERP didn't provide a token. Error code: " + errCode);
        }
        /// <summary>
        /// Returns whether FCM accepted the message. It rebuilds the default FirebaseApp whenever
        /// the cached token is stale or no app exists yet. After an Unauthorized answer it fetches
        /// a new token, rebuilds the app and retries exactly once; if the retry is also rejected it
        /// throws.
        /// </summary>
        async Task<bool> PushAndroidFcmV1(PushTask pushTask)
        {
            if (pushTask.Message == null)
            {
                return false;
            }
            // FCM data messages carry only string values, so the app payload's top-level JSON
            // fields are turned into a string dictionary.
            var data = (JObject.Parse(pushTask.Message) as JToken).ToObject<Dictionary<string, string>>();
            // A time to live of 0 for call start or end means that FCM drops the message when it
            // cannot deliver it at once; other messages may wait up to one day.
            int expires = NotImmediateNotification;
            if (pushTask.IsStartCall || pushTask.IsEndCall)
            {
                expires = 0;
            }
            var prio = GetPriority(pushTask, "FCMV1");
            var message = new FirebaseAdmin.Messaging.Message()
            {
                Data = data,
                Token = pushTask.Device,
                Android = new AndroidConfig
                {
                    Priority = prio == "high" ? FirebaseAdmin.Messaging.Priority.High : FirebaseAdmin.Messaging.Priority.Normal,
                    TimeToLive = TimeSpan.FromSeconds(expires)
                }
            };
            // Starts as (not sent, needs refresh). If the token is still stale after fetching, the
            // first send is skipped and control goes straight to the refresh path below.
            var rez = (false, true);
            await _firebaseLock.WaitAsync();
            FirebaseApp curFirebaseApp;
            bool tokenIsExpired;
            try
            {
                var firebaseToken = _phoneSystem.GetParameterValue("FCM_TOKEN") ?? "";
                tokenIsExpired = FcmTokenIsExpired(firebaseToken);
                if (tokenIsExpired || _firebaseApp == null)
                {
                    if (tokenIsExpired)
                    {
                        firebaseToken = await GetFcmToken();
                        // The expiry is checked again because the ERP may return an empty token,
                        // which still counts as expired.
                        tokenIsExpired = FcmTokenIsExpired(firebaseToken);
                    }
                    // The app is created without a name, so it becomes the default app that
                    // FirebaseMessaging.DefaultInstance uses. The old default app has to be
                    // deleted before another one can be created.
                    _firebaseApp?.Delete();
                    _firebaseApp = FirebaseApp.Create(new AppOptions
                    {
                        Credential = GoogleCredential.FromAccessToken(firebaseToken),
                        ProjectId = "YOUR_FIREBASE_PROJECT_ID",
                        HttpClientFactory = new FcmHttpClientFactory(_phoneSystem)
                    });
                }
                // Saved so that the refresh path can tell whether another caller has replaced the
                // app since then.
                curFirebaseApp = _firebaseApp; //save current FirebaseApp to compare with the actual instance later
            }
            finally
            {
                _firebaseLock.Release();
            }
            if (!tokenIsExpired)
            {
                rez = await TryPushAndroidFcmV1(pushTask, message);
            }
            // Reached either when FCM answered Unauthorized or when no valid token could be
            // obtained above.
            if (rez.Item2) //token should be refreshed
            {
                Log.Trace("FCM token should be refreshed");
                await _firebaseLock.WaitAsync();
                try
                {
                    // Check that FirebaseApp wasn't recreated by another thread (e.g. during awaited GetFcmToken())
                    if (ReferenceEquals(_firebaseApp, curFirebaseApp))
                    {
                        // Skipped when another caller has already rebuilt the app; that newer app
                        // is then used for the retry as it is.
                        _firebaseApp.Delete();
                        _firebaseApp = FirebaseApp.Create(new AppOptions
                        {
                            Credential = GoogleCredential.FromAccessToken(await GetFcmToken()),
                            ProjectId = "YOUR_FIREBASE_PROJECT_ID",
                            HttpClientFactory = new FcmHttpClientFactory(_phoneSystem)
                        });
                    }
                }
                finally
                {
                    _firebaseLock.Release();
                }
                rez = await TryPushAndroidFcmV1(pushTask, message);
                if (rez.Item2) //token is still invalid
                {
                    // Caught by PushAndroidFcm, which reports it as event 50020.
                    throw new Exception("After token refresh PUSH still doesn't work");
                }
                Log.Trace("FCM token has been successfully refreshed");
            }
            return rez.Item1;
        }
        /// <summary>
        /// Returns (sent, needs token refresh). A 404 marks the device for deletion and reports
        /// event 50021. A 401 asks the caller to refresh the token. Cancellation counts as handled,
        /// so no retry follows.
        /// </summary>
        async Task<(bool ok, bool retry)> TryPushAndroidFcmV1(PushTask pushTask, FirebaseAdmin.Messaging.Message message)
        {
            try
            {
                // Always sends through the current default app, which PushAndroidFcmV1 has just
                // created or checked.
                var res = await FirebaseMessaging.DefaultInstance.SendAsync(message);
                logger.LogInformation("Response from FCM: {Response}", res);
                return (true, false);
            }
            catch (FirebaseException ex)
            {
                logger.LogInformation("FCM returns {StatusCode}: {Response}", ex.HttpResponse.StatusCode, ex.HttpResponse.ReasonPhrase);
                if (ex.HttpResponse.StatusCode == HttpStatusCode.NotFound) //404
                {
                    var primaryGroup = _phoneSystem.GetPrimaryGroupNumber(pushTask.ExtNumber);
                    _phoneSystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Error, "System Manager", 50021, primaryGroup, new[]
                        {
                            "FCM",
                            pushTask.DeviceName ?? "",
                            pushTask.ExtNumber ?? "",
                            $"{ex.HttpResponse.StatusCode}: {ex.HttpResponse.ReasonPhrase}",
                            "https://firebase.google.com/docs/reference/fcm/rest/v1/ErrorCode"
                        }, false);
                    // WhenAll removes the S_PUSH record of an unregistered device after all tasks
                    // finish.
                    pushTask.Deleted = true;
                }
                else if (ex.HttpResponse.StatusCode == HttpStatusCode.Unauthorized)
                {
                    logger.LogWarning("Got Unauthorized from FCM (token is expired?)");
                    return (false, true);
                }
                return (false, false);
            }
            catch (TaskCanceledException)
            {
                // Reported as sent so that PushAndroidFcmV1 does not start a token refresh for a
                // cancelled request.
                logger.LogWarning("FCMV1: push was cancelled");
                return (true, false);
            }
            catch (Exception ex)
            {
                // Any other failure, including a non-Firebase exception, returns (false, false),
                // which means no token refresh.
                Log.Exception(ex);
                return (false, false);
            }
        }
        /// <summary>
        /// Wraps the FCM send so that every exception becomes a false result: cancellations are
        /// only logged, and other errors are also reported as event 50020.
        /// </summary>
        async Task<bool> PushAndroidFcm(PushTask pushTask)
        {
            try
            {
                return await PushAndroidFcmV1(pushTask);
            }
            catch (TaskCanceledException)
            {
                // TaskCanceledException derives from OperationCanceledException, so it is caught
                // here first; both handlers do the same thing.
                logger.LogInformation("Sending PUSH is cancelled. Device={Device}, Message={Message}", pushTask.Device, pushTask.Message);
            }
            catch (OperationCanceledException)
            {
                logger.LogInformation("Sending PUSH is cancelled. Device={Device}, Message={Message}", pushTask.Device, pushTask.Message);
            }
            catch (Exception ex50020)
            {
                Log.Exception(ex50020);
                var primaryGroup = _phoneSystem.GetPrimaryGroupNumber(pushTask.ExtNumber);
                _phoneSystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Error, "System Manager", 50020, primaryGroup, new[] { "FCM", pushTask.DeviceName ?? "", pushTask.ExtNumber ?? "", ex50020.ToString() }, false);
            }
            return false;
        }
        /// <summary>
        /// Sends once with the cached token. Only a 403 Forbidden answer triggers a forced token
        /// refresh and one more attempt. Every other non-200 answer, or a failed retry, is reported
        /// as event 50021 and returns false.
        /// </summary>
        async Task<bool> PushAppleStandardV1(PushTask pushTask, string topic, string devToken, int expiry)
        {
            // Apple may return 403 if JWT is expired (in APNS_TOKEN_EXPIRED_AT) for some reason
            // https://developer.apple.com/documentation/usernotifications/establishing_a_token-based_connection_to_apns
            var apnsToken = await GetApnsToken(false);
            // Deleted has already been set from this answer's status by TryPushAppleStandardV1.
            var (statusCode, errStr) = await TryPushAppleStandardV1(apnsToken, pushTask, topic, devToken, expiry);
            if (statusCode == HttpStatusCode.OK)
            {
                return true;
            }
            if (statusCode == HttpStatusCode.Forbidden)
            {
                apnsToken = await GetApnsToken(true);
                (statusCode, errStr) = await TryPushAppleStandardV1(apnsToken, pushTask, topic, devToken, expiry);
                if (statusCode == HttpStatusCode.OK)
                {
                    return true;
                }
            }
            var primaryGroup = _phoneSystem.GetPrimaryGroupNumber(pushTask.ExtNumber);
            _phoneSystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Error, "System Manager", 50021, primaryGroup, new[] { "APNS", pushTask.DeviceName ?? "", pushTask.ExtNumber ?? "", errStr, "https://developer.apple.com/documentation/usernotifications/setting_up_a_remote_notification_server/handling_notification_responses_from_apns" }, false);
            return false;
        }
        /// <summary>
        /// Reads APNS_PUSH_TIMEOUT in seconds, with a lower limit of 100. "30" gives 100, "150"
        /// gives 150, and a missing or unparsable value gives 100.
        /// </summary>
        TimeSpan GetApnsTimeout()
        {
            // APNS can take a lot of time, on 24.02.2022 about 50-100sec:
            // without "apns-expiration" it throws exception on .NET side after ~100 sec
            // without "timeout" it throws exception on .NET side after ~50 sec
            // with "apns-expiration" =< current time it doesn't throw anything but Apple will return "410 Gone" error
            int timeout = int.TryParse(_phoneSystem.GetParameterValue("APNS_PUSH_TIMEOUT") ?? "100", out var v) ? v : 100;
            if (timeout < 100)
            {
                timeout = 100;
            }
            return TimeSpan.FromSeconds(timeout);
        }
        /// <summary>
        /// Sends one HTTP/2 POST to the APNS device path and returns its status together with a
        /// loggable "Status: n, Reason: body" string. It marks the task Deleted on 410 Gone or 400
        /// Bad Request. Network errors and timeouts are thrown to the caller.
        /// </summary>
        async Task<(HttpStatusCode, string)> TryPushAppleStandardV1(string bearer, PushTask pushTask, string topic, string devToken, int expiry)
        {
            using var httpClient = _httpClientFactory.CreateClient();
            // Must be set before the first request, because HttpClient does not allow changing
            // Timeout after sending has started.
            httpClient.Timeout = GetApnsTimeout();
            // https://apple.github.io/node-apn/
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            // The host and port can be replaced through IOS_APNS_HOST and IOS_APNS_PORT; a missing
            // or unparsable port becomes 443.
            var host = _phoneSystem.GetParameterValue("IOS_APNS_HOST") ?? "api.push.apple.com";
            if (!int.TryParse(_phoneSystem.GetParameterValue("IOS_APNS_PORT"), out var port))
            {
                port = 443;
            }
            // The configured priority "high" maps to APNS priority 10; any other value maps to 5.
            string apnsPriority = GetPriority(pushTask, "APNS") == "high" ? "10" : "5";
            var uri = new UriBuilder("https", host, port, "3/device/" + devToken);
            using var request = new HttpRequestMessage(HttpMethod.Post, uri.Uri);
            var guid = Guid.NewGuid().ToString("D");
            request.Headers.Add("apns-id", guid);
            if (apnsPriority != null)
            {
                request.Headers.Add("apns-priority", apnsPriority);
            }
            request.Headers.Add("apns-topic", topic);
            // Either 0 or the Unix time in seconds computed by PushAppleStandard.
            request.Headers.Add("apns-expiration", expiry.ToString());
            request.Content = new StringContent(pushTask.Message);
            // APNS serves requests only over HTTP/2, so the request version is raised from the
            // default.
            request.Version = new Version("2.0");
            logger.LogInformation("Sending PUSH to the device {Device} of ext.{Ext}. apns-id={Guid}", pushTask.DeviceName, pushTask.ExtNumber, guid);
            using var response = await httpClient.SendAsync(request);
            var reasonStr = await response.Content.ReadAsStringAsync();
            var rjson = $"Status: {(int)response.StatusCode}, Reason: {reasonStr}";
            logger.LogInformation("Response from APNS for {Guid}: {Response}", guid, rjson);
            pushTask.Deleted = response.StatusCode == HttpStatusCode.Gone || response.StatusCode == HttpStatusCode.BadRequest;
            return (response.StatusCode, rjson);
        }
        /// <summary>
        /// Prepares the shared APNS parameters: topic, hex device token and expiration. It then
        /// sends either through the V1 path or through an inline path on the shared handler. Every
        /// exception is reported as event 50020, and false is returned for every failure.
        /// </summary>
        async Task<bool> PushAppleStandard(PushTask pushTask, bool voip, bool immediate)
        {
            try
            {
                if (pushTask.Message == null)
                {
                    return false;
                }
                //https://developer.apple.com/library/archive/documentation/NetworkingInternet/Conceptual/RemoteNotificationsPG/AppandNotificationOverview.html#//apple_ref/doc/uid/TP40008194-CH2-SW1
                //The default value of apns-expiration is 0 and the server will absolutely try to deliver the notification at most immediately this one time only. 
                //Otherwise, if the expiration value is set, a push could be resent by the Apple Push Notification Service until the time expires. 
                // VoIP PUSHes should be delivered immediately, otherwise they're useless
                string apns_topic = _phoneSystem.GetParameterValue("APNS_TOPIC") ?? "com.brivolia.3cxphone14";
                // VoIP pushes go to the topic with ".voip" appended, for example APNS_TOPIC "x.y"
                // becomes "x.y.voip".
                if (voip)
                {
                    apns_topic += ".voip";
                }

                // The device field stores the token as base64, while APNS expects lowercase hex,
                // so the bytes 0x0A 0xFF become "0aff". An invalid base64 string throws and is
                // reported as event 50020.
                var devToken = string.Concat(Convert.FromBase64String(pushTask.Device).Select(x => x.ToString("x2")));
                // Zero means deliver now or drop. Otherwise the value is the Unix time one day
                // ahead: a current time of 1,700,000,000 seconds gives 1,700,086,400.
                var ticks = 0;
                if (!immediate)
                {
                    var dt = DateTime.UtcNow.AddSeconds(NotImmediateNotification).Subtract(new DateTime(1970, 1, 1, 0, 0, 0));
                    ticks = (Int32)dt.TotalSeconds;
                }
                // A missing APNS_VERSION counts as "1", so the factory-client path with its 403
                // retry is the default.
                if ((_phoneSystem.GetParameterValue("APNS_VERSION") ?? "1") == "1")
                {
                    return await PushAppleStandardV1(pushTask, apns_topic, devToken, ticks);
                }

                var apnsHost = _phoneSystem.GetParameterValue("IOS_APNS_HOST") ?? "api.push.apple.com";
                if (!int.TryParse(_phoneSystem.GetParameterValue("IOS_APNS_PORT"), out var apnsPort))
                {
                    apnsPort = 443;
                }
                string apnsPriority = GetPriority(pushTask, "APNS") == "high" ? "10" : "5";
                // The handler comes from the shared factory and the false argument keeps it open
                // when this client is disposed. This path makes a single attempt with the cached
                // token and has no 403 retry.
                using (var httpClient = new HttpClient(pushHttpHandlerFactory.GetHttpHandler(_phoneSystem), false)
                {
                    Timeout = GetApnsTimeout(),
                    // https://apple.github.io/node-apn/
                    DefaultRequestHeaders =
                    {
                        Authorization = new AuthenticationHeaderValue("Bearer", await GetApnsToken(false)),
                    }
                })
                {
                    var uri = new UriBuilder("https", apnsHost, apnsPort, "3/device/" + devToken);
                    using (var request = new HttpRequestMessage(HttpMethod.Post, uri.Uri))
                    {
                        request.Headers.Add("apns-id", Guid.NewGuid().ToString("D"));
                        if (apnsPriority != null)
                        {
                            request.Headers.Add("apns-priority", apnsPriority);
                        }
                        request.Headers.Add("apns-topic", apns_topic);
                        request.Headers.UserAgent.ParseAdd(StaticVersion.UserAgent);
                        request.Headers.Add("apns-expiration", ticks.ToString());
                        request.Content = new StringContent(pushTask.Message);
                        request.Version = new Version("2.0");
                        using (var result = await httpClient.SendAsync(request))
                        {
                            var reasonStr = await result.Content.ReadAsStringAsync();
                            var rjson = $"Status: {(int)result.StatusCode}, Reason: {reasonStr}";
                            logger.LogInformation("Response from APNS: {Response}", rjson);
                            // Same deletion rule as the V1 path: 410 or 400 marks the device for
                            // removal.
                            pushTask.Deleted = result.StatusCode == HttpStatusCode.Gone || result.StatusCode == HttpStatusCode.BadRequest;
                            if (result.StatusCode == HttpStatusCode.OK)
                            {
                                return true;
                            }
                            var primaryGroup = _phoneSystem.GetPrimaryGroupNumber(pushTask.ExtNumber);
                            _phoneSystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Error, "System Manager", 50021, primaryGroup, new[] { "APNS", pushTask.DeviceName ?? "", pushTask.ExtNumber ?? "", rjson, "https://developer.apple.com/documentation/usernotifications/setting_up_a_remote_notification_server/handling_notification_responses_from_apns" }, false);
                        }
                    }
                }
            }
            catch (Exception ex50020)
            {
                Log.Exception(ex50020);
                var primaryGroup = _phoneSystem.GetPrimaryGroupNumber(pushTask.ExtNumber);
                _phoneSystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Error, "System Manager", 50020, primaryGroup, new[] { "APNS", pushTask.DeviceName ?? "", pushTask.ExtNumber ?? "", ex50020.ToString() }, false);
            }
            return false;
        }
        /// <summary>
        /// Waits for every task and only then removes the S_PUSH records of tasks marked Deleted.
        /// The records are named "&lt;extension&gt;.&lt;device&gt;", the same key
        /// SendPushToExtension reads them from. An exception from any task reaches the caller
        /// before the deletion pass runs.
        /// </summary>
        public async Task WhenAll(IEnumerable<PushTask> lst)
        {
            await Task.WhenAll(lst.Select(x => x.Task));
            foreach (var task in lst.Where(_ => _.Deleted))
            {
                var fullDevName = $"{task.ExtNumber}.{task.Device}";
                logger.LogInformation("Deleting push subscription `{Name}`", fullDevName);
                using var statDev = _phoneSystem.CreateStatistics("S_PUSH", fullDevName);
                statDev.Delete();
            }
        }
        /// <summary>
        /// Backslashes must be doubled first; otherwise the backslashes added for quotes would be
        /// doubled too. For example, say "hi" becomes say \"hi\". Tabs and line feeds become
        /// spaces, while carriage returns, backspaces and form feeds are removed.
        /// </summary>
        static string EscapeForJson(string text)
        {
            // Null text can't appear here, so we shouldn't worry about that
            return text.Replace("\\", "\\\\").
                Replace("\"", "\\\"").
                Replace("\t", " ").
                Replace("\r", "").
                Replace("\n", " "). // multi-lines isn't supported in chat push
                Replace("\b", "").
                Replace("\f", "");
        }
        /// <summary>
        /// Browser devices get a serialized notification built from the raw values, because
        /// JsonConvert escapes them. App devices get a JSON fragment without braces, built from
        /// pre-escaped strings. The badge is the missed-call count.
        /// </summary>
        public Task SendMissedCallPush(MissedPushMessage missed, CancellationToken token = default)
        {
            string callerName = missed.CallerName;
            callerName = EscapeForJson(callerName);
            var escapedCallerId = EscapeForJson(missed.CallerId ?? "");
            // Added to both the fragment and the app data only when images are allowed and the
            // caller has a picture.
            string img = ImageAllowed && !string.IsNullOrEmpty(missed.ImageUrl) ? ",\"image\":\"" + EscapeForJson(missed.ImageUrl) + "\"" : "";
            var sPhonebookLastFirst = missed.PhonebookLastFirst ? "1" : "0";
            // The callback receives the delivery type and a byte budget; a budget of 0 or less
            // leaves the name as it is.
            var lst = SendPushToExtension(missed.ExtNumber, (t, x) =>
            {
                if (t == "V")
                {
                    var callerNameTrimed = x > 0 ? LimitString(missed.CallerName, x) : missed.CallerName;
                    return JsonConvert.SerializeObject(new
                    {
                        notification = new
                        {
                            title = "Missed call",
                            body = missed.CallerId + " " + callerNameTrimed,
                            icon = GetVAPIDImageUrl(missed.ImageUrl),
                            tag = ("call-" + missed.CallId),
                            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                            renotify = true,
                            actions = new[]
                            {
                                new { action = "clear", title = "Clear" }
                            },
                            data = new
                            {
                                call = missed.CallId,
                                onActionClick = new
                                {
                                    @default = new { operation = "navigateLastFocusedOrOpen", url = "./#/call_history/missed" }
                                }
                            }
                        }
                    });
                }
                else
                {
                    var callerNameTrimed = x > 0 ? LimitString(callerName, x) : callerName;
                    // TimeOfCall is formatted as yyyyMMddHHmmss, so 5 seconds past 14:03 reads as
                    // ...140305.
                    return $"\"type\":1,\"missedat\":\"{missed.TimeOfCall:yyyyMMddHHmmss}\",\"callerid\":\"{escapedCallerId}\",\"callername\":\"{callerNameTrimed}\"{img},\"misscnt\":{missed.MissedCount}";
                }
            }, "high", false, "Missed call", "from " + callerName + " " + escapedCallerId, missed.MissedCount, new Lazy<string>($",\"type\":1,\"callerid\":\"{escapedCallerId}\",\"callername\":\"{callerName}\",\"clf\":{sPhonebookLastFirst}{img}"), null, MessageTypes.MissedCall, ",\"mutable-content\":1", token);
            // Unlike the call-start push, this waits for delivery and for the cleanup of dead
            // devices before it completes.
            return WhenAll(lst);
        }
        /// <summary>
        /// Keeps only non-empty image paths that do not start with "http:" or "https:", such as
        /// "/avatar/7.png". Absolute URLs and empty values are replaced by the default user icon.
        /// </summary>
        static string GetVAPIDImageUrl(string imageUrl)
        {
            if (!string.IsNullOrEmpty(imageUrl) && !imageUrl.StartsWith("https:", StringComparison.Ordinal) && !imageUrl.StartsWith("http:", StringComparison.Ordinal))
            {
                return imageUrl;
            }
            return "assets/img/user.png";
        }
        /// <summary>
        /// Builds the chat notification: the browser form from raw values, and the app fragment and
        /// app data from escaped values. Both include image, preview and file details when present.
        /// The sender name and number are each cut to 255 characters, separately in their raw and
        /// escaped forms.
        /// </summary>
        public Task SendChatPush(ChatPushMessage message, CancellationToken token = default)
        {
            var nonEscapedFromName = message.FromName ?? "";
            var escapedFromName = EscapeForJson(nonEscapedFromName);
            if (escapedFromName.Length > 255)
            {
                escapedFromName = escapedFromName[..255];
                if ((escapedFromName.Length - escapedFromName.TrimEnd('\\').Length) % 2 == 1)
                {
                    escapedFromName = escapedFromName[..^1];
                }
            }
            if (nonEscapedFromName.Length > 255)
            {
                nonEscapedFromName = nonEscapedFromName[..255];
            }
            var fromNum = message.FromNumber ?? "";
            var escapedFromNum = EscapeForJson(fromNum);
            if (escapedFromNum.Length > 255)
            {
                escapedFromNum = escapedFromNum[..255];
                if ((escapedFromNum.Length - escapedFromNum.TrimEnd('\\').Length) % 2 == 1)
                {
                    escapedFromNum = escapedFromNum[..^1];
                }
            }
            if (fromNum.Length > 255)
            {
                fromNum = fromNum[..255];
            }
            var body = EscapeForJson(message.Message);
            string msgid = "";
            // A message id of 0 leaves the msgid field out of both the fragment and the app data.
            if (message.IdMessage != 0)
            {
                msgid = $",\"msgid\":{message.IdMessage}";
            }
            string img = ImageAllowed && !string.IsNullOrEmpty(message.ImageUrl) ? ",\"image\":\"" + EscapeForJson(message.ImageUrl) + "\"" : "";
            // Preview paths are sent relative to the chat file download route and appear only when
            // images are allowed.
            string preview = ImageAllowed && !string.IsNullOrEmpty(message.PreviewUrl) ? ",\"preview\":\"/myphone/downloadchatfile/" + EscapeForJson(message.PreviewUrl) + "\"" : "";
            // File size and duration are added only together with a file type.
            if (message.FileType != null)
            {
                preview += $",\"filetype\":\"{message.FileType}\"";
                if (message.FileSize != null)
                {
                    preview += $",\"filesize\":\"{message.FileSize}\"";
                }
                if (message.DurationMs != null)
                {
                    preview += $",\"duration\":\"{message.DurationMs}\"";
                }
            }
            // Push chat is always in high priority
            var sPhonebookLastFirst = message.PhonebookLastFirst ? "1" : "0";
            string sFlags = "";
            // Only chat message type 7 adds the time-sensitive interruption level to the APNS
            // extras.
            if (message.ChatMessageType == 7)
            {
                sFlags = ",\"interruption-level\": \"time-sensitive\"";
            }
            // The badge is null here, so chat pushes do not set a badge count, unlike missed-call
            // pushes.
            var lst = SendPushToExtension(message.ExtNumber, (t, x) =>
            {
                if (t == "V")
                {
                    var msgTrimmed = x > 0 ? LimitString(message.Message, x) : message.Message;
                    return JsonConvert.SerializeObject(new
                    {
                        notification = new
                        {
                            title = ((nonEscapedFromName ?? "") + " " + (fromNum ?? "")).Trim(),
                            body = msgTrimmed,
                            icon = GetVAPIDImageUrl(message.ImageUrl),
                            tag = $"chat-{message.IdCnv}",
                            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                            renotify = true,
                            actions = new[]
                            {
                                new { action = "reply", title = "Reply" },
                                new { action = "clear", title = "Clear" }
                            },
                            data = new
                            {
                                chat = message.IdCnv,
                                onActionClick = new
                                {
                                    @default = new { operation = "navigateLastFocusedOrOpen", url = $"./#/chat/{message.IdCnv}" },
                                    reply = new { operation = "navigateLastFocusedOrOpen", url = $"./#/chat/{message.IdCnv}" }
                                }
                            }
                        }
                    });
                }
                else
                {
                    // The app fragment uses the escaped body; the browser branch above uses the
                    // raw message because JsonConvert escapes it.
                    var msgTrimmed = x > 0 ? LimitString(body, x) : body;
                    return $"\"type\":2,\"show\":\"{msgTrimmed}\",\"callerid\":\"{escapedFromNum}\",\"callername\":\"{escapedFromName}\",\"cmt\":{message.ChatMessageType},\"cnvid\":{message.IdCnv}{msgid},\"msgcnt\":{message.NewMessagesCount.Value},\"newcnv\":{message.NewConversationsCount.Value},\"msgincnv\":{message.NewMessagesInConversation.Value}{img}{preview}";
                }
            }, "high", false, "Chat from " + escapedFromName, body, null,
            new Lazy<string>(() =>
                $",\"type\":2,\"cnvid\":{message.IdCnv},\"callerid\":\"{escapedFromNum}\",\"callername\":\"{escapedFromName}\"{msgid},\"clf\":{sPhonebookLastFirst},\"cmt\":{message.ChatMessageType},\"msgcnt\":{message.NewMessagesCount.Value}{img}{preview}"),
            null, MessageTypes.Chat, ",\"mutable-content\":1" + sFlags, token);
            return WhenAll(lst);
        }
        /// <summary>
        /// Returns the started tasks without awaiting them, so that the caller can later hand the
        /// same tasks to SendCallEndPush. The reason field is 0 in the app fragment, and
        /// SendCallEndPush changes it to 1.
        /// </summary>
        public IEnumerable<PushTask> SendCallStartPush(string extNumber, string replaces, string callerId, string callerName, int callid, int connId, string imageUrl, string clf, CancellationToken token = default)
        {
            var escapedCallerName = EscapeForJson(callerName);
            var escapedCallerId = EscapeForJson(callerId ?? "");
            var escapedReplaces = EscapeForJson(replaces ?? "");
            string img = ImageAllowed && !string.IsNullOrEmpty(imageUrl) ? ",\"image\":\"" + EscapeForJson(imageUrl) + "\"" : "";
            // Tag (name) should be equal in order to REPLACE the original push (which was used to ring the call)
            return SendPushToExtension(extNumber, (t, x) =>
            {
                // Trimmed after escaping, so the byte budget applies to the escaped text that goes
                // into the fragment.
                var callerNameTrimed = x > 0 ? LimitString(escapedCallerName, x) : escapedCallerName;
                if (t == "V")
                {
                    var callerNameNotEsc = x > 0 ? LimitString(callerName, x) : callerName;
                    return JsonConvert.SerializeObject(new
                    {
                        notification = new
                        {
                            title = "Incoming call",
                            body = callerId + " " + callerNameNotEsc,
                            icon = GetVAPIDImageUrl(imageUrl),
                            tag = ("call-" + callid),
                            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                            renotify = true,
                            requireInteraction = true,
                            actions = new[]
                            {
                                new { action = "answer", title = "Answer", icon = "assets/img/answer.png" },
                                new { action = "decline", title = "Decline", icon = "assets/img/decline.png" }
                            },
                            data = new
                            {
                                call = callid,
                                onActionClick = new
                                {
                                    @default = new { operation = "focusLastFocusedOrOpen", url = "./#/people" },
                                    answer = new { operation = "focusLastFocusedOrOpen", url = $"./#/people?answer={callid}" },
                                    decline = new { operation = "focusLastFocusedOrOpen", url = $"./#/people?decline={callid}" }
                                }
                            }
                        }
                    });
                }
                else
                {
                    // The replaces value is escaped and empty when null, so the fragment is always
                    // valid JSON text.
                    return $"\"type\":0,\"replaces\":\"{escapedReplaces}\",\"callerid\":\"{escapedCallerId}\",\"callername\":\"{callerNameTrimed}\",\"callid\":{callid},\"connid\":{connId},\"reason\":0{img}";
                }
            }, "high", true, "BRIVOLIA Pager", "Please call " + escapedCallerName, null,
            new Lazy<string>($",\"type\":0,\"replaces\":\"{escapedReplaces}\",\"callerid\":\"{escapedCallerId}\",\"callername\":\"{escapedCallerName}\",\"callid\":{callid},\"connid\":{connId},\"clf\":{clf}{img}"),
            null, MessageTypes.Call, ",\"mutable-content\":1", token);
        }
        /// <summary>
        /// Turns each call-start task into a call-ended push and starts it again through Run, then
        /// returns the new set of running tasks.
        /// </summary>
        public IEnumerable<PushTask> SendCallEndPush(IEnumerable<PushTask> toSend)
        {
            List<PushTask> tasks = new List<PushTask>();
            foreach (var task in toSend)
            {
                // The end push must not be stopped by the token that may have cancelled the
                // ringing push.
                task.Cancel = CancellationToken.None;
                if (task.Type == "V")
                {
                    // Browser messages are rebuilt from the data callback instead of the stored
                    // message, then changed in place: title, no required interaction, a single
                    // Clear action and a fresh timestamp.
                    var jsonObj = JToken.Parse(task.BuildMessage());
                    var notif = jsonObj["notification"];
                    if (notif != null)
                    {
                        notif["title"] = "Call ended";
                        notif["requireInteraction"] = false;
                        notif["actions"] = JToken.FromObject(new[]
                        {
                                new { action = "clear", title = "Clear" }
                            });
                        notif["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    }
                    task.Message = jsonObj.ToString();
                }
                else
                {
                    // App messages keep their original fields; only the reason flag changes from 0
                    // to 1.
                    task.Message = task.Message?.Replace("\"reason\":0", "\"reason\":1");
                }
                // Must be set before Run. With these flags, "I" sends immediately, "IV" and "IS"
                // skip the device, and Android sends with a time to live of 0.
                task.IsStartCall = false;
                task.IsEndCall = true;
                Run(task);
                tasks.Add(task);
            }
            return tasks;
        }
        /// <summary>
        /// Computes how far the string exceeds the UTF-8 byte budget and hands that count to
        /// PushTask.CutToUTF8Length. For example, a 10-byte name with a budget of 6 passes 4.
        /// </summary>
        static string LimitString(string s, int bytes)
        {
            var bytesToCut = Encoding.UTF8.GetByteCount(s) - bytes;
            if (bytesToCut > 0)
            {
                return PushTask.CutToUTF8Length(s, bytesToCut);
            }
            return s;
        }
        /// <summary>
        /// Returns an empty list when pushes are blocked for the extension. Otherwise it creates a
        /// task for every S_PUSH record of that extension whose delivery type is not "F", fills in
        /// the shared fields and starts each task at once.
        /// </summary>
        List<PushTask> SendPushToExtension(string extNumber, Func<string, int, string> GetData, string priority, bool isStartCall,
            string title, string body, int? badge, Lazy<string> dataForApp, string sound, MessageTypes mesType, string appsExtra, CancellationToken token)
        {
            var tasks = new List<PushTask>();
            if (!CanSendPush(extNumber))
            {
                logger.LogInformation("Push is disabled for extension {ExtNumber}", extNumber);
                return tasks;
            }
            // The disposer releases the statistics records after the loop, so every value a task
            // needs is copied into the task before that.
            using (var statisticsList = _phoneSystem.InitializeStatistics("S_PUSH").GetDisposer(x => x["extension"] == extNumber))
            {
                foreach (var statistics in statisticsList)
                {
                    var task = CreatePushTask(statistics, GetData, priority, isStartCall, mesType, token);
                    if (task != null)
                    {
                        task.Title = title;
                        task.Body = body;
                        task.Badge = badge;
                        task.AppsExtra = appsExtra;
                        // An explicit sound wins. Otherwise the record's options are searched for
                        // a sound key, case-insensitive: "vibrate=1,Sound=ring2" gives "ring2",
                        // and "default" is used when none is found.
                        if (sound != null)
                        {
                            task.Sound = sound;
                        }
                        else
                        {
                            var soundv = "default";
                            foreach (string element in (statistics["options"] ?? "").Split(','))
                            {
                                string[] kvp = element.Split('=');
                                if (kvp.Length == 2 && kvp[0].Equals("sound", StringComparison.OrdinalIgnoreCase))
                                {
                                    soundv = kvp[1];
                                    break;
                                }
                            }
                            task.Sound = soundv;
                        }

                        // Browser records carry their subscription key in options, and PushVapid
                        // reads it from DataForApp; app records get the caller's app data.
                        if (task.Type == "V")
                        {
                            task.DataForApp = new Lazy<string>(statistics["options"]);
                        }
                        else
                        {
                            task.DataForApp = dataForApp;
                        }
                        // Run reads Type, flags and DataForApp, so it must come after all fields
                        // are set.
                        Run(task);
                        tasks.Add(task);
                    }
                }
            }
            return tasks;
        }
        /// <summary>
        /// Returns null for delivery type "F", which SendPushToExtension skips. The device name is
        /// model name and custom name joined without a separator.
        /// </summary>
        public PushTask CreatePushTask(Statistics stat, Func<string, int, string> GetData, string priority, bool isStartCall, MessageTypes type, CancellationToken token)
        {
            var deliveryType = stat["delivery_type"];
            if (deliveryType == "F")
            {
                return null;
            }

            // !!! Don't forget to update "UnregisterDevice" method when add new fields

            return new PushTask(_phoneSystem, deliveryType, stat["destination_address"], stat["instance"], GetData)
            {
                Cancel = token,
                ExtNumber = stat["extension"],
                DeviceName = stat["model_name"] + stat["custom_name"],
                Priority = priority,
                MessageType = type,
                IsStartCall = isStartCall
            };
        }
        /// <summary>
        /// Allows pushes only when the number belongs to an extension, its PUSH_EXTENSION property
        /// is "1" or missing, and the active profile does not block push calls. The override
        /// profile is used while an override is active, and a missing profile allows pushes.
        /// </summary>
        bool CanSendPush(string num)
        {
            using var dn = _phoneSystem.GetDNByNumber(num);
            if (dn is SOLLAVEX.Configuration.Extension ext)
            {
                if ((dn.GetPropertyValue("PUSH_EXTENSION") ?? "1") == "1")
                {
                    var profile = ext.IsOverrideActiveNow
                        ? ext.CurrentProfileOverride
                        : ext.CurrentProfile;
                    return profile?.BlockPushCalls != true;
                }
            }
            // Any other kind of DN never receives pushes.
            return false;
        }
        /// <summary>
        /// Waits for the Firebase lock so that no send is in the middle of recreating the app, then
        /// deletes the default app. No push should still be running when this is called, because
        /// both semaphores are disposed here.
        /// </summary>
        public void Dispose()
        {
            _firebaseLock.Wait();
            _firebaseApp?.Delete();
            _firebaseApp = null;
            _firebaseLock.Release();
            _firebaseLock.Dispose();
            _apnsTokenLock.Dispose();
        }
    }
}
