/*
 * Base class for SMS gateway providers that relays SMS traffic between an external provider's HTTP
 * API and the phone system's chat service. Webhook payloads enter through OnMessageFromProvider,
 * which uses the abstract parsing hooks to decide whether a payload is an incoming text, an
 * incoming media message, a delivery report or a failure report. Outbound chat goes through
 * SendMessage and DoSendMessage, which build the provider request through CreateRequest and
 * ProviderUri. When delivery is supported, each successful send is stored by message id in a
 * shared map, and later delivery or failure reports take it out again. Both shared collections are
 * guarded by locks, since webhooks and sends may run concurrently.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using MyPhone.Notifications;
using SOLLAVEX.Configuration;
using DateTime = System.DateTime;
using ExtensionUtils;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using System;
using Newtonsoft.Json;

namespace _BRIVOLIA.GatewayService.Server.SmsProviders
{
  internal abstract class BaseSmsProvider : ISmsProviderService
  {
    /// <summary>
    /// Logger and gateway connection, set once in the constructor; the gateway carries all chat
    /// requests, trunk lookups and conversation closing.
    /// </summary>
    private ILogger _logger;
    private IGatewayService _gatewayService;
    /// <summary>
    /// Pending delivery confirmations keyed by the outbound message id: the local message id, the
    /// conversation and the receiver. Entries are added after a successful send and removed when a
    /// delivery or failure report for that id arrives; ids that never get a report stay. Always
    /// accessed under a lock on itself.
    /// </summary>
    private readonly Dictionary<string, (int, ChatPartyInfo, ChatRecipient)> _deliveries;
    /// <summary>
    /// External message ids whose webhook is being handled right now, so a repeated webhook for the
    /// same id is dropped while the first is still in progress. Always accessed under a lock on
    /// itself.
    /// </summary>
    private readonly HashSet<string> _processing;

    protected readonly IPhoneSystem phoneSystem;

    protected readonly IHttpClientFactory httpClientFactory;
    public abstract string Name { get; }

    public abstract string DefaultUrl { get; }

    public abstract string Authorization(ExternalLine provider);

    public abstract HttpContent CreateRequest(ExternalLine provider, string from, string to, string message,
      string msgId, ChatFile file);

    public abstract string ExtractMessageId(JObject data);

    public abstract bool IsIncomingMessage(JObject data);
    public abstract bool IsDelivered(JObject data);
    public abstract bool IsFailed(JObject data);

    public abstract string GetSource(JObject data);
    public abstract string GetDestination(JObject data);
    public abstract string GetMessage(JObject data);
    public abstract DateTime GetSentAt(JObject data);
    public abstract (Uri, string)[] GetMedia(JObject data);

    public abstract string Get3cxMessageId(JObject data);

    /// <summary>
    /// When false, ProcessSendResponse records nothing, so delivery and failure reports can never
    /// be matched to a sent message.
    /// </summary>
    public abstract bool DeliverySupported { get; }

    #region -------------- Base Methods ---------------------

    protected BaseSmsProvider(IPhoneSystem phoneSystem, ILogger logger, IGatewayService gatewayService, IHttpClientFactory httpClientFactory)
    {
      _logger = logger;
      _gatewayService = gatewayService;
      _deliveries = new Dictionary<string, (int, ChatPartyInfo, ChatRecipient)>();
      _processing = new HashSet<string>();
      this.phoneSystem = phoneSystem;
      this.httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Consulted only after the incoming, delivered and failed checks have all returned false;
    /// returning true there logs the payload instead of reporting it as unknown.
    /// </summary>
    public virtual bool CanIgnore(JObject data)
    {
      return false;
    }

    public virtual Uri ProviderUri(ExternalLine provider, string from)
    {
      var url_template = provider.GetPropertyValue("PROVIDER_URL") ?? DefaultUrl;

      url_template = url_template.Replace("{from}", from);
      int start = url_template.IndexOf('{');
      while (start != -1)
      {
        // The closing brace is searched from the start of the string, so each placeholder is found
        // as the first '{' together with the first '}'.
        int end = url_template.IndexOf('}');
        string value = url_template.Substring(start + 1, end - start - 1);
        string replace_with = provider.GetPropertyValue(value);
        url_template = url_template.Replace("{" + value + "}", replace_with);
        start = url_template.IndexOf('{');
      }

      return new UriBuilder(url_template).Uri;
    }

    public void CloseConversation(int cnvId)
    {
      this._gatewayService.CloseConversation(cnvId);
    }

    /// <summary>
    /// Base rule accepts any non-empty address; providers can override it to add format checks.
    /// </summary>
    public virtual bool IsAddressValid(string addr)
    {
      if (string.IsNullOrEmpty(addr))
        return false;
      return true;
    }

    /// <summary>
    ///   Sends a ResponseMyMessages with the incoming message.
    ///   Permits to trigger the event on myphone side.
    /// </summary>
    /// <returns>an empty string if everythis is ok, "deleted" if the config has been deleted, "disabled" if the gateway is disabled</returns>
    private async Task<string> SendMessageToPbx(ChatPartyInfo cnv, string externalMessageId, string message, DateTime sent, ChatRecipientEx sender)
    {
      // Value is read without a check; the caller has already returned when IdConversation is
      // null.
      var cnvId = cnv.IdConversation.Value;

      var cmd = new ResponseMyMessages();

      // An external id of more than 64 characters keeps only its last 64. Without an external id,
      // a new GUID in "N" format (32 hex digits) is used, so the message still gets a unique
      // global id.
      var msgGid = externalMessageId ?? Guid.NewGuid().ToString("N");

      if (msgGid.Length > 64)
      {
        msgGid = msgGid.Substring(msgGid.Length - 64);
      }

      // notify all participants
      var chatMessage = new ChatMessage
      {
        IdConversation = cnvId,
        Message = message,
        IsNew = true,
        PartyNew = cnv.Party,
        Time = sent,
        MessageType = ChatMessageType.CMT_Normal,
        CnvGid = cnv.CnvGid,
        MsgGid = msgGid
      };

      // Every conversation participant gets a not-delivered, unread entry. Only the one whose
      // recipient id matches the sender is flagged as sender.
      foreach (var recipient in cnv.Recipients)
      {
        var recipientRef = new ChatRecipientRef()
        {
          IdRecipient = recipient.Recipient.IdRecipient,
          IsSender = false,
          IsRead = false,
          Delivery = ChatDeliveryStatus.CDS_NotDelivered,
          MemberGid = recipient.Recipient.MemberGid
        };

        if (recipient.Recipient.IdRecipient == sender.Recipient.IdRecipient)
          recipientRef.IsSender = true;

        chatMessage.Recipients.Add(recipientRef);
      }

      chatMessage.SenderNumber = sender.Recipient.ExtNumber;
      chatMessage.SenderBridgeNumber = sender.Recipient.BridgeNumber;
      chatMessage.SenderName = sender.Recipient.Name;
      cmd.Messages.Add(chatMessage);

      var response = await _gatewayService.RequestAsync(cmd);

      if (response is ResponseAcknowledge ack)
      {
        if (ack.Success == true)
        {
          // The first acknowledgement parameter is parsed as the created message id and used only
          // for the trace log. It becomes 0 if it is missing or not numeric.
          int.TryParse(ack.Parameters.FirstOrDefault(), out int messageId);
          _logger.LogTrace("{Name}: ResponseMyMessages was sent successfully to myphone. Id={MessageId}", Name, messageId);
        }
        else
        {
          if (ack.ErrorType == ErrorCodes.ChatIsDisabled)
            return "disabled";
          if (ack.ErrorType == ErrorCodes.InvalidOperation)
          {
            CloseConversation(cnvId);
            return "deleted";
          }
        }
      }
      else if (response is AnonymousSessionClosed)
      {
        // unrecoverable error, just close the conversation
        CloseConversation(cnvId);
        return "deleted";
      }
      return "";
    }

    /// <summary>
    ///   A request gets received by a SMS provider webhook.
    /// </summary>
    public async Task<string> OnMessageFromProvider(ExternalLine provider, JObject data)
    {
      if (!_gatewayService.IsConnected)
        return "too early";

      var externalMessageId = ExtractMessageId(data);
      // Deduplication applies only when the payload has an external id. The id is removed again in
      // the finally block, so a later retry with the same id is processed normally once the first
      // attempt finishes.
      if (externalMessageId != null)
        lock (_processing)
        {
          if (_processing.Contains(externalMessageId))
            return ""; // already in process, ignore it

          _processing.Add(externalMessageId);
        }

      string errorMessage = "";
      // Set only by the delivery and failure branches. In the address checks it is still null, so
      // those reports carry no trunk number.
      ChatRecipientEx senderParticipant = null;

      try
      {
        if (IsIncomingMessage(data))
        {
          var src = GetSource(data);
          if (src == null || !IsAddressValid(src))
          {
            errorMessage = "Received request with invalid 'from' address: " + src;
            _logger.LogWarning("{Name}: {ErrorMessage}", Name, errorMessage);
            ReportError(errorMessage, senderParticipant);
            return "";
          }

          var dst = GetDestination(data);
          if (!IsAddressValid(dst))
          {
            errorMessage = "Received request with invalid 'to' address: " + dst;
            _logger.LogWarning("{Name}: {ErrorMessage}", Name, errorMessage);
            ReportError(errorMessage, senderParticipant);
            return "";
          }

          // Resolves or creates the conversation for the source and destination pair on this
          // trunk. A missing conversation id ends processing silently.
          var (cnv, sender) = await _gatewayService.GetContext(provider, Name, src, dst);
          if (cnv?.IdConversation == null)
            return "";

          if (sender == null)
          {
            _logger.LogError("Cannot find participant with number {Number}", src);
            return "";
          }

          string msg = GetMessage(data);
          var sent = GetSentAt(data);
          var mediaFileUrls = GetMedia(data);

          // ensure message is no longer than 20k to avoid them to get rejected by us (SCR-247041) or by our SMS provider
          if (msg != null && msg.Length > 20000)
            msg = msg.Substring(0, 20000);

          // A text-only message is forwarded only if it has text; an empty body with no media is
          // dropped.
          if (mediaFileUrls.Length == 0)
          {
            if (string.IsNullOrEmpty(msg))
              return "";

            var after_sent = await SendMessageToPbx(cnv, externalMessageId, msg, sent, sender);
            if (after_sent != "")
              return after_sent;
          }
          else
          {
            // Media items are handled one at a time. A non-HTTP(S) URL, an empty file name, or any
            // acknowledgement error returns at once and skips the remaining items.
            foreach (var (url, filename) in mediaFileUrls)
            {
              if (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps)
                return "";
              var name = filename;
              if (string.IsNullOrEmpty(name))
                return "";

              // Registers the file with the chat service first. The reply either gives the upload
              // target or reports why the file is refused.
              var notifyFileUpload = new RequestSendChatFile
              {
                IdConversation = cnv.IdConversation.Value,
                Name = name,
                IdSender = sender.Recipient.IdRecipient,
                Message = msg
              };
              var respFileUpload = await _gatewayService.RequestAsync(notifyFileUpload);

              if (respFileUpload is NotificationChatFileProgress chatFileInfo)
              {
                _logger.LogTrace("{Name}: Got NotificationChatFileProgress. Id={MessageId}", Name, chatFileInfo.Id);

                var destLink = chatFileInfo.File.FileLink;
                var uriBuilder = new UriBuilder(_gatewayService.ChannelUri);
                // A relative file link is placed under "myphone/uploadchatfile/" on the channel
                // URI. An absolute http link is used as the upload URL unchanged.
                if (!destLink.StartsWith("http", StringComparison.Ordinal))
                  uriBuilder.Path = "myphone/uploadchatfile/" + destLink;
                else
                  uriBuilder = new UriBuilder(destLink);

                using (var clientForDownloadingContent = httpClientFactory.CreateClient())
                {
                  // prepare mediafile provider download
                  PrepareDownloader(provider, clientForDownloadingContent);

                  // The provider's media is streamed straight into the upload request without
                  // being buffered in full. A failed upload is only logged and the loop continues.
                  using (var body = await clientForDownloadingContent.GetStreamAsync(url))
                  {
                    using (var clientForUploadingContent = httpClientFactory.CreateClient())
                    {
                      // The upload is authorised by the gateway's current session id rather than
                      // by the provider credentials.
                      clientForUploadingContent.DefaultRequestHeaders.Add("MyPhoneSession", _gatewayService.SessionId);

                      _logger.LogTrace("{Name}: Uploading content of `{Url}` to myphone...", Name, url);
                      using (var uploadContent = new StreamContent(body))
                      using (var uploadResponse = await clientForUploadingContent.PostAsync(uriBuilder.Uri, uploadContent))
                      {
                        if (!uploadResponse.IsSuccessStatusCode)
                          _logger.LogError("{Name}: Uploading content of `{Url}` to myphone failed. Status: {StatusCode}", Name, url, (int)uploadResponse.StatusCode);
                      }
                    }
                  }
                }
              }
              else if (respFileUpload is ResponseAcknowledge respErr)
              {
                if (respErr.ErrorType == ErrorCodes.ChatIsDisabled)
                  return "disabled";
                else if (respErr.ErrorType == ErrorCodes.InvalidOperation)
                {
                  CloseConversation(cnv.IdConversation.Value);
                  return "deleted";
                }
                else if (respErr.ErrorType == ErrorCodes.InvalidValue && respErr.Parameters.FirstOrDefault() == "Name")
                {
                  // report sending is suppressed
                  if (string.IsNullOrEmpty(msg))
                    msg = string.Empty;
                  else
                    msg += "\r\n";
                  msg = msg + "File " + name + " has been blocked for security reasons.";

                  return await SendMessageToPbx(cnv, externalMessageId, msg, sent, sender);
                }
              }
              else if (respFileUpload is AnonymousSessionClosed)
              {
                CloseConversation(cnv.IdConversation.Value);
                return "deleted";
              }
            }
          }
        }
        else if (IsDelivered(data))
        {
          // The id is looked up and removed in one locked step, so only the first report for a
          // sent message updates its status. A report with an unknown or already used id is
          // ignored.
          if (Get3cxMessageId(data) is string id && TryTakeDelivery(id, out var location))
          {
            // The status is applied only if the stored receiver is still an external participant
            // of the stored conversation.
            var priRecipient = location.Item2.Recipients.FirstOrDefault(x =>
              x.Recipient.RecipientType == ChatRecipientType.CRT_External && x.Recipient.IdRecipient == location.Item3.IdRecipient);
            senderParticipant = priRecipient;
            if (priRecipient != null)
            {
              var status = new NotificationChatMessageStatus()
              {
                RecipientStatus = new ChatRecipientRef()
                {
                  Delivery = ChatDeliveryStatus.CDS_Delivered,
                  IsRead = true,
                  IsSender = false,
                  IdRecipient = priRecipient.Recipient.IdRecipient,
                  MemberGid = priRecipient.Recipient.MemberGid
                },
                IdConversation = location.Item2.IdConversation
              };
              status.IdMessage.Add(location.Item1);

              await _gatewayService.RequestAsync(status);
            }
          }
        }
        else if (IsFailed(data))
        {
          if (Get3cxMessageId(data) is string id && TryTakeDelivery(id, out var location))
          {
            var priRecipient = location.Item2.Recipients.FirstOrDefault(x =>
              x.Recipient.RecipientType == ChatRecipientType.CRT_External && x.Recipient.IdRecipient == location.Item3.IdRecipient);
            senderParticipant = priRecipient;
            if (priRecipient != null)
            {
              var status = new NotificationChatMessageStatus()
              {
                RecipientStatus = new ChatRecipientRef()
                {
                  Delivery = ChatDeliveryStatus.CDS_Failed,
                  IsRead = false,
                  IsSender = false,
                  IdRecipient = priRecipient.Recipient.IdRecipient,
                  MemberGid = priRecipient.Recipient.MemberGid
                },
                IdConversation = location.Item2.IdConversation
              };
              status.IdMessage.Add(location.Item1);

              await _gatewayService.RequestAsync(status);

              // BridgeNumber is split at the first '.' and its first part is used as the trunk
              // number. The failure is then also written to the phone-system event log with the
              // whole payload.
              var external_number = priRecipient.Recipient.BridgeNumber.Split('.')[0];
              var exernal_line = FindProvider(external_number);

              phoneSystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Warning, "Web Manager", 30030, exernal_line?.GetPrimaryGroup()?.Number, new string[] { Name, priRecipient.Recipient.BridgeNumber, priRecipient.Recipient.ExtNumber, data.ToString() }, true);
            }
          }
        }
        else if (CanIgnore(data))
        {
          _logger.LogInformation("{Name}: received message is in ignore list", Name);
        }
        else
        {
          errorMessage = $"Unknown message received: {data}";
          _logger.LogError("{Name}: {ErrorMessage}", Name, errorMessage);
        }
      }
      catch (Exception exc)
      {
        _logger.LogError("Overall error processing message from provider: {Message}", exc.Message);
        errorMessage = exc.Message;
      }
      finally
      {
        if (externalMessageId != null)
          lock (_processing)
          {
            _processing.Remove(externalMessageId);
          }
      }

      if (errorMessage != "")
        ReportError(errorMessage, senderParticipant);
      return "";
    }

    /// <summary>
    /// Writes event 30045 with the provider name and error text. When a participant is known, the
    /// event includes the primary group number of the trunk found from the first part of its bridge
    /// number.
    /// </summary>
    private void ReportError(string errorMessage, ChatRecipientEx me)
    {
      string sbcNumber = null;
      if (me != null)
      {
        var provider = FindProvider(me.Recipient.BridgeNumber.Split('.')[0]);
        sbcNumber = provider?.GetPrimaryGroup()?.Number;
      }
      phoneSystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Warning, "Web Manager", 30045, sbcNumber, new[] { Name, errorMessage });
    }

    /// <summary>
    /// Override this if the provider need its own HttpClient
    /// </summary>
    /// <param name="provider">trunk using the downloader</param>
    /// <param name="downloader"></param>
    protected virtual void PrepareDownloader(ExternalLine provider, HttpClient downloader)
    {
      // nothing
    }

    /// <summary>
    /// Stores a sent message for later delivery matching only when delivery is supported, the chat
    /// message already has a local id, and the provider accepted the request.
    /// </summary>
    protected virtual void ProcessSendResponse(bool isOK, string response, ChatMessage message, ChatPartyInfo cnv, ChatRecipient receiver)
    {
      if (DeliverySupported)
        if (message.Id.HasValue)
          if (isOK)
            AddToDelivery(message.MsgGid, message.Id.Value, cnv, receiver);
    }

    /// <summary>
    /// Empty ids are skipped. A repeated id overwrites the earlier entry, so only the latest send
    /// with that id can be confirmed.
    /// </summary>
    protected virtual void AddToDelivery(string extMsgId, int locMsgId, ChatPartyInfo cnv, ChatRecipient receiver)
    {
      if (!string.IsNullOrEmpty(extMsgId))
        lock (_deliveries)
        {
          this._deliveries[extMsgId] = (locMsgId, cnv, receiver);
        }
    }

    private bool TryTakeDelivery(string id, out (int, ChatPartyInfo, ChatRecipient) location)
    {
      lock (_deliveries)
        return _deliveries.Remove(id, out location);
    }

    /// <summary>
    /// Sends using the chat message's global id as the provider message id. Returns "" on success,
    /// or otherwise the provider's response body or a lookup error text.
    /// </summary>
    public async Task<string> SendMessage(ChatMessage message, ChatPartyInfo cnv, ChatRecipientEx receiver)
    {
      var (isOK, response) = await DoSendMessage(message.MsgGid, message.Message, receiver, message.File);

      ProcessSendResponse(isOK, response, message, cnv, receiver.Recipient);

      return isOK ? "" : response;
    }

    protected ExternalLine FindProvider(string from)
    {
      return _gatewayService.GetTrunkByTypeAndNumber(this.Name, from);
    }

    protected virtual async Task<(bool isOK, string response)> DoSendMessage(
      string msgId,
      string message,
      ChatRecipientEx receiver,
      ChatFile file)
    {
      // The sending trunk is found from the part of the receiver's bridge number before the first
      // '.'. That same number is also used as the "from" number in the request and the URL.
      var number = receiver.Recipient.BridgeNumber.Split('.')[0];
      var provider = FindProvider(number);
      HttpContent request = null;
      // The trunk object is disposed when the send ends, including when the lookup returns null.
      using (provider)
      {
        if (provider == null)
        {
          var response = $"Cannot find provider for number {number}";
          _logger.LogError("Cannot find provider for number {Number}", number);
          return (false, response);
        }

        using (var client = httpClientFactory.CreateClient())
          try
          {
            var auth = Authorization(provider);
            // No Authorization header is sent when the provider returns null.
            if (auth != null)
              client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", auth);

            request = CreateRequest(provider, number, receiver.Recipient.ExtNumber, message, msgId, file);

            // The content type is always set to JSON, replacing whatever content type
            // CreateRequest set.
            request.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            _logger.LogDebug("{Name}: sending message from {ExtNumberFrom} to {ExtNumberTo}. msgId={MessageId}", Name, number, receiver.Recipient.ExtNumber, msgId);
            using (var response = await client.PostAsync(ProviderUri(provider, number), request))
            {
              var error = await response.Content.ReadAsStringAsync();
              // Only HTTP status codes 200 to 202 (OK, Created, Accepted) count as success. A 204
              // or any redirect is treated as a failure, and the response body is returned as the
              // error.
              if (response.StatusCode >= System.Net.HttpStatusCode.OK && response.StatusCode <= System.Net.HttpStatusCode.Accepted)
                return (true, error);

              _logger.LogError("{Name}: Status: {StatusCode}, Reason: {Response}", Name, (int)response.StatusCode, error);
              return (false, error);
            }
          }
          finally
          {
            request?.Dispose();
          }
      }
    }

    /// <summary>
    /// Typing, edit and read notifications are accepted and have no effect on the SMS side.
    /// </summary>
    public Task OnChatTyping(ChatPartyInfo cnv, ChatRecipient recipient)
    {
      return Task.CompletedTask;
    }

    public Task OnMessageUpdated(ChatPartyInfo cnv, NotificationChatMessageChanged updated, ChatRecipient recipient)
    {
      return Task.CompletedTask;
    }

    public Task SendRead(ChatPartyInfo cnv, string messageId, ChatRecipient recipient)
    {
      return Task.CompletedTask;
    }

    #endregion
  }
}
