/*
 * Prepares requests for a second carrier, with JSON bodies, a bearer API key and the chat message
 * id sent as "tag", and reads its webhooks. There, a "type" field tells incoming messages ("mo")
 * from per-recipient delivery reports ("per_recipient"). Delivery reports echo the tag, which
 * Get3cxMessageId returns, while ExtractMessageId picks a different id field for each type.
 * IsDelivered and IsFailed look only at per-recipient reports.
 */
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Text;
using SOLLAVEX.Configuration;
using DateTime = System.DateTime;

//https://developers.voxtelesys.com/

namespace _BRIVOLIA.GatewayService.Server.SmsProviders
{
    internal class VoxtelesysProvider : BaseSmsProvider
    {
        private ILogger<VoxtelesysProvider> logger;

        public VoxtelesysProvider(IPhoneSystem phoneSystem, ILogger<VoxtelesysProvider> logger, IGatewayService gatewayService, IHttpClientFactory httpClientFactory)
            : base(phoneSystem, logger, gatewayService, httpClientFactory)
        {
            this.logger = logger;
        }

        public override string Name => "voxtelesys";
        public override bool DeliverySupported => true;
        public override string? Authorization(ExternalLine provider)
        {
            // The key is placed after "Bearer " exactly as stored in MESSAGING_API_KEY.
            return "Bearer " + provider.GetPropertyValue("MESSAGING_API_KEY");
        }

        //Content-Type: application/json OR Content-Type: multipart/form-data
        public override HttpContent CreateRequest(ExternalLine provider, string from, string to, string message, string msgId, ChatFile? file)
        {
            // Both shapes serialize with the property names as written, for example
            // {"from":"+15550100","to":["+15550199"],"body":"hi","tag":"42"}. "to" is always a
            // one-element array, and the attachment form adds a "media" array holding the single
            // file link.
            return file == null
                ? new StringContent(JsonConvert.SerializeObject(new
                {
                    from,
                    to = new string[] { to },
                    body = message,
                    tag = msgId
                }), Encoding.UTF8)
                : new StringContent(JsonConvert.SerializeObject(new
                {
                    from,
                    to = new string[] { to },
                    body = message,
                    tag = msgId,
                    media = new string[] { file.FileLink }
                }), Encoding.UTF8);
        }
        public override string? ExtractMessageId(JObject data)
        {
            // Incoming messages carry their id in "id" and delivery reports in "message_id"; any
            // other type gives null.
            var type = data["type"]?.ToString();
            string? msgId=null;
            if (type == "mo")
            {
                msgId = data["id"]?.ToString();
            }else if (type == "per_recipient")
            {
                msgId = data["message_id"]?.ToString();
            }
            return msgId;
        }
        public override string? GetDestination(JObject data)
        {
            var to = data["to"]?.ToString();
            if (to == null)
                return null;
            // Adds a leading plus when it is missing; for example, "15550100" becomes "+15550100".
            // GetSource applies no such normalization.
            if (!to.StartsWith('+'))
                to = "+" + to;
            return to;
        }
        public override (Uri, string)[] GetMedia(JObject data)
        {
            try
            {
                // Each media entry becomes a URI named after its last path segment, with no
                // extension added. Any exception, such as one malformed URL, discards every
                // attachment and returns an empty array.
                if (data["media"] is JArray arr && arr.Any())
                    return arr.Select(x =>
                    {
                        var builder = new UriBuilder(x.ToString());
                        return (builder.Uri, Path.GetFileName(builder.Path));
                    }).ToArray();
            }
            catch { }
            return [];
        }
        public override string? GetMessage(JObject data)
        {
            return data["body"]?.ToString();
        }
        public override string? Get3cxMessageId(JObject data)
        {
            return data["tag"]?.ToString();
        }
        public override DateTime GetSentAt(JObject data)
        {
            // received_at is parsed with the current culture; a missing or unparsable value falls
            // back to the current UTC time.
            return DateTime.TryParse(data["received_at"]?.ToString(), out var value) ? value : DateTime.UtcNow;
        }
        public override string? GetSource(JObject data)
        {
            var from = data["from"]?.ToString();
            if (from == null)
                return null;
            return from;
        }
        public override bool IsDelivered(JObject data)
        {
            if (data["type"]?.ToString() == "per_recipient")
                return data["status"]?.ToString() == "delivered";
            return false;
        }
        public override bool IsFailed(JObject data)
        {
            // Any per-recipient status other than "delivered" counts as failed, so for such a
            // report exactly one of IsDelivered and IsFailed is true.
            if (data["type"]?.ToString() == "per_recipient")
            {
                var failed = data["status"]?.ToString() != "delivered";
                if (failed)
                    logger.LogError("Error: {ErrorMessage}", data);
                return failed;
            }
            return false;
        }
        public override bool IsIncomingMessage(JObject data)
        {
            // Only type "mo" is treated as incoming; per-recipient reports and any other types are
            // not.
            return data["type"]?.ToString() == "mo";
        }
        public override string DefaultUrl => "https://smsapi.voxtelesys.net/api/v1/sms";
    }
}
