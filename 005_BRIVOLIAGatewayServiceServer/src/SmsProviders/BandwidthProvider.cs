/*
 * Adapts the gateway's provider interface to Bandwidth's messaging API. It signs requests with
 * HTTP Basic credentials from the line's messaging properties, builds the JSON send body, and
 * reads webhook payloads for text, sender, recipient, time, media links and event type. The
 * outgoing message id is sent as tag, so a later status webhook can be matched back through
 * Get3cxMessageId. Media downloads reuse the same credentials.
 */
using MyPhone.Notifications;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;

using SOLLAVEX.Configuration;
using DateTime = System.DateTime;

namespace _BRIVOLIA.GatewayService.Server.SmsProviders
{
    internal class BandwidthProvider : BaseSmsProvider
    {
        public BandwidthProvider(IPhoneSystem phoneSystem, Microsoft.Extensions.Logging.ILogger<BandwidthProvider> logger, IGatewayService gatewayService, IHttpClientFactory httpClientFactory)
            : base(phoneSystem, logger, gatewayService, httpClientFactory)
        {
        }

        public override string Name => "bandwidth";

        public override bool DeliverySupported => true;

        /// <summary>
        /// Joins user and password with a colon, then ASCII-encodes and Base64-encodes the result;
        /// user "u" with password "p" yields "Basic dTpw".
        /// </summary>
        public override string Authorization(ExternalLine provider)
        {
            string userName = provider.GetPropertyValue("MESSAGING_AUTH_USER");
            string password = provider.GetPropertyValue("MESSAGING_AUTH_PASSWORD");
            string credentials = $"{userName}:{password}";
            string encoded = Convert.ToBase64String(Encoding.ASCII.GetBytes(credentials));
            return $"Basic {encoded}";
        }

        public override HttpContent CreateRequest(ExternalLine provider, string from, string to, string message, string msgId, ChatFile file)
        {
            string appId = provider.GetPropertyValue("MESSAGING_APP_ID");
            HttpContent content;
            // Without a file the body has no media key; to is always sent as a one-element array.
            if (file == null)
            {
                content = new StringContent(JsonConvert.SerializeObject(new
                {
                    from,
                    to = new[] { to },
                    text = message,
                    applicationId = appId,
                    tag = msgId
                }), Encoding.UTF8);
                return content;
            }

            // Same body plus a single media entry holding the file's link.
            content = new StringContent(JsonConvert.SerializeObject(new
            {
                from,
                to = new[] { to },
                text = message,
                applicationId = appId,
                tag = msgId,
                media = new[] { file.FileLink }
            }), Encoding.UTF8);

            return content;
        }

        public override string ExtractMessageId(JObject data)
        {
            return data["message"]?["id"]?.ToString();
        }

        public override string GetDestination(JObject data)
        {
            return data["to"]?.ToString();
        }

        public override (Uri, string)[] GetMedia(JObject data)
        {
            try
            {
                // The is-pattern skips null, non-array and empty media values, and all of these
                // fall through to the empty result.
                if (data["message"]?["media"] is JArray links && links.Any())
                {
                    // SMIL entries are dropped by an ordinal, case-sensitive suffix test. For each
                    // remaining link the file name is the last path segment, so
                    // .../media/abc/photo.jpg gives photo.jpg. Any exception, such as an
                    // unparsable link, also yields the empty array.
                    return links.Where(x => !x.ToString().EndsWith(".smil", StringComparison.Ordinal) && !x.ToString().EndsWith("smil.xml", StringComparison.Ordinal)).Select(x =>
                    {
                        UriBuilder builder = new UriBuilder(x.ToString());
                        return (
                            uri: builder.Uri,
                            dest: Path.GetFileName(builder.Path)
                        );
                    }).ToArray();
                }
            }
            catch
            {
            }
            return Array.Empty<(Uri uri, string dest)>();
        }

        protected override void PrepareDownloader(ExternalLine provider, HttpClient downloader)
        {
            // Media links need the same Basic credentials as sending.
            var authorization = Authorization(provider);
            if (authorization != null)
            {
                downloader.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", authorization);
            }
        }

        public override string GetMessage(JObject data)
        {
            return data["message"]?["text"]?.ToString();
        }

        public override string Get3cxMessageId(JObject data)
        {
            return data["message"]?["tag"]?.ToString();
        }

        public override DateTime GetSentAt(JObject data)
        {
            // Parsed with the current culture; a missing or unparsable time falls back to the
            // current UTC time.
            if (!DateTime.TryParse(data["time"]?.ToString(), out DateTime timestamp))
                timestamp = DateTime.UtcNow;
            return timestamp;
        }

        public override string GetSource(JObject data)
        {
            return data["message"]?["from"]?.ToString();
        }

        public override bool IsDelivered(JObject data)
        {
            // The three type checks are exclusive, so any other event type counts as none of
            // delivered, failed or incoming.
            return data["type"]?.ToString() == "message-delivered";
        }

        public override bool IsFailed(JObject data)
        {
            return data["type"]?.ToString() == "message-failed";
        }

        public override bool IsIncomingMessage(JObject data)
        {
            return data["type"]?.ToString() == "message-received";
        }

        /// <summary>
        /// The account id placeholder stays in braces here.
        /// </summary>
        public override string DefaultUrl => "https://messaging.bandwidth.com/api/v2/users/{MESSAGING_ACCOUNT_ID}/messages";
    }
}
