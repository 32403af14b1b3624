/*
 * A carrier with a JSON:API messaging API (v2.1 "messages") and HTTP Basic credentials from the line's
 * MESSAGING_AUTH_USER (access key) and MESSAGING_AUTH_PASSWORD (secret key). Sending posts
 * {"data":{"type":"message","attributes":{to, from, body, is_mms, media_urls}}}; the carrier answers the
 * message record id (data.id), kept for the delivery report. Webhooks are message records: an incoming one
 * has attributes.direction "inbound" (from, to, body, timestamp; media in "included" with attributes.url and
 * file_name); a delivery report has attributes.status ("delivered", "message buffered", or a failure state).
 */
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using SOLLAVEX.Configuration;
using DateTime = System.DateTime;

namespace _BRIVOLIA.GatewayService.Server.SmsProviders
{
    internal class FlowrouteProvider : BaseSmsProvider
    {
        public FlowrouteProvider(IPhoneSystem phoneSystem, ILogger<FlowrouteProvider> logger, IGatewayService gatewayService, IHttpClientFactory httpClientFactory)
            : base(phoneSystem, logger, gatewayService, httpClientFactory)
        {
        }

        public override string Name => "flowroute";
        public override bool DeliverySupported => true;
        public override string DefaultUrl => "https://api.flowroute.com/v2.1/messages";

        public override string Authorization(ExternalLine provider) =>
            "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes($"{provider.GetPropertyValue("MESSAGING_AUTH_USER")}:{provider.GetPropertyValue("MESSAGING_AUTH_PASSWORD")}"));

        protected override void PrepareDownloader(ExternalLine provider, HttpClient downloader) =>
            downloader.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", Authorization(provider));

        // numbers go without the leading plus
        private static string Number(string number) => number?.TrimStart('+');

        public override HttpContent CreateRequest(ExternalLine provider, string from, string to, string message, string msgId, ChatFile file)
        {
            var attributes = new JObject { ["to"] = Number(to), ["from"] = Number(from), ["body"] = message, ["is_mms"] = file != null };
            if (file != null)
                attributes["media_urls"] = new JArray(file.FileLink);
            var body = new JObject { ["data"] = new JObject { ["type"] = "message", ["attributes"] = attributes } };
            return new StringContent(body.ToString(Formatting.None), Encoding.UTF8);
        }

        private static JToken Attributes(JObject data) => data["data"]?["attributes"];
        private static string Status(JObject data) => Attributes(data)?["status"]?.ToString();

        public override string ExtractMessageId(JObject data) => data["data"]?["id"]?.ToString();
        public override string Get3cxMessageId(JObject data) => data["data"]?["id"]?.ToString();

        public override bool IsIncomingMessage(JObject data) => Attributes(data)?["direction"]?.ToString() == "inbound";
        public override bool IsDelivered(JObject data) => Status(data) == "delivered";
        public override bool IsFailed(JObject data) => Status(data) is "failed" or "undelivered" or "message rejected" or "smsc rejected" or "smsc expired";
        public override bool CanIgnore(JObject data) => Status(data) is not null;

        public override string GetSource(JObject data) => AddPlus(Attributes(data)?["from"]?.ToString());
        public override string GetDestination(JObject data) => AddPlus(Attributes(data)?["to"]?.ToString());
        public override string GetMessage(JObject data) => Attributes(data)?["body"]?.ToString();

        private static string AddPlus(string number) => number == null || number.StartsWith('+') ? number : "+" + number;

        public override DateTime GetSentAt(JObject data) =>
            DateTime.TryParse(Attributes(data)?["timestamp"]?.ToString(), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var value) ? value : DateTime.UtcNow;

        public override (Uri, string)[] GetMedia(JObject data)
        {
            if (data["included"] is not JArray included)
                return [];
            return included.Select(x => x["attributes"]).Where(x => !string.IsNullOrEmpty(x?["url"]?.ToString()))
                .Select(x =>
                {
                    var uri = new Uri(x["url"].ToString());
                    var fileName = x["file_name"]?.ToString();
                    return (uri, string.IsNullOrEmpty(fileName) ? Path.GetFileName(uri.AbsolutePath) : fileName);
                }).ToArray();
        }

        protected override void ProcessSendResponse(bool isOK, string response, ChatMessage message, ChatPartyInfo cnv, ChatRecipient receiver)
        {
            // the delivery report names the carrier's id of the message record, given back on sending
            if (isOK && message.Id.HasValue && JObject.Parse(response)["data"]?["id"]?.ToString() is string id)
                AddToDelivery(id, message.Id.Value, cnv, receiver);
        }
    }
}
