/*
 * Bridges WhatsApp Cloud API webhooks and the chat gateway in both directions.
 * OnMessageFromProvider splits each webhook payload into messages and statuses. Messages go to
 * ProcessMessage, which turns media, contacts, locations, text and reactions into gateway
 * requests, either through SendMessageToPbx or through a file upload. Statuses go to
 * ProcessStatus. Agent messages leave through SendMessage and DoSendMessage, which post to the
 * Graph API and record the returned WhatsApp id in _deliveries so that later statuses can be
 * mapped back to the internal message. _processing is shared by both inbound paths to skip an item
 * whose id is still being handled.
 */
using ExtensionUtils;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;

namespace _BRIVOLIA.GatewayService.Server.SmsProviders;

using SOLLAVEX.Configuration;
using DateTime = System.DateTime;

#pragma warning disable 1591
/// <summary>
/// Keeps in-memory state that concurrent webhook calls and outbound sends share, so the duplicate
/// guard and the delivery map only see calls made on this same instance.
/// </summary>
internal class WhatsappProvider : ISmsProviderService
{
    /// <summary>
    /// Whatsapp service implementation
    /// </summary>
    /// <param name="phoneSystem"></param>
    /// <param name="logger"></param>
    /// <param name="gatewayService"></param>
    public WhatsappProvider(IPhoneSystem phoneSystem, ILogger<WhatsappProvider> logger, IGatewayService gatewayService, IHttpClientFactory httpClientFactory)
    {
        _phoneSystem = phoneSystem;
        _logger = logger;
        _gatewayService = gatewayService;
        _httpClientFactory = httpClientFactory;
        // Holds the ids of webhook messages and statuses that are currently being handled; every
        // read and write of it happens inside a lock on the set itself.
        _processing = new HashSet<string>();
        // Starts empty. Entries are added only after a successful outbound send and are removed
        // when a delivered, read or failed status arrives for that WhatsApp id.
        _deliveries = new Dictionary<string, (int, ChatPartyInfo, ChatRecipient)>();
    }

    /// <summary>
    /// Used as the trunk type when providers are looked up, and as the prefix of log lines and
    /// reported events.
    /// </summary>
    public string Name => "whatsapp";

    // do it async to respond quickly. Answer with an empty string or null if valid.
    public async Task<string> OnMessageFromProvider(ExternalLine provider, JObject data)
    {
        // A payload with no non-empty 'entry' array is acknowledged with an empty string, the same
        // answer a processed payload gets, so it is never reported back as invalid.
        if(data["entry"] is not JArray entries || !entries.Any())
        {
            return "";
        }
        
        // Returned while the gateway link is down. Per the comment above, a non-empty answer means
        // the payload was not accepted; every other exit of this method answers with the empty
        // string.
        if (!_gatewayService.IsConnected)
        {
            return "too early";
        }

        foreach (JToken entry in entries)
        {
            // A missing or empty 'changes' array only skips this entry, and the loop continues
            // with the next one.
            if (entry["changes"] is not JArray changes || !changes.Any())
            {
                continue;
            }

            foreach (JToken change in changes)
            {
                // Reset for every change so that a sender name taken from one change never carries
                // over to another.
                string? userData = null;
                JToken? value = change["value"];
                if (value != null)
                {
                    // The sender's profile name is captured only when exactly one contact comes
                    // with the change. With none or several contacts, userData stays null and no
                    // user data is passed on. For example, a profile name of Ann gives
                    // {"name":"Ann"}.
                    if (value["contacts"] is JArray contacts && contacts.Count == 1)
                    {
                        userData = JsonConvert.SerializeObject(new
                        {
                            name = contacts[0]["profile"]?["name"]?.ToString(),
                        });
                    }

                    // 'messages' and 'statuses' are handled as alternatives, so a value that holds
                    // messages is never checked for statuses.
                    if (value["messages"] is JArray messages && messages.Any())
                    {
                        // The business line's display number tells which line the message was sent
                        // to. Without it the change cannot be routed, and the continue skips the
                        // rest of this change.
                        string? destination = value["metadata"]?["display_phone_number"]?.ToString();
                        if (string.IsNullOrEmpty(destination))
                        {
                            continue;
                        }

                        // Messages are handled one at a time in timestamp order, and each is
                        // awaited before the next starts, so messages of one payload reach the
                        // chat in the order they were sent.
                        foreach (JToken msg in messages.OrderBy(x => x["timestamp"]))
                        {
                            string? externalMessageId = msg["id"]?.ToString();
                            if (!string.IsNullOrEmpty(externalMessageId)) // message can be edited
                            {
                                // If another concurrent call is already handling this id, this
                                // whole call returns at once. Later messages and changes of this
                                // payload are then not handled in this call.
                                lock (_processing)
                                {
                                    if (_processing.Contains(externalMessageId))
                                    {
                                        return "";
                                    }
                                    _processing.Add(externalMessageId);
                                }

                                // A non-empty result from ProcessMessage is an error text. An
                                // exception is turned into the same kind of text, namely its
                                // message.
                                string e = "";
                                try
                                {
                                    e = await ProcessMessage(provider, msg, externalMessageId, destination, userData, false);
                                }
                                catch (Exception ex)
                                {
                                    e = ex.Message;
                                    _logger.LogError("{Name}: Exception occured during parsing message {ExceptionMessage}", Name, msg);
                                }

                                // Both the success and the failure paths reach this release, so a
                                // later delivery of the same id is handled again instead of being
                                // treated as in flight.
                                lock (_processing)
                                {
                                    _processing.Remove(externalMessageId);
                                }

                                // Only failures go to the phone system's event log, tagged with
                                // the primary group number of the line and with the error text.
                                if (e != "")
                                {
                                    _phoneSystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Error, "Web Manager", 30045, provider.GetPrimaryGroup()?.Number, new[] { Name, e }, false);
                                }
                            }
                        }
                    }
                    else if (value["statuses"] is JArray statuses && statuses.Any())
                    {
                        // Each status gets the same in-flight guard as messages, keyed by the
                        // WhatsApp message id the status refers to.
                        foreach (JToken status in statuses)
                        {
                            string? messageId = status["id"]?.ToString();
                            if (!string.IsNullOrEmpty(messageId))
                            {
                                lock (_processing)
                                {
                                    // As with messages, a status for an id that is already in
                                    // flight ends the whole call with the empty answer.
                                    if (_processing.Contains(messageId))
                                    {
                                        return "";
                                    }
                                    _processing.Add(messageId);
                                }

                                try
                                {
                                    await ProcessStatus(provider, status, messageId);
                                }
                                catch (Exception ex)
                                {
                                    // Status failures are only logged. Unlike message failures,
                                    // nothing is written to the event log here.
                                    _logger.LogError("{Name}: Exception occured during parsing status {Status}, {ExceptionMessage}", Name, status, ex.Message);
                                }

                                lock (_processing)
                                {
                                    _processing.Remove(messageId);
                                }
                            }
                        }
                    }
                }
            }
        }

