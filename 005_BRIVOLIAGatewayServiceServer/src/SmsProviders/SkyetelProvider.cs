/*
 * A carrier with a plain JSON SMS API and HTTP Basic credentials from the line's MESSAGING_SID and
 * MESSAGING_TOKEN. Sending posts {to, text, media} to the send URL, which names the sending number
 * ("{from}"). Its webhooks carry only incoming messages: {from, to, text, media: [urls]}; it sends no
 * delivery reports.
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
    /// <summary>
    /// This carrier has no message ids. The webhook handling treats every message that has both
    /// from and to as incoming, and it reports nothing as delivered or failed.
    /// </summary>
    internal class SkyetelProvider : BaseSmsProvider
    {
        public SkyetelProvider(IPhoneSystem phoneSystem, ILogger<SkyetelProvider> logger, IGatewayService gatewayService, IHttpClientFactory httpClientFactory)
            : base(phoneSystem, logger, gatewayService, httpClientFactory)
        {
        }

        public override string Name => "skyetel";
        public override bool DeliverySupported => false;
        /// <summary>
        /// The sender is named through the {from} placeholder of this URL, which is why
        /// CreateRequest puts no from in the body.
        /// </summary>
        public override string DefaultUrl => "https://sms.skyetel.com/v1/out?from={from}";

        public override string Authorization(ExternalLine provider) =>
            "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes($"{provider.GetPropertyValue("MESSAGING_SID")}:{provider.GetPropertyValue("MESSAGING_TOKEN")}"));

        public override HttpContent CreateRequest(ExternalLine provider, string from, string to, string message, string msgId, ChatFile file)
        {
            // The to number is sent as given; its plus is not trimmed.
            var body = new JObject { ["to"] = to, ["text"] = message };
            if (file != null)
                body["media"] = new JArray(file.FileLink);
            return new StringContent(body.ToString(Formatting.None), Encoding.UTF8);
        }

        /// <summary>
        /// No ids are read from webhooks, which matches DeliverySupported being false.
        /// </summary>
        public override string ExtractMessageId(JObject data) => null;
        public override string Get3cxMessageId(JObject data) => null;

        public override bool IsIncomingMessage(JObject data) => data["from"] != null && data["to"] != null;
        public override bool IsDelivered(JObject data) => false;
        public override bool IsFailed(JObject data) => false;

        public override string GetSource(JObject data) => AddPlus(data["from"]?.ToString());
        public override string GetDestination(JObject data) => AddPlus(data["to"]?.ToString());
        public override string GetMessage(JObject data) => data["text"]?.ToString();
        /// <summary>
        /// Webhooks carry no send time, so the time of handling is used.
        /// </summary>
        public override DateTime GetSentAt(JObject data) => DateTime.UtcNow;

        /// <summary>
        /// "123" becomes "+123". Null, and numbers that already start with a plus, pass through
        /// unchanged.
        /// </summary>
        private static string AddPlus(string number) => number == null || number.StartsWith('+') ? number : "+" + number;

        public override (Uri, string)[] GetMedia(JObject data)
        {
            if (data["media"] is not JArray media)
                return [];
            // Each non-empty URL becomes a Uri named by the last segment of its path. A URL whose
            // path ends in /m/pic.jpg gives "pic.jpg".
            return media.Select(x => x.ToString()).Where(x => !string.IsNullOrEmpty(x))
                .Select(x => { var uri = new Uri(x); return (uri, Path.GetFileName(uri.AbsolutePath)); }).ToArray();
        }
    }
}
