/*
 * A carrier with a JSON messaging API (v2 "messages") and a bearer API key from the line's
 * MESSAGING_API_KEY. Registered twice: as "telnyx", and as "generic" for carriers that speak the same
 * format at the line's PROVIDER_URL. Webhooks carry {"data":{"event_type", "payload"}}: "message.received"
 * is an incoming message (payload from.phone_number, to[0].phone_number, text, media[].url, received_at);
 * "message.finalized" reports the delivery of a sent message by its id (to[0].status "delivered", or
 * "sending_failed"/"delivery_failed"); "message.sent" is only a step and ignored. The message id the
 * carrier gives back on sending (data.id) is kept for the delivery report.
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
    internal class TelnyxProvider : BaseSmsProvider
    {
        private readonly string name;

        public TelnyxProvider(string name, IPhoneSystem phoneSystem, ILogger<TelnyxProvider> logger, IGatewayService gatewayService, IHttpClientFactory httpClientFactory)
            : base(phoneSystem, logger, gatewayService, httpClientFactory)
        {
            this.name = name;
        }

        public override string Name => name;
        public override bool DeliverySupported => true;
        public override string DefaultUrl => "https://api.telnyx.com/v2/messages";

        public override string Authorization(ExternalLine provider) => "Bearer " + provider.GetPropertyValue("MESSAGING_API_KEY");

        public override HttpContent CreateRequest(ExternalLine provider, string from, string to, string message, string msgId, ChatFile file)
        {
            var body = new JObject { ["from"] = from, ["to"] = to, ["text"] = message };
            if (file != null)
                body["media_urls"] = new JArray(file.FileLink);
            return new StringContent(body.ToString(Formatting.None), Encoding.UTF8);
        }

        private static string EventType(JObject data) => data["data"]?["event_type"]?.ToString();
        private static JToken Payload(JObject data) => data["data"]?["payload"];
        private static string FirstRecipientStatus(JObject data) => Payload(data)?["to"]?.FirstOrDefault()?["status"]?.ToString();

        public override string ExtractMessageId(JObject data) => Payload(data)?["id"]?.ToString();
        public override string Get3cxMessageId(JObject data) => Payload(data)?["id"]?.ToString();

        public override bool IsIncomingMessage(JObject data) => EventType(data) == "message.received";
        public override bool IsDelivered(JObject data) => EventType(data) == "message.finalized" && FirstRecipientStatus(data) == "delivered";
        public override bool IsFailed(JObject data) => EventType(data) == "message.finalized" && FirstRecipientStatus(data) is "sending_failed" or "delivery_failed" or "delivery_unconfirmed";
        public override bool CanIgnore(JObject data) => EventType(data) is "message.sent" or "message.finalized";

        public override string GetSource(JObject data) => Payload(data)?["from"]?["phone_number"]?.ToString();
        public override string GetDestination(JObject data) => Payload(data)?["to"]?.FirstOrDefault()?["phone_number"]?.ToString();
        public override string GetMessage(JObject data) => Payload(data)?["text"]?.ToString();

        public override DateTime GetSentAt(JObject data) =>
            DateTime.TryParse(Payload(data)?["received_at"]?.ToString(), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var value) ? value : DateTime.UtcNow;

        public override (Uri, string)[] GetMedia(JObject data)
        {
            if (Payload(data)?["media"] is not JArray media)
                return [];
            return media.Select(x => x["url"]?.ToString()).Where(x => !string.IsNullOrEmpty(x))
                .Select(x => { var uri = new Uri(x); return (uri, Path.GetFileName(uri.AbsolutePath)); }).ToArray();
        }

        protected override void ProcessSendResponse(bool isOK, string response, ChatMessage message, ChatPartyInfo cnv, ChatRecipient receiver)
        {
            // the delivery report names the carrier's id of the message, given back on sending
            if (isOK && message.Id.HasValue && JObject.Parse(response)["data"]?["id"]?.ToString() is string id)
                AddToDelivery(id, message.Id.Value, cnv, receiver);
        }
    }
}