        return "";
    }

    /// <summary>
    /// Turns one webhook message into gateway calls. It returns an empty string on success or when
    /// the message is deliberately ignored, and an error text otherwise. repeat is false on the
    /// first call and true on the single retry made after the gateway reports a closed anonymous
    /// session, so the recursion stops after one retry.
    /// </summary>
    private async Task<string> ProcessMessage(ExternalLine provider, JToken msg, string externalMessageId, string destination, string? userData, bool repeat)
    {
        // destination - number of the consumer line.
        // src - number of the sender
        // always start with a plus
        if (!destination.StartsWith('+'))
        {
            // For example, 15551234 becomes +15551234. This matches the form given to the source
            // number below, so both numbers reach GetContext in the same shape.
            destination = "+" + destination;
        }

        // This receive time stays as the send time whenever the timestamp is missing or cannot be
        // converted.
        DateTime sent = DateTime.UtcNow;
        try
        {
            // The timestamp is in Unix seconds. A missing value becomes 0, the Unix epoch, while a
            // non-numeric one throws and keeps the receive time. DateTime of the resulting offset
            // is the UTC wall time with an unspecified kind.
            DateTimeOffset timestamp = DateTimeOffset.FromUnixTimeSeconds((long)(msg["timestamp"] ?? 0));
            sent = timestamp.DateTime;
        }
        catch { /* don't care */ }

        // Id of the WhatsApp message being replied to. It is passed on unchanged as ReplyOnMsgGid
        // on both the text path and the file path.
        string? replyOnMsgGid = msg["context"]?["id"]?.ToString();
        string? message = null;
        
        string? type = msg["type"]?.ToString();
        _logger.LogDebug("{Name}: received message type={Type}. id={MessageId}", Name, type, externalMessageId);
        string? source = msg["from"]?.ToString();
        // A message without a sender cannot be routed and one without a type cannot be classified,
        // so either is rejected with an error text.
        if (string.IsNullOrEmpty(source) || type == null)
        {
            return "Invalid 'from' value";
        }

        if (!source.StartsWith('+'))
        {
            source = "+" + source;
        }

        // get user data for the case we have to create a new conversation
        if (!string.IsNullOrEmpty(userData))
        {
            // The caller's profile JSON gets the sender's normalised number unless it already has
            // one. For example, {"name":"Ann"} becomes {"name":"Ann","phone_number":"+15551234"}.
            var userdata = JObject.Parse(userData);
            if (userdata["phone_number"] == null)
            {
                userdata["phone_number"] = source;
                userData = userdata.ToString();
            }
        }

        // extract file if it was attached
        string? link = null;
        string? fileName = null;
        // Media messages carry a media id rather than the file. This block derives a file name and
        // fetches a download URL for that id. Whether link ends up set then decides between the
        // file path and the text path below.
        if (type is "image" or "audio" or "document" or "video" or "sticker")
        {
            var fileId = msg[type]?["id"]?.ToString();
            // Every media type must carry an id under its own type node, because the download URL
            // is looked up by that id.
            if (string.IsNullOrEmpty(fileId))
            {
                string error = "Wrong message format. Not a whatsapp??";
                _logger.LogError("{Name}: {ErrorMessage}", Name, error);
                return error;
            }

            // For images and stickers the caption becomes both the message text and the base name,
            // falling back to 'image'. The extension is the MIME subtype: image/jpeg with no
            // caption gives image.jpeg, and with the caption Hi gives Hi.jpeg.
            if (type is "image" or "sticker")
            {
                if (msg[type] == null)
                {
                    _logger.LogError("{Name}: message doesn't contain required node {Type}. Message: {Message}", Name, type, msg);
                    return $"message doesn't contain required node {type}";
                }

                message = msg[type]?["caption"]?.ToString();
                fileName = message ?? "image";
                var mimeType = msg[type]?["mime_type"]?.ToString();
                string extension = "";
                if (!string.IsNullOrEmpty(mimeType))
                {
                    var parts = mimeType.Split('/');
                    extension = parts.Length > 0 ? "." + parts[1] : "";
                }
                fileName += extension;
            }
            else if (type == "audio")
            {
                // Audio always uses the fixed base name. For example, audio/ogg; codecs=opus is
                // cut at the semicolon to audio/ogg, and dropping the first six characters leaves
                // ogg, so the name is audio file.ogg. A MIME type that does not start with audio/
                // adds no extension.
                fileName = "audio file";
                if (msg[type] == null)
                {
                    _logger.LogError("{Name}: message doesn't contain required node {Type}. Message: {Message}", Name, type, msg);
                    return $"message doesn't contain required node {type}";
                }

                var mimeType = msg["audio"]?["mime_type"]?.ToString();
                if (mimeType?.StartsWith("audio/", StringComparison.Ordinal) == true)
                {
                    var parts = mimeType.Split(';', StringSplitOptions.RemoveEmptyEntries);
                    fileName += "." + parts[0][6..];
                }
            }
            else if (type == "document")
            {
                // Documents keep the file name they were sent with. The caption is used as the
                // name only when that is missing, so the name is null if both are absent.
                var docNode = msg[type];
                if (docNode == null)
                {
                    _logger.LogError("{Name}: message doesn't contain required node {Type}. Message: {Message}", Name, type, msg);
                    return $"message doesn't contain required node {type}";
                }

                message = docNode["caption"]?.ToString(); // usually, Whatsapp doesn't send the text message with the document, but can
                fileName = docNode["filename"]?.ToString() ?? message;
            }
            else if (type == "video")
            {
                // Videos use their file name or 'video', plus whatever follows 'video/' in the
                // MIME type. For example, video/mp4 gives video.mp4. The caption becomes the
                // message text.
                if (msg[type] == null)
                {
                    _logger.LogError("{Name}: message doesn't contain required node {Type}. Message: {Message}", Name, type, msg);
                    return $"message doesn't contain required node {type}";
                }

                message = msg["video"]?["caption"]?.ToString();
                fileName = msg["video"]?["filename"]?.ToString() ?? "video";
                var mimeType = msg["video"]?["mime_type"]?.ToString();
                if (mimeType?.StartsWith("video/", StringComparison.Ordinal) == true)
                {
                    fileName += "." + mimeType[6..];
                }
            }

            try
            {
                // The media id is looked up on the Graph API with the line's API key, and the
                // 'url' field of the JSON reply is the download address used later. Any failure is
                // only logged and leaves link empty, so the message then takes the text path
                // below.
                using var client = _httpClientFactory.CreateClient();
                client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + provider.GetPropertyValue("MESSAGING_API_KEY"));
                // a bit strange but whatsapp format
                var getUrl = await client.GetAsync(_ApiUrl + fileId);
                var getUrlReason = await getUrl.Content.ReadAsStringAsync();
                var resp = JObject.Parse(getUrlReason);
                link = resp["url"]?.ToString();
            }
            catch (Exception ex)
            {
                _logger.LogError("{Name}: message cannot be processed. Message: {Message}, {ExceptionMessage}", Name, msg, ex.Message);
            }
        }

        // Without a download URL the message becomes text. A media message whose URL lookup failed
        // also arrives here; it matches none of the listed types and so becomes the
        // unsupported-type notice.
        if (string.IsNullOrEmpty(link))
        {
            // Each shared contact becomes a text block. For example, Ann with two phones gives
            // 'Contact: Ann:', then the line 'phone: ' followed by both numbers joined by a comma,
            // then an email line if emails are present. The blocks are joined by new lines.
            if (type == "contacts")
            {
                // vCard without image
                if (msg[type] == null)
                {
                    _logger.LogError("{Name}: message doesn't contain required node {Type}. Message: {Message}", Name, type, msg);
                    return $"message doesn't contain required node {type}";
                }

                var message_contacts = msg["contacts"];
                var message_text = new List<string>();
                if (message_contacts != null)
                {
                    foreach (var c in message_contacts)
                    {
                        var t = $"Contact: {c["name"]?["formatted_name"]}:{Environment.NewLine}";
                        var phones = c["phones"];
                        if (phones != null)
                        {
                            t += $"phone: {string.Join(',', phones.Select(x => x["phone"]))}{Environment.NewLine}";
                        }
                        
                        var emails = c["emails"];
                        if (emails != null)
                        {
                            t += $"email: {string.Join(',', emails.Select(x => x["email"]))}{Environment.NewLine}";
                        }

                        message_text.Add(t);
                    }
                }

                message = string.Join(Environment.NewLine, message_text);
            }
            else if (type == "location")
            {
                if (msg[type] == null)
                {
                    _logger.LogError("{Name}: message doesn't contain required node {Type}. Message: {Message}", Name, type, msg);
                    return $"message doesn't contain required node {type}";
                }

                var lat = msg["location"]?["latitude"]?.ToString();
                var lng = msg["location"]?["longitude"]?.ToString();
                // Both coordinates must parse as numbers before a map link is built from them.
                // Otherwise the message is dropped with an empty result, so no error is reported.
                if (float.TryParse(lat, out _) && float.TryParse(lng, out _))
                {
                    message = $"https://maps.google.com/maps?q={lat}%2C{lng}";
                }
                else
                {
                    return ""; // client will not understand this message
                }
            }
            else if (type == "unsupported") // client will not understand this message
            {
                // Only the first error entry is logged. message stays null, so an unsupported
                // message ends with the 'message is empty' result below.
                var error = msg["errors"];
                if (error != null && error.Any())
                {
                    _logger.LogWarning("Whatsapp sends error: {ErrorMessage}", error[0]);
                }
            }
            else if (type == "text")
            {
                if (msg[type] == null)
                {
                    _logger.LogError("{Name}: message doesn't contain required node {Type}. Message: {Message}", Name, type, msg);
                    return $"message doesn't contain required node {type}";
                }

                message = msg["text"]?["body"]?.ToString();
            }
            else if (type == "reaction")
            {
                // The word 'reaction' only keeps message non-empty for the check below. The
                // reaction itself is handled after the context lookup.
                message = type;
            }
            else
            {
                // Any other type is forwarded as a notice that names the type, so the agent still
                // sees that something arrived.
                message = $"{Name}: Unsupported message type '{type}' is received";
                _logger.LogError("{Name}: Unsupported message type '{Type}' is received", Name, type);
            }

            if (string.IsNullOrEmpty(message))
            {
                // Empty text, such as a blank body, unsupported content or contacts with no
                // entries, is returned as an error and reported by the caller.
                return "message is empty";
            }

            if (message.Length > 20000)
            {
                // Text longer than 20000 characters is cut to its first 20000 characters.
                message = message[..20_000];
            }

            (ChatPartyInfo? cnv, ChatRecipientEx? rg) = await _gatewayService.GetContext(provider, Name, source, destination, null, true);
            if (type == "reaction")
            {
                // Client handles only 'new' coversation. 
                if (cnv == null)
                {
                    // the conversation is closed. Skip this.
                    _logger.LogDebug("{Name}: reaction is sent to closed conversation. Skip...", Name);
                    return "reaction is sent to closed conversation. Skip...";
                }

                // The reacted-to message is named by its WhatsApp id, and a reaction without that
                // id cannot be matched to anything.
                var reaction_message_id = msg[type]?["message_id"]?.ToString();
                if (reaction_message_id == null)
                {
                    _logger.LogError("{Name}: reaction without message_id", Name);
                    return "reaction without message_id";
                }

                // The id is shortened exactly as in SendMessageToPbx, so the reaction points at
                // the MsgGid stored for the original message. For example, a 140-character id
                // loses 'wamid.' and becomes 134 characters, then keeps only its last 128.
                if (reaction_message_id.Length > 128)
                {
                    reaction_message_id = reaction_message_id.Replace("wamid.", "");
                }

                if (reaction_message_id.Length > 128)
                {
                    reaction_message_id = reaction_message_id[^128..];
                }

                // inform client about reaction
                if (rg != null)
                {
                    // The emoji defaults to an empty string when it is absent, and the notice is
                    // tied to the sender's member id. When no recipient was found, nothing is
                    // sent, but the reaction still counts as handled.
                    var notify = new RequestSetMessageEmoji()
                    {
                        Emoji = msg[type]?["emoji"]?.ToString() ?? "",
                        MsgGid = reaction_message_id,
                        MemberGid = rg.Recipient.MemberGid
                    };
                    await _gatewayService.RequestAsync(notify);
                }

                return "";
            }

            // The second lookup supplies the user data gathered above, which the earlier comment
            // says is used when a new conversation has to be created. If this still yields
            // nothing, the line has no routing and an error is returned.
            if (cnv == null || rg == null)
            {
                (cnv, rg) = await _gatewayService.GetContext(provider, Name, source, destination, () => Task.FromResult(userData), false);
                if (cnv == null || rg == null)
                {
                    // no conversations with the specified line at all.
                    _logger.LogError("{Name}: Cannot find valid routing for incoming Whatsapp message to number: {ExtNumber}", Name, destination);
                    return "Cannot find valid routing for incoming Whatsapp message to number: " + destination;
                }
            }

            // The gateway's answer decides the outcome: success; a disabled chat, returned as an
            // error text; or a closed anonymous session, which triggers a single retry.
            var smsSent = await SendMessageToPbx(cnv, externalMessageId, message, sent, rg, replyOnMsgGid);
            if(smsSent is ResponseAcknowledge ack) 
            {
                if (ack.Success == true)
                {
                    // The first parameter is parsed only for the trace line, so a non-numeric
                    // value is logged as 0.
                    _ = int.TryParse(ack.Parameters.FirstOrDefault(), out var i);
                    _logger.LogTrace("{Name}: ResponseMyMessages was sent successfully to myphone. Id={MessageId}", Name, i);
                }
                else if (ack.ErrorType == ErrorCodes.ChatIsDisabled)
                {
                    return "chat is disabled";
                }
                else if (ack.ErrorType == ErrorCodes.InvalidOperation)
                {
                    // The stale conversation is closed before the retry, so that the retry's
                    // lookups do not return it again. If repeat is already true, the message is
                    // given up with an empty result and nothing is reported.
                    CloseConversation(cnv.IdConversation);
                    // Try it again. AnonymousConversationClosed is usually sent if a conversation was closed on server, but 
                    // participants still keep old conversation identifier
                    if (!repeat)
                    {
                        // On the retry, repeat is true, so the retry returns without recursing
                        // further even if it hits a closed session again.
                        return await ProcessMessage(provider, msg, externalMessageId, destination, userData, true);
                    }

                    return "";
                }
            } 
            else if(smsSent is AnonymousSessionClosed)
            {
                // Happens because out user might be 'expired' when a client asks about it.
                CloseConversation(cnv.IdConversation);
                // Try it again. AnonymousConversationClosed is usually sent if a conversation was closed on server, but 
                // participants still keep old conversation identifier
                if (!repeat)
                {
                    return await ProcessMessage(provider, msg, externalMessageId, destination, userData, true);
                }

                return "";
            }
        }
        else // extract File
        {
            (ChatPartyInfo? cnv, ChatRecipientEx? sender) = await _gatewayService.GetContext(provider, Name, source, destination, 
                () => Task.FromResult(userData), false);
            // Files always use the lookup that supplies user data, because the upload request
            // below needs a conversation and a sender id right away.
            if (cnv == null)
            {
                // no conversations with the specified line at all.
                _logger.LogError("{Name}: Cannot find valid routing for incoming Whatsapp message to number: {ExtNumber}", Name, destination);
                return "Cannot find valid routing for incoming Whatsapp message to number: " + destination;
            }

            // The file request names the external sender by IdRecipient, so without a sender
            // recipient it cannot be built.
            if (sender == null)
            {
                _logger.LogError("{Name}: Cannot find external sender in the conversation", Name);
                return "Cannot find external sender in the conversation";
            }

            // Asks the gateway to register a file message, using the WhatsApp id as MsgGid. The
            // gateway answers with an upload location, an acknowledgement that carries an error,
            // or a closed-session notice.
            var request = new RequestSendChatFile
            {
                IdConversation = cnv.IdConversation,
                Name = fileName,
                IdSender = sender.Recipient.IdRecipient,
                Message = message,
                ReplyOnMsgGid = replyOnMsgGid,
                MsgGid = externalMessageId
            };
            var result = await _gatewayService.RequestAsync(request);
            if (result is NotificationChatFileProgress progress)
            {
                _logger.LogTrace("{Name}: Got NotificationChatFileProgress. Id={Id}", Name, progress.Id);
                // got uri to upload the file
                var fileLink = progress.File.FileLink;
                // A relative FileLink is placed under the gateway channel's upload path, while an
                // absolute http link is used as it is.
                var uriBuilder = new UriBuilder(_gatewayService.ChannelUri);

                if (!fileLink.StartsWith("http", StringComparison.Ordinal))
                {
                    uriBuilder.Path = "myphone/uploadchatfile/" + fileLink;
                }
                else
                {
                    uriBuilder = new UriBuilder(fileLink);
                }

                try
                {
                    // upload file content
                    using var client = _httpClientFactory.CreateClient();
                    client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + provider.GetPropertyValue("MESSAGING_API_KEY"));
                    client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Mozilla/5.0");
                    // The WhatsApp download URL needs the same bearer key. Its body is passed as a
                    // stream into the upload POST, and the upload is tied to this gateway session
                    // by the MyPhoneSession header. Failures are logged and returned as the error
                    // text.
                    using var stream = await client.GetStreamAsync(link);
                    using var uploader = _httpClientFactory.CreateClient();
                    uploader.DefaultRequestHeaders.Add("MyPhoneSession", _gatewayService.SessionId);
                    _logger.LogTrace("{Name}: Uploading content of `{Url}` to myphone...", Name, link);
                    using var response = await uploader.PostAsync(uriBuilder.Uri, new StreamContent(stream));
                    response.EnsureSuccessStatusCode();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Upload to myphone failed");
                    return "Upload to myphone failed: " + e.Message;
                }
            }
            else if (result is ResponseAcknowledge acknowledge)
            {
                // A disabled chat on a file request is returned as an error text, just as on the
                // text path.
                if (acknowledge.ErrorType == ErrorCodes.ChatIsDisabled)
                {
                    // this conversation is over
                    return "chat is disabled";
                }
                else if (acknowledge.ErrorType == ErrorCodes.InvalidOperation)
                {
                    // A closed session on the file acknowledgement is handled like the text path:
                    // the conversation is closed and the message is retried once.
                    CloseConversation(cnv.IdConversation);
                    // Try it again. AnonymousConversationClosed is usually sent if a conversation was closed on server, but 
                    // participants still keep old conversation identifier
                    if (!repeat)
                    {
                        return await ProcessMessage(provider, msg, externalMessageId, destination, userData, true);
                    }

                    return "";
                }
                else if (acknowledge.ErrorType == ErrorCodes.InvalidValue && acknowledge.Parameters.FirstOrDefault() == "Name")
                {
                    // report error to client
                    if (string.IsNullOrEmpty(message))
                    {
                        message = string.Empty;
                    }
                    else
                    {
                        if (message.Length > 10000)
                        {
                            message = message[..10_000];
                        }

                        message += "\r\n";
                    }

                    message += $"File {fileName} has been blocked for security reasons.";
                    // The notice is sent through the same path as plain text, and its answer is
                    // handled in the same way.
                    var smsSent = await SendMessageToPbx(cnv, externalMessageId, message, sent, sender, replyOnMsgGid);
                    if (smsSent is ResponseAcknowledge ack)
                    {
                        if (ack.Success == true)
                        {
                            _ = int.TryParse(ack.Parameters.FirstOrDefault(), out var i);
                            _logger.LogTrace("{Name}: ResponseMyMessages was sent successfully to myphone. Id={MessageId}", Name, i);
                            
                        }
                        else if (ack.ErrorType == ErrorCodes.ChatIsDisabled)
                        {
                            return "chat is disabled";
                        }
                        else if (ack.ErrorType == ErrorCodes.InvalidOperation)
                        {
                            CloseConversation(cnv.IdConversation);
                            // Try it again. AnonymousConversationClosed is usually sent if a conversation was closed on server, but 
                            // participants still keep old conversation identifier
                            if (!repeat)
                            {
                                return await ProcessMessage(provider, msg, externalMessageId, destination, userData, true);
                            }

                            return "";
                        }
                    }
                    else if (smsSent is AnonymousSessionClosed)
                    {
                        CloseConversation(cnv.IdConversation);
                        // Try it again. AnonymousConversationClosed is usually sent if a conversation was closed on server, but 
                        // participants still keep old conversation identifier
                        if (!repeat)
                        {
                            return await ProcessMessage(provider, msg, externalMessageId, destination, userData, true);
                        }

                        return "";
                    }
                }
            }
            else if (result is AnonymousSessionClosed)
            {
                // A closed-session answer to the file request triggers the same
                // close-and-retry-once step.
                CloseConversation(cnv.IdConversation);
                // Try it again. AnonymousConversationClosed is usually sent if a conversation was closed on server, but 
                // participants still keep old conversation identifier
                if (!repeat)
                {
                    return await ProcessMessage(provider, msg, externalMessageId, destination, userData, true);
                }

                return "";
            }
        }

        // Every handled path, and every deliberately skipped one, ends with the empty string.
        return "";
    }

    /// <summary>
    /// Wraps one text in a new ChatMessage for the conversation and sends it to the gateway. It
    /// returns the gateway's raw answer, which the caller then classifies.
    /// </summary>
    private async Task<ProtoBuf.IExtensible> SendMessageToPbx(ChatPartyInfo cnv, string externalMessageId, string? message, DateTime sent, ChatRecipientEx sender, string? replyOnMsgGid)
    {
        var send = new ResponseMyMessages();
        // WhatsApp has very long externalMessageId which doesn't appear to be a GUID...
        var messageId = externalMessageId;
        // Message ids are kept to at most 128 characters. The 'wamid.' prefix is removed only from
        // ids longer than that, and if the id is still too long only its last 128 characters
        // remain. Ids of 128 characters or fewer stay unchanged.
        if (messageId.Length > 128)
        {
            messageId = messageId.Replace("wamid.", "");
        }

        if (messageId.Length > 128)
        {
            messageId = messageId[^128..];
        }

        var chat = new ChatMessage
        {
            IdConversation = cnv.IdConversation,
            Message = message,
            IsNew = true,
            PartyNew = cnv.Party,
            Time = sent,
            MessageType = ChatMessageType.CMT_Normal,
            CnvGid = cnv.CnvGid,
            MsgGid = messageId,
            ReplyOnMsgGid = replyOnMsgGid
        };

        // Every conversation member is listed as pending and unread. Only the member whose
        // IdRecipient matches the sender's is flagged as the sender.
        foreach (var r in cnv.Recipients)
        {
            var cr = new ChatRecipientRef
            {
                IdRecipient = r.Recipient.IdRecipient,
                IsSender = false,
                IsRead = false,
                Delivery = ChatDeliveryStatus.CDS_NotDelivered,
                MemberGid = r.Recipient.MemberGid
            };

            if (r.Recipient.IdRecipient == sender.Recipient.IdRecipient)
            {
                cr.IsSender = true;
            }

            chat.Recipients.Add(cr);
        }

        // The sender fields are filled from the external party, so the message is attributed to
        // the WhatsApp contact.
        chat.SenderNumber = sender.Recipient.ExtNumber;
        chat.SenderBridgeNumber = sender.Recipient.BridgeNumber;
        chat.SenderName = sender.Recipient.Name;
        send.Messages.Add(chat);
        return await _gatewayService.RequestAsync(send);
    }

    /// <summary>
    /// Maps a WhatsApp status for a message sent by DoSendMessage back to the internal message
    /// through _deliveries. Ids that are not in the map are ignored, including ids whose status was
    /// already handled. Statuses other than delivered, read and failed change nothing.
    /// </summary>
    public async Task<string> ProcessStatus(ExternalLine provider, JToken status, string externalMessageId)
    {
        var s = status["status"]?.ToString();
        _logger.LogDebug("{Name}: received status {Status} for {MessageId}", Name, s, externalMessageId);

        // for statuses "sent", "deleted" we don't need to change a delivery state 
        if (s == "delivered" || s == "read")
        {
            // The entry is removed on first use, so only the first of 'delivered' or 'read' for an
            // id produces a notification. That notification reports delivered and read together.
            if (TryTakeDelivery(externalMessageId, out var tuple))
            {
                // The notice is sent only if the stored recipient is a customer member of the
                // conversation that was stored at send time.
                var memberGuid = tuple.participant.Recipients.FirstOrDefault(x => x.Recipient.RecipientType == ChatRecipientType.CRT_External && x.Recipient.IdRecipient == tuple.recipient.IdRecipient);
                if (memberGuid != null)
                {
                    var notification = new NotificationChatMessageStatus()
                    {
                        RecipientStatus = new ChatRecipientRef()
                        {
                            Delivery = ChatDeliveryStatus.CDS_Delivered,
                            IsRead = true,
                            IsSender = false,
                            IdRecipient = memberGuid.Recipient.IdRecipient,
                            MemberGid = memberGuid.Recipient.MemberGid
                        },
                        IdConversation = tuple.participant.IdConversation
                    };
                    notification.IdMessage.Add(tuple.idMessage);
                    await _gatewayService.RequestAsync(notification);
                }
            }
        }
        else if (s == "failed")
        {
            // The failed status uses the same lookup and removal as delivered and read, so a
            // failure that arrives after a delivered status is ignored.
            if (TryTakeDelivery(externalMessageId, out var tuple))
            {
                var memberGuid = tuple.participant.Recipients.FirstOrDefault(x => x.Recipient.RecipientType == ChatRecipientType.CRT_External && x.Recipient.IdRecipient == tuple.recipient.IdRecipient);
                if (memberGuid == null)
                {
                    _logger.LogError("{Name}: Cannot find external participant", Name);
                    return "";
                }

                var notification = new NotificationChatMessageStatus()
                {
                    RecipientStatus = new ChatRecipientRef()
                    {
                        Delivery = ChatDeliveryStatus.CDS_Failed,
                        IsRead = false,
                        IsSender = false,
                        IdRecipient = memberGuid.Recipient.IdRecipient,
                        MemberGid = memberGuid.Recipient.MemberGid
                    },
                    IdConversation = tuple.participant.IdConversation
                };
                notification.IdMessage.Add(tuple.idMessage);
                await _gatewayService.RequestAsync(notification);
                var errors = status["errors"];
                // Besides the failed status, the failure is written to the event log with the
                // bridge number, the external number and the raw errors JSON, or an empty string
                // when there are no errors.
                _phoneSystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Error, "Web Manager", 30030, provider.GetPrimaryGroup()?.Number, new[] { Name, memberGuid.Recipient.BridgeNumber, memberGuid.Recipient.ExtNumber, errors?.ToString() ?? "" }, true);
                if (errors != null)
                {
                    if (errors.Any(x => x["code"]?.ToString() == "131000"))
                    {
                        return "";
                    }
                }
            }
        }

        return "";
    }

    /// <summary>
    /// Entry point for agent messages; all of the work is done in DoSendMessage.
    /// </summary>
    public Task<string> SendMessage(ChatMessage message, ChatPartyInfo cnv, ChatRecipientEx receiver)
    {
        return DoSendMessage(cnv, message, receiver);
    }

    /// <summary>
    /// Returns an empty string on success, the Graph API response body when the status is not OK,
    /// or the innermost exception message on any failure.
    /// </summary>
    private async Task<string> DoSendMessage(ChatPartyInfo cnv, ChatMessage message, ChatRecipientEx receiver)
    {
        string s = "";
        try
        {
            // The part of the bridge number before the first dot selects the trunk. For example,
            // 100.2 looks up trunk 100 of this provider type.
            string b = receiver.Recipient.BridgeNumber.Split('.')[0];
            var o = _gatewayService.GetTrunkByTypeAndNumber(Name, b);
            if (o == null)
            {
                _logger.LogError("{Name}: Cannot find a provider for {Number}", Name, b);
                return "provider not found";
            }

            using var httpClient = _httpClientFactory.CreateClient();
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + o.GetPropertyValue("MESSAGING_API_KEY"));

            var phoneNumber = o.GetPropertyValue("MESSAGING_PHONE_NUMBER_ID");
            // Messages are posted to the messages endpoint of the configured phone-number id. A
            // leading plus is removed from that id and from the receiver's number.
            var uriBuilder = new UriBuilder(_ApiUrl + phoneNumber.TrimStart('+') + "/messages");

            var file = message.File;
            //https://developers.facebook.com/docs/whatsapp/cloud-api/reference/media
            var to = receiver.Recipient.ExtNumber.TrimStart('+');

            JObject request;
            // No file link means a plain text message. Otherwise HasPreview picks an image whose
            // caption falls back to the file name, and anything else is sent as a document with
            // its file name and, if there is text, a caption.
            if (string.IsNullOrEmpty(file?.FileLink))
            {
                // simple text
                request = JObject.FromObject(new
                {
                    messaging_product = "whatsapp",
                    recipient_type = "individual",
                    to = to,
                    type = "text",
                    text = new
                    {
                        body = message.Message
                    }
                });
            }
            else
            {
                // attachment
                if (file.HasPreview == true)
                {
                    // image with caption
                    request = JObject.FromObject(new
                    {
                        messaging_product = "whatsapp",
                        recipient_type = "individual",
                        to = to,
                        type = "image",
                        image = new
                        {
                            caption = string.IsNullOrEmpty(message.Message)? file.FileName: message.Message,
                            link = file.FileLink
                        }
                    });
                }
                else
                {
                    // file
                    request = JObject.FromObject(new
                    {
                        messaging_product = "whatsapp",
                        recipient_type = "individual",
                        to = to,
                        type = "document",
                        document = new
                        {
                            filename = file.FileName,
                            link = file.FileLink
                        }
                    });

                    if (!string.IsNullOrEmpty(message.Message))
                    {
                        if (request["document"] is JObject document)
                        {
                            document.Add("caption", message.Message);
                        }
                    }
                }
            }

            // Replies carry the quoted message's id in a context object; other messages have no
            // context.
            if (!string.IsNullOrEmpty(message.ReplyOnMsgGid))
            {
                request.Add("context", JObject.FromObject(new
                {
                    message_id = message.ReplyOnMsgGid
                }));
            }

            var content = request.ToString();
            using var body = new StringContent(content, System.Text.Encoding.UTF8);
            body.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            // The Accept header goes on a client created for this call only, so it is added once
            // per send.
            httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            using var response = await httpClient.PostAsync(uriBuilder.Uri, body);
            var responseContent = await response.Content.ReadAsStringAsync();
            _logger.LogDebug("{Name}: Status: {StatusCode}, Reason: {Response}", Name, (int)response.StatusCode, responseContent);
            
            // Only status 200 counts as success. Any other status returns the response body as the
            // error text.
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                // Only messages with an internal Id are tracked. The first id in the reply's
                // messages array is stored on the message as MsgGid and mapped to the internal id,
                // the conversation and the receiver for ProcessStatus. A repeated WhatsApp id
                // makes Add throw, and the exception is caught below.
                if (message.Id != null) // save 'delivery' status of each message
                {
                    var ext = JObject.Parse(responseContent);
                    var messages = ext["messages"] as JArray;
                    var mid = messages?[0]["id"]?.ToString();
                    if (!string.IsNullOrEmpty(mid))
                    {
                        // the map is shared with ProcessStatus, so it is locked.
                        message.MsgGid = mid;
                        lock (_deliveries)
                        {
                            _deliveries.Add(mid, (message.Id.Value, cnv, receiver.Recipient));
                        }
                    }
                }
                return "";
            }

            return responseContent;
        }
        catch (Exception ex)
        {
            // Walks down to the innermost exception, so the returned text names the root cause
            // instead of the wrapper around it.
            var realEx = ex;
            while (realEx.InnerException != null)
            {
                realEx = realEx.InnerException;
            }

            s = realEx.Message;
        }

        return s;
    }

    /// <summary>
    /// A null id is ignored. ProcessMessage calls this before retrying after a closed anonymous
    /// session.
    /// </summary>
    public void CloseConversation(int? cnvId)
    {
        if (!cnvId.HasValue)
        {
            return;
        }

        _gatewayService.CloseConversation(cnvId.Value);
    }

    /// <summary>
    /// Typing indicators are not forwarded to WhatsApp.
    /// </summary>
    public Task OnChatTyping(ChatPartyInfo cnv, ChatRecipient recipient) => Task.CompletedTask;

    /// <summary>
    /// Pushes an agent's reaction on a message out to the WhatsApp contact.
    /// </summary>
    public async Task OnMessageUpdated(ChatPartyInfo cnv, NotificationChatMessageChanged updated, ChatRecipient recipient)
    {
        // process reaction assignment 
        if (updated.Recipients.Count == 0)
        {
            // An update with no recipient entries has no emoji to mirror, so nothing is sent.
            return;
        }
        
        // As in DoSendMessage, the part before the first dot of the bridge number selects the
        // trunk.
        var bnumber = recipient.BridgeNumber.Split('.');
        var from = bnumber[0];
        // answer to whatsapp directly here
        var provider = _gatewayService.GetTrunkByTypeAndNumber(Name, from);
        if (provider == null)
        {
            _logger.LogError("{Name}: Cannot find a provider for {Number}", Name, from);
            return;
        }

        // look what was the last sender
        var agents = cnv.Recipients.Where(x =>
            x.Recipient.RecipientType == ChatRecipientType.CRT_Local && x.IsRemoved == false);
        // With more than one active operator it is unclear whose reaction to mirror, so the update
        // is dropped. With exactly one operator, that operator's entry supplies the emoji.
        if (agents.Count() > 1)
        {
            _logger.LogWarning("{Name}: Too much active agents to synchronize reaction on whatsapp side. Ignored.", Name);
            return;
        }

        // If the operator has no entry in the update, the emoji sent is an empty string.
        var r = updated.Recipients.FirstOrDefault(x => x.IdRecipient == agents.FirstOrDefault()?.Recipient.IdRecipient);
        using var httpClient = _httpClientFactory.CreateClient();
        httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + provider.GetPropertyValue("MESSAGING_API_KEY"));

        var phoneNumber = provider.GetPropertyValue("MESSAGING_PHONE_NUMBER_ID");
        var uriBuilder = new UriBuilder(_ApiUrl + phoneNumber.TrimStart('+') + "/messages");

        // The reaction goes to the contact's number without the plus, and updated.MsgGid is sent
        // as the WhatsApp message id of the target.
        var to = recipient.ExtNumber.TrimStart('+');
        // https://developers.facebook.com/docs/whatsapp/cloud-api/reference/messages/reaction-messages/
        string json = JsonConvert.SerializeObject(new
        {
            messaging_product = "whatsapp",
            recipient_type = "individual",
            to = to,
            type = "reaction",
            reaction = new
            {
                message_id = updated.MsgGid,
                emoji = r?.Emoji ?? ""
            }
        });

        using var request = new StringContent(json, System.Text.Encoding.UTF8);
        // set header content='application/json'

        request.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        using var response = await httpClient.PostAsync(uriBuilder.Uri, request);
        var responseContent = await response.Content.ReadAsStringAsync();
        _logger.LogDebug("{Name}: Status: {StatusCode}, Reason: {Response}", Name, (int)response.StatusCode, responseContent);
            
        // Any 4xx or 5xx answer is written to the event log with the line number, the contact
        // number and the body. Nothing is thrown or retried.
        if (response.StatusCode >= System.Net.HttpStatusCode.BadRequest)
        {
            // save into log...
            _phoneSystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Error, "Web Manager", 30030, provider.GetPrimaryGroup()?.Number, new[] { Name, from, to, responseContent }, true);
        }
    }

    /// <summary>
    /// Sends a read receipt for one WhatsApp message through the line's messages endpoint. The
    /// payload names only the message id, not the contact.
    /// </summary>
    public async Task SendRead(ChatPartyInfo cnv, string messageId, ChatRecipient recipient)
    {
        var bnumber = recipient.BridgeNumber.Split('.');
        var from = bnumber[0];
        // answer to whatsapp directly here
        var provider = _gatewayService.GetTrunkByTypeAndNumber(Name, from);
        if (provider == null)
        {
            _logger.LogError("{Name}: Cannot find a provider for {Number}", Name, from);
            return;
        }

        using var httpClient = _httpClientFactory.CreateClient();
        httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + provider.GetPropertyValue("MESSAGING_API_KEY"));

        var phoneNumber = provider.GetPropertyValue("MESSAGING_PHONE_NUMBER_ID");
        var uriBuilder = new UriBuilder(_ApiUrl + phoneNumber.TrimStart('+') + "/messages");

        // https://developers.facebook.com/docs/whatsapp/cloud-api/reference/messages
        string json = JsonConvert.SerializeObject(new
        {
            messaging_product = "whatsapp",
            recipient_type = "individual",
            status = "read",
            message_id = messageId
        });

        using var request = new StringContent(json, System.Text.Encoding.UTF8);
        // set header content='application/json'
        request.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        using var response = await httpClient.PostAsync(uriBuilder.Uri, request);
        var responseContent = await response.Content.ReadAsStringAsync();
        _logger.LogDebug("{Name}: Status: {StatusCode}, Reason: {Response}", Name, (int)response.StatusCode, responseContent);
            
        // Same handling as for reactions: answers of 400 or above are written to the event log
        // together with the contact's number.
        if ((int)response.StatusCode >= 400)
        {
            // save into log...
            _phoneSystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Error, "Web Manager", 30030, provider.GetPrimaryGroup()?.Number, new[] { Name, from, recipient.ExtNumber, responseContent }, true);
        }
    }

    private bool TryTakeDelivery(string id, out (int idMessage, ChatPartyInfo participant, ChatRecipient recipient) entry)
    {
        lock (_deliveries)
        {
            return _deliveries.Remove(id, out entry);
        }
    }

    private readonly HashSet<string> _processing;
    private readonly Dictionary<string, (int idMessage, ChatPartyInfo participant, ChatRecipient recipient)> _deliveries;
    /// <summary>
    /// Graph API base address. Appending a media id gives the media lookup address, and appending a
    /// phone-number id plus /messages gives the send endpoint.
    /// </summary>
    private const string _ApiUrl = "https://graph.facebook.com/v15.0/";
    private IPhoneSystem _phoneSystem;
    private ILogger<WhatsappProvider> _logger;
    private IGatewayService _gatewayService;
    private IHttpClientFactory _httpClientFactory;
}
#pragma warning restore 1591
