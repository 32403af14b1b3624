/*
 * Sends outgoing texts through the carrier's REST API as form-encoded POSTs that carry HTTP Basic
 * credentials built from the line's MESSAGING_SID and MESSAGING_TOKEN properties. It also reads
 * the carrier's webhook fields to sort callbacks into incoming messages and delivery reports.
 * DoSendMessage finds the line from the recipient's bridge number, builds the body with
 * CreateRequest and posts it. ProcessSendResponse then takes the returned sid and registers it
 * with AddToDelivery, so later status callbacks, whose SmsSid holds that same id, can be matched
 * to the chat message. The other overrides each read one webhook field, and SmsStatus decides
 * which kind of callback arrived.
 */
using _BRIVOLIA.GatewayService.Server.SmsProviders;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using SOLLAVEX.Configuration;
using DateTime = System.DateTime;

//https://www.twilio.com/docs/sms/api#global-outbound-sms

namespace _BRIVOLIA.GatewayService.Server.SmsProviders
{
    internal class TwilioProvider : BaseSmsProvider
    {
        private ILogger<TwilioProvider> logger;

        public TwilioProvider(IPhoneSystem phoneSystem, ILogger<TwilioProvider> logger, IGatewayService gatewayService, IHttpClientFactory httpClientFactory)
            : base(phoneSystem, logger, gatewayService, httpClientFactory)
        {
            this.logger = logger;
        }

        public override string Name => "twilio";

        public override bool DeliverySupported => true;
        /// <summary>
        /// The path holds a literal {MESSAGING_SID} placeholder, so this string cannot be posted to
        /// until the account id is put in its place.
        /// </summary>
        public override string DefaultUrl => "https://api.twilio.com/2010-04-01/Accounts/{MESSAGING_SID}/Messages.json";

        /// <summary>
        /// Joins sid and token with a colon and Base64-encodes the ASCII bytes, as the Basic scheme
        /// expects; for example, sid "A1" and token "t2" become "A1:t2" encoded after "Basic ".
        /// Non-ASCII characters in either property are replaced during encoding, so they would not
        /// reach the server intact.
        /// </summary>
        public override string Authorization(ExternalLine provider)
        {
            string base64Secret = $"{provider.GetPropertyValue("MESSAGING_SID")}:{provider.GetPropertyValue("MESSAGING_TOKEN")}";
            var encodedKey = Convert.ToBase64String(Encoding.ASCII.GetBytes(base64Secret));
            return $"Basic {encodedKey}";
        }
        public override HttpContent CreateRequest(ExternalLine provider, string from, string to, string message, string msgId, ChatFile? file)
        {
            // The callback URL is plain concatenation with no separator added, so WEB_ROOT_EXT_SEC
            // must end with a slash for the result to end in sms/twilio/ followed by the line's
            // MESSAGING_WEBHOOK value.
            var values = new Dictionary<string, string>()
            {
                { "To", to },
                { "From", from },
                { "Body", message },
                {"StatusCallback",phoneSystem.GetParameterValue("WEB_ROOT_EXT_SEC")+"sms/"+ Name+"/"+provider.GetPropertyValue("MESSAGING_WEBHOOK") },
            };
            // Only one attachment fits, sent as a single MediaUrl field that holds the file's
            // link.
            if (file != null)
                values["MediaUrl"] = file.FileLink;

            //application/x-www-form-urlencoded
            return new FormUrlEncodedContent(values.Cast<KeyValuePair<string, string>>());
        }

        /// <summary>
        /// Gives the media downloader the same Basic credentials as Authorization, so attachment
        /// URLs taken from webhooks are fetched with the account's credentials.
        /// </summary>
        protected override void PrepareDownloader(ExternalLine provider, HttpClient downloader)
        {
            string base64Secret = $"{provider.GetPropertyValue("MESSAGING_SID")}:{provider.GetPropertyValue("MESSAGING_TOKEN")}";
            var encodedKey = Convert.ToBase64String(Encoding.ASCII.GetBytes(base64Secret));
            downloader.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", encodedKey);
        }

        //{"sid": "string","dateCreated": "2024-03-26T09:24:167","dateUpdated": "2024-03-26T09:24:167","dateSent": "2024-03-26T09:24:167","accountSid": "string","from": "string","messagingServiceSid": "string","to": "string","body": "string","status": "string","numSegments": "string","numMedia": 0,"direction": "string","apiVersion": "string","price": "string","priceUnit": "string","errorCode": 0,"errorMessage": "string","uri": "string","subresourceUris": {"media": "string"}}
        protected override async Task<(bool, string)> DoSendMessage(string msgId, string message, ChatRecipientEx receiver, ChatFile? file)
        {
            // Keeps the text before the first dot; for example, "+15550100.2" becomes "+15550100".
            // A number with no dot is used whole, and the result serves as both line lookup key
            // and sender.
            var bridgeNumber = receiver.Recipient.BridgeNumber.Split('.')[0];
            // The line is disposed when the method returns; when no line matches, the failure text
            // goes back instead of an exception.
            using var provider = FindProvider(bridgeNumber);
            if (provider == null)
                return (false, "No provider found for number " + bridgeNumber);

            using HttpRequestMessage httpRequest = new(HttpMethod.Post, ProviderUri(provider, bridgeNumber));
            string base64Secret = $"{provider.GetPropertyValue("MESSAGING_SID")}:{provider.GetPropertyValue("MESSAGING_TOKEN")}";
            var encodedKey = Convert.ToBase64String(Encoding.ASCII.GetBytes(base64Secret));
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Basic", encodedKey);
            httpRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            httpRequest.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("utf-8"));
            httpRequest.Headers.TryAddWithoutValidation("User-Agent", "BRIVOLIA agent");
            // The bridge number is the sender and the recipient's ExtNumber the destination.
            httpRequest.Content = CreateRequest(provider, bridgeNumber, receiver.Recipient.ExtNumber, message, msgId, file);

