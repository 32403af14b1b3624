/*
 * Sends pushes to Android devices that registered through Huawei Push Kit (delivery type "H").
 * The message goes as a data message to the Push Kit send address: the parameter HMS_PUSH_URL,
 * or the service's own address. The access token is fetched from the ERP link "HMS" (parameter
 * HMS_ERP_LINK overrides it) and kept in the parameters HMS_TOKEN and HMS_TOKEN_EXPIRED_AT, like
 * the APNS and FCM tokens. An answer 401 makes one retry with a fresh token. A token reported
 * invalid (code 80300007) marks the device for deletion. Failures are reported as events 50020
 * (exception) and 50021 (the service refused), and give false.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ExtensionUtils;
using LoggerNet;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.Push
{
    class PushHms
    {
        const string DefaultPushUrl = "https://push-api.cloud.huawei.com/v1/YOUR_HMS_APP_ID/messages:send";
        const string SuccessCode = "80000000";
        const string InvalidTokenCode = "80300007";
        const int NotImmediateNotification = 24 * 3600;

        readonly ILogger logger;
        readonly IHttpClientFactory _httpClientFactory;
        readonly IPhoneSystem _phoneSystem;
        readonly Func<string, string, Task<(string Token, string ErrorCode)>> _getTokenFromErp;
        readonly SemaphoreSlim _tokenLock = new SemaphoreSlim(1);

        public PushHms(ILogger logger, IHttpClientFactory httpClientFactory, IPhoneSystem phoneSystem, Func<string, string, Task<(string Token, string ErrorCode)>> getTokenFromErp)
        {
            this.logger = logger;
            _httpClientFactory = httpClientFactory;
            _phoneSystem = phoneSystem;
            _getTokenFromErp = getTokenFromErp;
        }

        public async Task<bool> PushAndroidHcm(PushTask pushTask)
        {
            try
            {
                if (pushTask.Message == null)
                {
                    return false;
                }
                var token = await GetToken(null);
                var (status, code, answer) = await TrySend(pushTask, token);
                if (status == HttpStatusCode.Unauthorized)
                {
                    logger.LogWarning("Got Unauthorized from HMS (token is expired?)");
                    (status, code, answer) = await TrySend(pushTask, await GetToken(token));
                }
                if (status == HttpStatusCode.OK && code == SuccessCode)
                {
                    return true;
                }
                pushTask.Deleted = code == InvalidTokenCode;
                var primaryGroup = _phoneSystem.GetPrimaryGroupNumber(pushTask.ExtNumber);
                _phoneSystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Error, "System Manager", 50021, primaryGroup, new[]
                {
                    "HMS", pushTask.DeviceName ?? "", pushTask.ExtNumber ?? "", answer,
                    "https://developer.huawei.com/consumer/en/doc/HMSCore-References/https-send-api-0000001050986197"
                }, false);
            }
            catch (OperationCanceledException)
            {
                logger.LogInformation("Sending PUSH is cancelled. Device={Device}, Message={Message}", pushTask.Device, pushTask.Message);
            }
            catch (Exception ex50020)
            {
                Log.Exception(ex50020);
                var primaryGroup = _phoneSystem.GetPrimaryGroupNumber(pushTask.ExtNumber);
                _phoneSystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Error, "System Manager", 50020, primaryGroup, new[] { "HMS", pushTask.DeviceName ?? "", pushTask.ExtNumber ?? "", ex50020.ToString() }, false);
            }
            return false;
        }

        /// <summary>
        /// Posts the data message; returns the HTTP status, the service's result code and a
        /// loggable "Status: n, Reason: body" text.
        /// </summary>
        async Task<(HttpStatusCode, string, string)> TrySend(PushTask pushTask, string token)
        {
            var urgent = (_phoneSystem.GetParameterValue("PRIORITY_HMS_" + pushTask.MessageType.ToString().ToUpperInvariant()) ?? pushTask.Priority) == "high";
            var ttl = pushTask.IsStartCall || pushTask.IsEndCall ? 0 : NotImmediateNotification;
            var body = new JObject
            {
                ["validate_only"] = false,
                ["message"] = new JObject
                {
                    ["data"] = pushTask.Message,
                    ["android"] = new JObject
                    {
                        ["urgency"] = urgent ? "HIGH" : "NORMAL",
                        ["ttl"] = ttl.ToString(CultureInfo.InvariantCulture) + "s"
                    },
                    ["token"] = new JArray(pushTask.Device)
                }
            };
            using var httpClient = _httpClientFactory.CreateClient();
            using var request = new HttpRequestMessage(HttpMethod.Post, _phoneSystem.GetParameterValue("HMS_PUSH_URL") ?? DefaultPushUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Content = new StringContent(body.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
            logger.LogInformation("Sending HMS PUSH to the device {Device} of ext.{Ext}", pushTask.DeviceName, pushTask.ExtNumber);
            using var response = await httpClient.SendAsync(request, pushTask.Cancel);
            var reasonStr = await response.Content.ReadAsStringAsync();
            var rjson = $"Status: {(int)response.StatusCode}, Reason: {reasonStr}";
            logger.LogInformation("Response from HMS: {Response}", rjson);
            string code = null;
            try
            {
                code = JObject.Parse(reasonStr)["code"]?.ToString();
            }
            catch (Newtonsoft.Json.JsonException)
            {
            }
            return (response.StatusCode, code, rjson);
        }

        /// <summary>
        /// The stored token while it is valid; a new one from the ERP when it is stale or equals
        /// the rejected one. Concurrent senders wait for one fetch.
        /// </summary>
        async Task<string> GetToken(string rejected)
        {
            var token = _phoneSystem.GetParameterValue("HMS_TOKEN") ?? "";
            if (rejected == null && !TokenIsExpired(token))
            {
                return token;
            }
            await _tokenLock.WaitAsync();
            try
            {
                token = _phoneSystem.GetParameterValue("HMS_TOKEN") ?? "";
                if (token != rejected && !TokenIsExpired(token))
                {
                    return token;
                }
                logger.LogInformation("New HMS token will be requested");
                var (gotToken, errCode) = await _getTokenFromErp("HMS", "https://push-tokens.example/huawei-token?facilityId={0}");
                return gotToken ?? throw new Exception("ERP didn't provide a token. Error code: " + errCode);
            }
            finally
            {
                _tokenLock.Release();
            }
        }

        bool TokenIsExpired(string token)
        {
            return string.IsNullOrEmpty(token) ||
                !DateTimeOffset.TryParse(_phoneSystem.GetParameterValue("HMS_TOKEN_EXPIRED_AT"), CultureInfo.InvariantCulture, out var expiredAt) ||
                DateTimeOffset.UtcNow > expiredAt;
        }
    }
}
