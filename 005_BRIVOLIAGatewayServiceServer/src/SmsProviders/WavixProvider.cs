/*
 * Wavix SMS provider: builds JSON send requests for the Wavix messages API and reads Wavix webhook
 * payloads for the base class's webhook handling. Authentication uses the trunk's
 * MESSAGING_API_KEY in the request URL rather than a header. Sent messages include a callback URL
 * built from the phone system's external web root and the trunk's webhook property, so that status
 * reports come back to this provider.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLLAVEX.Configuration;
using DateTime = System.DateTime;

namespace _BRIVOLIA.GatewayService.Server.SmsProviders
{
  internal class WavixProvider : BaseSmsProvider
  {
    public WavixProvider(IPhoneSystem _phoneSystem, ILogger<WavixProvider> logger, IGatewayService gatewayService,
      IHttpClientFactory httpClientFactory)
      : base(_phoneSystem, logger, gatewayService, httpClientFactory)
    {
    }

    /// <summary>
    ///   Provider name, used in the interface
    ///   VERY IMPORTANT: this property is part of our web interface api, changing it will cause a break in the compatibility.
    /// </summary>
    public override string Name => "wavix";

    /// <summary>
    /// Enables the base class to record sent messages for matching later delivery and failure
    /// reports.
    /// </summary>
    public override bool DeliverySupported => true;

    public override string Authorization(ExternalLine provider)
    {
      // Returning null means the base class adds no Authorization header; the key goes into the
      // appid query of DefaultUrl.
      return null;
    }

    public override HttpContent CreateRequest(ExternalLine provider, string from, string to, string message,
      string msgId, ChatFile file)
    {
      HttpContent result;
      // Numbers are sent without their leading '+'. The message id is passed as the tag.
      if (file == null)
        result = new StringContent(
          JsonConvert.SerializeObject(new {
            from = from.TrimStart('+'),
            to = to.TrimStart('+'),
            message_body = new { text = message },
            tag = msgId,
            callback_url = phoneSystem.GetParameterValue("WEB_ROOT_EXT_SEC") + "sms/" + Name + "/" +
                           provider.GetPropertyValue("MESSAGING_WEBHOOK"),
          }),
          Encoding.UTF8);
      else
        result = new StringContent(
          JsonConvert.SerializeObject(new {
            from = from.TrimStart('+'),
            to = to.TrimStart('+'),
            message_body = new { text = string.IsNullOrEmpty(message) ? file.FileName : message, media = file.FileLink },
            tag = msgId,
            callback_url = phoneSystem.GetParameterValue("WEB_ROOT_EXT_SEC") + "sms/" + Name + "/" +
                           provider.GetPropertyValue("MESSAGING_WEBHOOK"),
          }),
          Encoding.UTF8);
      return result;
    }

    public override string DefaultUrl => "https://api.wavix.com/v2/messages?appid={MESSAGING_API_KEY}";

    public override string ExtractMessageId(JObject data)
    {
      return data["message_id"]?.ToString();
    }

    public override string GetDestination(JObject data)
    {
      var destination = data["to"]?.ToString();
      if (destination == null)
        return null;
      if (!destination.StartsWith('+'))
        destination = '+' + destination;

      return destination;
    }

    public override (Uri, string)[] GetMedia(JObject data)
    {
      try
      {
        // Each media URL becomes a pair of URI and file name, the name being the last segment of
        // its path. Any parse failure makes the method return no media, so the payload is then
        // handled as a text-only message.
        if (data["message_body"]?["media"] is JArray media && media.HasValues)
          return media.Select(x =>
             {
               var uri = new UriBuilder(x.ToString());
               return (uri.Uri, Path.GetFileName(uri.Path));
             })
             .ToArray();
      }
      catch
      {
      }

      return Array.Empty<(Uri, string)>();
    }

    public override string GetMessage(JObject data)
    {
      return data["message_body"]?["text"]?.ToString();
    }

    public override string Get3cxMessageId(JObject data)
    {
      return data["external_id"]?.ToString();
    }

    public override DateTime GetSentAt(JObject data)
    {
      // A missing or unparsable received_at falls back to the current UTC time.
      if (!DateTime.TryParse(data["received_at"]?.ToString(), out var dt))
        return DateTime.UtcNow;
      return dt;
    }

    public override string GetSource(JObject data)
    {
      // Wavix numbers are returned in '+'-prefixed form, matching the form DoSendMessage strips
      // before sending.
      var source = data["from"]?.ToString();
      if (source == null)
        return null;
      if (!source.StartsWith('+'))
        source = '+' + source;
      return source;
    }

    public override bool IsDelivered(JObject data)
    {
      return data.ContainsKey("delivered");
    }

    public override bool IsFailed(JObject data)
    {
      // Every payload that is neither incoming nor delivered is handled as a failure report.
      // Because of this, the base class never reaches CanIgnore or the unknown-message path for
      // this provider.
      return true;
    }

    public override bool IsIncomingMessage(JObject data)
    {
      return data.ContainsKey("message_body");
    }
  }
}