            using var hc = httpClientFactory.CreateClient();
            logger.LogDebug("{Name}: sending message from {ExtNumberFrom} to {ExtNumberTO}. msgId={MessageId}", Name, bridgeNumber, receiver.Recipient.ExtNumber, msgId);
            using HttpResponseMessage httpResponseMessage = await hc.SendAsync(httpRequest);
            var response = await httpResponseMessage.Content.ReadAsStringAsync();
            // Only 200 and 201 count as success; any other status, other 2xx codes included,
            // returns false with the raw body after logging it.
            if (httpResponseMessage.StatusCode is HttpStatusCode.OK or HttpStatusCode.Created)
            {
                // The raw JSON body is returned so ProcessSendResponse can read its sid.
                return (true, response);
            }
            logger.LogError("{Name}: Status: {StatusCode}, Reason: {Response}", Name, (int)httpResponseMessage.StatusCode, response);
            return (false, response);
        }
        public override string? ExtractMessageId(JObject data)
        {
            // SmsSid here and in Get3cxMessageId is the same carrier id that ProcessSendResponse
            // stores, which is what lets a status callback find its chat message.
            return data["SmsSid"]?.ToString();
        }
        public override string? Get3cxMessageId(JObject data)
        {
            return data["SmsSid"]?.ToString();
        }
        public override string? GetDestination(JObject data)
        {
            return data["To"]?.ToString();
        }
        public override (Uri, string)[] GetMedia(JObject data)
        {
            var attachments = new List<(Uri, string)>();
            // Only MediaUrl0 to MediaUrl9 are checked, so attachments past the tenth are ignored,
            // and missing or empty indexes are skipped.
            for (int i=0; i<10; i++)
            {
                var mediaUri = data[$"MediaUrl{i}"]?.ToString();
                if (!string.IsNullOrEmpty(mediaUri))
                {
                    var builder = new UriBuilder(mediaUri);
                    var type = data[$"MediaContentType{i}"]?.ToString();
                    string ext = "";
                    if (!string.IsNullOrEmpty(type))
                    {
                        // The subtype becomes the extension; for example, "image/jpeg" with a path
                        // ending "/ME12" gives "ME12.jpeg". A type without a slash adds no
                        // extension.
                        var parts = type.Split('/');
                        ext = parts.Length > 1? "."+parts[1]: "";
                    }
                    attachments.Add((builder.Uri, Path.GetFileName(builder.Path) + ext));
                }
            }
            return attachments.ToArray();
        }
        public override string? GetMessage(JObject data)
        {
            return data["Body"]?.ToString();
        }
        public override DateTime GetSentAt(JObject data)
        {
            // No webhook timestamp is read; the time of processing in UTC stands in for the send
            // time.
            return DateTime.UtcNow;
        }
        public override string? GetSource(JObject data)
        {
            return data["From"]?.ToString();
        }
        public override bool IsDelivered(JObject data)
        {
            return data["SmsStatus"]?.ToString() == "delivered";
        }
        public override bool IsFailed(JObject data)
        {
            var status = data["SmsStatus"]?.ToString();
            return status == "failed" || status == "undelivered";
        }
        public override bool CanIgnore(JObject data)
        {
            // Callbacks with status "sent" are reported as ignorable and are neither delivered nor
            // failed.
            return data["SmsStatus"]?.ToString() == "sent";
        }

        public override bool IsIncomingMessage(JObject data)
        {
            return data["SmsStatus"]?.ToString() == "received"; // Body,MessageSid,AccountSid,MessagingServiceSid,From,To,MediaContentType0,MediaUrl0,OriginalRepliedMessageSid,NumMedia,NumSegments,OriginalRepliedMessageSender,ReferralNumMedia,FromCity,FromState,FromZip,FromCountry,SmsMessageSid,ToCity,ToState,ToZip,ToCountry,ApiVersion,SmsStatus,MessageStatus
        }

        protected override void ProcessSendResponse(bool isOK, string response, ChatMessage message, ChatPartyInfo cnv, ChatRecipient receiver)
        {
            if (isOK)
            {

                // Only messages that already have an Id are tracked for delivery. The response
                // must be a JSON object, because JObject.Parse throws on anything else.
                if (message.Id.HasValue)
                {
                    var json = JObject.Parse(response);
                    string smsId = json["sid"]?.ToString()!;
                    AddToDelivery(smsId, message.Id.Value, cnv, receiver);
                }
            }
        }
    }
}
