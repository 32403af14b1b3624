/*
 * Bridges a Facebook page's Messenger traffic and the phone system's chat gateway in both
 * directions. Incoming webhook payloads enter through OnMessageFromProvider, which walks each
 * messaging event into ProcessMessage; that either turns an echo into a delivered-and-read status
 * or forwards text through SendMessageToPbx and attachments through a file request followed by an
 * HTTP upload. Outgoing chat messages go through SendMessage, which posts to the Graph messages
 * endpoint and records the returned message id in _deliveries so the later echo can be matched to
 * the local message. _deliveries is the only shared mutable state and every access locks on the
 * dictionary itself. SendAction posts typing and seen indicators.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using ExtensionUtils;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using Newtonsoft.Json.Linq;
using ProtoBuf;
using SOLLAVEX.Configuration;
using DateTime = System.DateTime;
using LogEventEntryType = SOLLAVEX.Configuration.PhoneSystem.LogEventEntryType;

namespace _BRIVOLIA.GatewayService.Server.SmsProviders;

internal class FacebookProvider : ISmsProviderService
{
    private readonly IPhoneSystem _phoneSystem;
    private readonly ILogger<FacebookProvider> _logger;
    private readonly IGatewayService _gatewayService;
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Maps the Graph message id returned by SendMessage to the local message id, the conversation
    /// and the external recipient it was sent to. Entries are added after a successful send and
    /// removed only when ProcessMessage handles the matching echo.
    /// </summary>
    private readonly Dictionary<string, (int, ChatPartyInfo, ChatRecipient)> _deliveries;

    public FacebookProvider(IPhoneSystem phoneSystem, ILogger<FacebookProvider> logger, IGatewayService gatewayService, IHttpClientFactory httpClientFactory)
    {
        _phoneSystem = phoneSystem;
        _logger = logger;
        _gatewayService = gatewayService;
        _httpClientFactory = httpClientFactory;
        _deliveries = new Dictionary<string, (int, ChatPartyInfo, ChatRecipient)>();
    }

    /// <summary>
    /// Used as the trunk type key in GetTrunkByTypeAndNumber and GetContext, as the label in logs
    /// and as the first parameter of reported log events.
    /// </summary>
    public string Name => "facebook";

    /// <summary>
    /// Returns "" for handled payloads; per-event failures are reported as log events instead of
    /// being returned, so one bad event does not stop the others in the same payload.
    /// </summary>
    public async Task<string> OnMessageFromProvider(ExternalLine provider, JObject data)
    {
        // Checked before the connection test, so a payload without a non-empty entry array is
        // answered with "" even while the gateway is disconnected.
        if (data["entry"] is not JArray { HasValues: true } entries)
        {
            return "";
        }

        if (!_gatewayService.IsConnected)
        {
            // Nothing in the payload is processed in this case.
            return "too early";
        }

        foreach (JToken entry in entries)
        {
            if (entry["messaging"] is JArray { HasValues: true } messaging)
            {
                foreach (JToken messagingEvent in messaging)
                {
                    // A missing timestamp becomes 0 through GetValueOrDefault, which is the Unix
                    // epoch, not now; only a conversion that throws leaves UtcNow in place. The
                    // DateTime taken from the offset carries the UTC wall-clock value.
                    DateTime sent = DateTime.UtcNow;
                    try
                    {
                        long? unixTimeMilliseconds = messagingEvent["timestamp"]?.Value<long>();
                        sent = DateTimeOffset.FromUnixTimeMilliseconds(unixTimeMilliseconds.GetValueOrDefault(0L)).DateTime;
                    }
                    catch
                    {
                    }

                    string error;
                    string senderId = messagingEvent["sender"]?["id"]?.ToString();
                    // An empty sender is rejected, while the recipient below is only checked for
                    // null, so an empty recipient id still reaches ProcessMessage.
                    if (string.IsNullOrEmpty(senderId))
                    {
                        error = "invalid sender field";
                    }
                    else
                    {
                        string recipientId = messagingEvent["recipient"]?["id"]?.ToString();
                        if (recipientId == null)
                        {
                            error = "invalid recipient field";
                        }
                        else
                        {
                            try
                            {
                                // repeat false allows ProcessMessage one retry of its own after it
                                // closes a conversation the gateway refused.
                                error = await ProcessMessage(provider, messagingEvent["message"], senderId, recipientId, sent, repeat: false);
                            }
                            catch (Exception ex)
                            {
                                error = ex.Message;
                            }
                        }
                    }

                    // "" means handled or deliberately ignored; any other text, including a caught
                    // exception message, becomes a 30045 event.
                    if (error != "")
                    {
                        // The primary group number may be null when the line has no primary group.
                        _phoneSystem.ReportLogEvent(LogEventEntryType.Error, "Web Manager", 30045, ExtensionExtensions.GetPrimaryGroup(provider)?.Number, new string[2] { Name, error }, false);
                    }
                }
            }
        }

        return "";
    }

    /// <summary>
    /// Returns the raw JSON body only on HTTP 200 and null otherwise; the body is read and logged
    /// whatever the status. ProcessMessage hands this as the profile callback to GetContext.
    /// </summary>
    private async Task<string> GetUserProfile(ExternalLine provider, string userId)
    {
        using HttpClient httpClient = _httpClientFactory.CreateClient();
        using HttpResponseMessage httpResponseMessage = await httpClient.GetAsync("https://graph.facebook.com/" + userId + "?fields=first_name,last_name,email,profile_pic&access_token=" + provider.GetPropertyValue("PAGE_ACCESS_TOKEN"));
        string result = await httpResponseMessage.Content.ReadAsStringAsync();
        _logger.LogDebug("{Name}: Status: {StatusCode}, Reason: {Response}", Name, (int)httpResponseMessage.StatusCode, result);
        if (httpResponseMessage.StatusCode == HttpStatusCode.OK)
        {
            return result;
        }

        return null;
    }

    /// <summary>
    /// Returns "" when the event is handled or ignored and an error text otherwise. Echoes,
    /// attachment messages and text messages take separate branches; when the gateway reports the
    /// conversation unusable, the conversation is closed and the whole message is processed once
    /// more with repeat set, and a second such failure returns "" quietly.
    /// </summary>
    private async Task<string> ProcessMessage(ExternalLine provider, JToken message, string src, string dest, DateTime sent, bool repeat)
    {
        if (message == null)
        {
            return "";
        }

        // Echoes are copies of messages the page sent, including those sent by SendMessage.
        bool isEcho = (bool?)message["is_echo"] ?? false;
        string externalMessageId = message["mid"]?.ToString();
        if (externalMessageId == null)
        {
            return "invalid message id";
        }

        // Keeps the last 128 characters for the gateway; for a 150-character mid, Substring(22)
        // keeps characters 22 through 149. The echo lookup uses the full id because SendMessage
        // stored the full id.
        string safeMsgGid = externalMessageId;
        if (safeMsgGid.Length > 128)
        {
            safeMsgGid = safeMsgGid.Substring(safeMsgGid.Length - 128);
        }

        string replyOnMsgGid = message["reply_to"]?["mid"]?.ToString();
        ChatPartyInfo cnv;
        ChatRecipientEx sender;
        if (isEcho)
        {
            (int, ChatPartyInfo, ChatRecipient) delivery;
            bool found;
            // Locked because SendMessage adds entries concurrently; the gateway request below runs
            // outside the lock.
            lock (_deliveries)
            {
                found = _deliveries.TryGetValue(externalMessageId, out delivery);
            }

            if (found)
            {
                // Finds, in the stored conversation, the external participant the message was sent
                // to; if it is no longer present the echo is dropped and its entry stays.
                sender = delivery.Item2.Recipients.FirstOrDefault((ChatRecipientEx x) => x.Recipient.RecipientType == ChatRecipientType.CRT_External && x.Recipient.IdRecipient == delivery.Item3.IdRecipient);
                if (sender == null)
                {
                    return "";
                }

                // Marks the message as delivered and read for that recipient.
                NotificationChatMessageStatus status = new NotificationChatMessageStatus
                {
                    RecipientStatus = new ChatRecipientRef
                    {
                        Delivery = ChatDeliveryStatus.CDS_Delivered,
                        IsRead = true,
                        IsSender = false,
                        IdRecipient = sender.Recipient.IdRecipient,
                        MemberGid = sender.Recipient.MemberGid
                    },
                    IdConversation = delivery.Item2.IdConversation
                };
                status.IdMessage.Add(delivery.Item1);
                status.MsgGid.Add(externalMessageId);
                await _gatewayService.RequestAsync(status);
                // Removed only after the status request completes; if RequestAsync throws, the
                // entry remains and the exception reaches OnMessageFromProvider as error text.
                lock (_deliveries)
                {
                    _deliveries.Remove(externalMessageId);
                }
            }
            // Echoes with no stored entry, such as messages sent from outside this class, are
            // ignored.
            return "";
        }
        // Lazy so the gateway context is looked up only when there is something to forward;
        // .Result blocks until GetContext finishes. dontCreate is passed as true, and the callback
        // fetches the sender's profile.
        Lazy<(ChatPartyInfo, ChatRecipientEx)> cnvGetter = new Lazy<(ChatPartyInfo, ChatRecipientEx)>(() => _gatewayService.GetContext(provider, Name, src, dest, async delegate
        {
            return await GetUserProfile(provider, src);
        }, dontCreate: true).Result);
        string text = message["text"]?.ToString();
        JToken attachments = message["attachments"];
        // When attachments exist the text branch is skipped; text is then used only as the caption
        // of a blocked-file notice.
        if (attachments != null)
        {
            foreach (JToken attachment in attachments)
            {
                string link = attachment["payload"]?["url"]?.ToString();
                // Only absolute http or https URLs are downloaded; anything else is skipped.
                if (!Uri.TryCreate(link, UriKind.Absolute, out var outUri) || (outUri.Scheme != Uri.UriSchemeHttp && outUri.Scheme != Uri.UriSchemeHttps))
                {
                    continue;
                }

                DateTime now = DateTime.Now;
                // A year-to-second local timestamp plus the URL's extension, for example a
                // 14-digit stamp followed by ".jpg" for a path ending in photo.jpg.
                string fileName = now.ToString("yyyyMMddHHmmss") + Path.GetExtension(outUri.LocalPath);
                (cnv, sender) = cnvGetter.Value;
                // With no routing, the loop stops and the check after the branches reports the
                // routing error.
                if (cnv == null || sender == null)
                {
                    break;
                }

                // Asks the gateway to create the file message; the kind of response decides what
                // follows.
                RequestSendChatFile request = new RequestSendChatFile
                {
                    IdConversation = cnv.IdConversation,
                    Name = fileName,
                    IdSender = sender.Recipient.IdRecipient,
                    ReplyOnMsgGid = replyOnMsgGid,
                    MsgGid = safeMsgGid
                };
                IExtensible response = await _gatewayService.RequestAsync(request);
                // Progress means the gateway accepted the file and expects its content to be
                // uploaded.
                if (response is NotificationChatFileProgress progress)
                {
                    _logger.LogTrace("{Name}: Got NotificationChatFileProgress. Id={MessageId}", Name, progress.Id);
                    string fileLink = progress.File.FileLink;
                    // A relative file link is placed under the channel URI's upload path; a link
                    // starting with "http" is used as is.
                    UriBuilder uriBuilder = new UriBuilder(_gatewayService.ChannelUri);
                    if (!fileLink.StartsWith("http", StringComparison.Ordinal))
                    {
                        uriBuilder.Path = "myphone/uploadchatfile/" + fileLink;
                    }
                    else
                    {
                        uriBuilder = new UriBuilder(fileLink);
                    }

                    // The attachment is streamed from its source URL straight into the POST body,
                    // authenticated with the session header. An upload failure is only logged and
                    // the loop moves to the next attachment.
                    using (HttpClient downloader = _httpClientFactory.CreateClient())
                    {
                        using Stream stream = await downloader.GetStreamAsync(outUri);
                        using HttpClient client = _httpClientFactory.CreateClient();
                        client.DefaultRequestHeaders.Add("MyPhoneSession", _gatewayService.SessionId);
                        _logger.LogTrace("{Name}: Uploading content of `{Url}` to myphone...", Name, link);
                        using HttpResponseMessage uploadResponse = await client.PostAsync(uriBuilder.Uri, new StreamContent(stream));
                        if (!uploadResponse.IsSuccessStatusCode)
                        {
                            _logger.LogError("{Name}: Uploading content of `{Url}` to myphone failed. Status: {StatusCode}", Name, link, (int)uploadResponse.StatusCode);
                        }
                    }

                    continue;
                }

                if (response is ResponseAcknowledge acknowledge)
                {
                    ErrorCodes? errorType;
                    // Chat being disabled stops processing of the remaining attachments.
                    if (acknowledge.ErrorType == ErrorCodes.ChatIsDisabled)
                    {
                        return "chat is disabled";
                    }

                    errorType = acknowledge.ErrorType;
                    // InvalidOperation is taken as an unusable conversation: close it and
                    // reprocess once.
                    if (errorType == ErrorCodes.InvalidOperation)
                    {
                        CloseConversation(cnv.IdConversation);
                        if (!repeat)
                        {
                            return await ProcessMessage(provider, message, src, dest, sent, repeat: true);
                        }
                        return "";
                    }

                    errorType = acknowledge.ErrorType;
                    // An InvalidValue naming "Name" means the file was rejected, so a text notice
                    // is sent to the conversation instead.
                    if (errorType == ErrorCodes.InvalidValue && acknowledge.Parameters.FirstOrDefault() == "Name")
                    {
                        // Caption capped at 10000 characters; "hi" becomes "hi\r\n" followed by
                        // the notice, while null or empty text leaves just the notice.
                        text = ((!string.IsNullOrEmpty(text)) ? (((text.Length <= 10000) ? text : text.Substring(0, 10000)) + "\r\n") : string.Empty);
                        text = text + "File " + fileName + " has been blocked for security reasons.";
                        IExtensible blockedResponse = await SendMessageToPbx(cnv, text, sent, sender, safeMsgGid, replyOnMsgGid);
                        if (blockedResponse is ResponseAcknowledge blockedAcknowledge)
                        {
                            if (blockedAcknowledge.Success == true)
                            {
                                // The first parameter is expected to be the new message id; a
                                // parse failure logs 0.
                                int.TryParse(blockedAcknowledge.Parameters.FirstOrDefault(), out var messageId);
                                _logger.LogTrace("{Name}: ResponseMyMessages was sent successfully to myphone. Id={MessageId}", Name, messageId);
                            }
                            else
                            {
                                errorType = blockedAcknowledge.ErrorType;
                                if (errorType == ErrorCodes.ChatIsDisabled)
                                {
                                    return "chat is disabled";
                                }

                                errorType = blockedAcknowledge.ErrorType;
                                if (errorType == ErrorCodes.InvalidOperation)
                                {
                                    CloseConversation(cnv.IdConversation);
                                    if (!repeat)
                                    {
                                        return await ProcessMessage(provider, message, src, dest, sent, repeat: true);
                                    }
                                    return "";
                                }
                            }
                        }
                        else if (blockedResponse is AnonymousSessionClosed)
                        {
                            CloseConversation(cnv.IdConversation);
                            if (!repeat)
                            {
                                return await ProcessMessage(provider, message, src, dest, sent, repeat: true);
                            }
                            return "";
                        }
                    }
                    // Any other acknowledgement, including success, moves on to the next
                    // attachment.
                    continue;
                }

                if (response is AnonymousSessionClosed)
                {
                    CloseConversation(cnv.IdConversation);
                    if (!repeat)
                    {
                        return await ProcessMessage(provider, message, src, dest, sent, repeat: true);
                    }
                    return "";
                }
            }
        }
        else
        {
            // Empty text without attachments is ignored, for example sticker-only or reaction
            // events.
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }

            // Text is capped at 20000 characters before forwarding.
            if (text.Length > 20000)
            {
                text = text.Substring(0, 20000);
            }

            (cnv, sender) = cnvGetter.Value;
            if (cnv != null && sender != null)
            {
                IExtensible response = await SendMessageToPbx(cnv, text, sent, sender, safeMsgGid, replyOnMsgGid);
                if (response is ResponseAcknowledge acknowledge)
                {
                    if (acknowledge.Success == true)
                    {
                        int.TryParse(acknowledge.Parameters.FirstOrDefault(), out var messageId);
                        _logger.LogTrace("{Name}: ResponseMyMessages was sent successfully to myphone. Id={MessageId}", Name, messageId);
                    }
                    else
                    {
                        ErrorCodes? errorType;
                        if (acknowledge.ErrorType == ErrorCodes.ChatIsDisabled)
                        {
                            return "chat is disabled";
                        }

                        errorType = acknowledge.ErrorType;
                        if (errorType == ErrorCodes.InvalidOperation)
                        {
                            CloseConversation(cnv.IdConversation);
                            if (!repeat)
                            {
                                return await ProcessMessage(provider, message, src, dest, sent, repeat: true);
                            }
                            return "";
                        }
                    }
                }
                else if (response is AnonymousSessionClosed)
                {
                    CloseConversation(cnv.IdConversation);
                    if (!repeat)
                    {
                        return await ProcessMessage(provider, message, src, dest, sent, repeat: true);
                    }
                    return "";
                }
            }
        }
        // The routing error is returned only when the lookup ran and found no conversation; a
        // found conversation without a sender returns "".
        if (cnvGetter.IsValueCreated && cnvGetter.Value.Item1 == null)
        {
            string routingError = "Cannot find valid routing for incoming Facebook message to number: " + dest;
            _logger.LogError("{Name}: {ErrorMessage}", Name, routingError);
            return routingError;
        }

        return "";
    }

    /// <summary>
    /// Builds one ChatMessage for the conversation in which every participant starts undelivered
    /// and unread, flags the participant whose id matches the sender, and sends it wrapped in
    /// ResponseMyMessages. The gateway's reply is returned to the caller for interpretation.
    /// </summary>
    private async Task<IExtensible> SendMessageToPbx(ChatPartyInfo cnv, string text, DateTime sent, ChatRecipientEx sender, string safeMsgGid, string replyOnMsgGid)
    {
        ResponseMyMessages responseMyMessages = new ResponseMyMessages();
        ChatMessage chatMessage = new ChatMessage
        {
            IdConversation = cnv.IdConversation,
            Message = text,
            IsNew = true,
            PartyNew = cnv.Party,
            Time = (MyPhone.Notifications.DateTime)sent,
            MessageType = ChatMessageType.CMT_Normal,
            CnvGid = cnv.CnvGid,
            MsgGid = safeMsgGid,
            ReplyOnMsgGid = replyOnMsgGid
        };
        foreach (ChatRecipientEx recipient in cnv.Recipients)
        {
            ChatRecipientRef chatRecipientRef = new ChatRecipientRef
            {
                IdRecipient = recipient.Recipient.IdRecipient,
                IsSender = false,
                IsRead = false,
                Delivery = ChatDeliveryStatus.CDS_NotDelivered,
                MemberGid = recipient.Recipient.MemberGid
            };
            int? idRecipient = recipient.Recipient.IdRecipient;
            int? idSender = sender.Recipient.IdRecipient;
            // Ids match when both are null or both hold the same value; 5 and 5 match, but null
            // and 0 differ because HasValue differs.
            if (idRecipient.GetValueOrDefault() == idSender.GetValueOrDefault() && idRecipient.HasValue == idSender.HasValue)
            {
                chatRecipientRef.IsSender = true;
            }

            chatMessage.Recipients.Add(chatRecipientRef);
        }

        chatMessage.SenderNumber = sender.Recipient.ExtNumber;
        chatMessage.SenderBridgeNumber = sender.Recipient.BridgeNumber;
        chatMessage.SenderName = sender.Recipient.Name;
        responseMyMessages.Messages.Add(chatMessage);
        return await _gatewayService.RequestAsync(responseMyMessages);
    }

    /// <summary>
    /// A null id is ignored.
    /// </summary>
    public void CloseConversation(int? cnvId)
    {
        if (cnvId.HasValue)
        {
            _gatewayService.CloseConversation(cnvId.Value);
        }
    }

    /// <summary>
    /// Returns "" on success, "invalid message" or "provider not found" on early failure, and the
    /// raw response body on any non-200 reply.
    /// </summary>
    public async Task<string> SendMessage(ChatMessage message, ChatPartyInfo cnv, ChatRecipientEx receiver)
    {
        int? id = message.Id;
        if (!id.HasValue)
        {
            _logger.LogError("{Name}: mailformed message", Name);
            return "invalid message";
        }

        // The trunk is chosen by the bridge number's part before the first '.', for example
        // "12345.fb" gives "12345"; with no '.' the whole string is used.
        string number = receiver.Recipient.BridgeNumber.Split('.')[0];
        ExternalLine provider = _gatewayService.GetTrunkByTypeAndNumber(Name, number);
        if (provider == null)
        {
            _logger.LogError("{Name}: Cannot find a provider for {Number}", Name, number);
            return "provider not found";
        }

        using HttpClient httpClient = _httpClientFactory.CreateClient();
        string accessToken = provider.GetPropertyValue("PAGE_ACCESS_TOKEN");
        UriBuilder uriBuilder = new UriBuilder("https://graph.facebook.com/v14.0/me/messages?access_token=" + accessToken);
        int localmsgid = message.Id.Value;
        ChatFile file = message.File;
        // A non-empty file link sends an attachment typed image, audio or video, else file;
        // otherwise the message text is sent.
        JObject content = ((!string.IsNullOrEmpty(file?.FileLink))
            ? JObject.FromObject(new
            {
                recipient = new { id = receiver.Recipient.ExtNumber },
                message = new
                {
                    attachment = new
                    {
                        type = ((message.File.Type == FileType.FT_Image) ? "image" : ((message.File.Type == FileType.FT_Audio) ? "audio" : ((message.File.Type == FileType.FT_Video) ? "video" : "file"))),
                        payload = new { url = file.FileLink, is_reusable = true }
                    }
                }
            })
            : JObject.FromObject(new
            {
                recipient = new { id = receiver.Recipient.ExtNumber },
                message = new { text = message.Message }
            }));
        string json = content.ToString();
        using StringContent request = new StringContent(json, Encoding.UTF8);
        request.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        // Each call creates its own client, so adding to its default headers affects only this
        // request.
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using HttpResponseMessage httpResponseMessage = await httpClient.PostAsync(uriBuilder.Uri, request);
        string responseText = await httpResponseMessage.Content.ReadAsStringAsync();
        _logger.LogDebug("{Name}: Status: {StatusCode}, Reason: {Response}", Name, (int)httpResponseMessage.StatusCode, responseText);
        if (httpResponseMessage.StatusCode == HttpStatusCode.OK)
        {
            // The external id is written onto the caller's message and stored for echo matching;
            // Dictionary.Add throws if the same id is already present.
            string messageId = JObject.Parse(responseText)["message_id"]?.ToString();
            if (!string.IsNullOrEmpty(messageId))
            {
                message.MsgGid = messageId;
                lock (_deliveries)
                {
                    _deliveries.Add(messageId, (localmsgid, cnv, receiver.Recipient));
                }
            }
            return "";
        }

        return responseText;
    }

    /// <summary>
    /// Edits are not forwarded to Facebook.
    /// </summary>
    public Task OnMessageUpdated(ChatPartyInfo cnv, NotificationChatMessageChanged updated, ChatRecipient recipient)
    {
        return Task.CompletedTask;
    }

    public Task OnChatTyping(ChatPartyInfo cnv, ChatRecipient recipient)
    {
        return SendAction(cnv, "typing_on", recipient);
    }

    /// <summary>
    /// The message id is not used; the seen action applies to the whole conversation.
    /// </summary>
    public Task SendRead(ChatPartyInfo cnv, string messageId, ChatRecipient recipient)
    {
        return SendAction(cnv, "mark_seen", recipient);
    }

    /// <summary>
    /// Posts a sender action for the external user on the page chosen by the bridge number's
    /// prefix. HTTP errors, status 400 and up, are reported as a 30030 event with page number, user
    /// id and response body rather than thrown.
    /// </summary>
    public async Task SendAction(ChatPartyInfo cnv, string action, ChatRecipient recipient)
    {
        string from = recipient.BridgeNumber.Split('.')[0];
        ExternalLine provider = _gatewayService.GetTrunkByTypeAndNumber(Name, from);
        if (provider == null)
        {
            _logger.LogError("Cannot find a provider for {Number}", from);
            return;
        }

        using HttpClient httpClient = _httpClientFactory.CreateClient();
        string accessToken = provider.GetPropertyValue("PAGE_ACCESS_TOKEN");
        UriBuilder uriBuilder = new UriBuilder("https://graph.facebook.com/v14.0/me/messages?access_token=" + accessToken);
        string json = JObject.FromObject(new
        {
            recipient = new { id = recipient.ExtNumber },
            sender_action = action
        }).ToString();
        using StringContent request = new StringContent(json, Encoding.UTF8);
        request.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using HttpResponseMessage httpResponseMessage = await httpClient.PostAsync(uriBuilder.Uri, request);
        string responseText = await httpResponseMessage.Content.ReadAsStringAsync();
        _logger.LogDebug("{Name}: Status: {StatusCode}, Reason: {Response}", Name, (int)httpResponseMessage.StatusCode, responseText);
        if ((int)httpResponseMessage.StatusCode >= 400)
        {
            _phoneSystem.ReportLogEvent(LogEventEntryType.Error, "Web Manager", 30030, ExtensionExtensions.GetPrimaryGroup(provider)?.Number, new string[4] { Name, from, recipient.ExtNumber, responseText }, true);
        }
    }
}
