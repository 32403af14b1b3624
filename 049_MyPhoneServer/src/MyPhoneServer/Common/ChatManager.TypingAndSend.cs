/*
 * Conversation-level chat work for the server: typing notices, posting messages into stored
 * conversations, emergency broadcasts and gateway auto-replies. A typing notice is matched to a
 * stored conversation by numeric id, global id or party string. It is checked against the member
 * list and then sent to logged-in extensions, anonymous web clients, the gateway service, queue
 * monitors and bridges. An outgoing message takes one path: the per-client SendChatToConversation
 * works out the sender and queue state, and the connection-bound overload stores the message and
 * returns its recipients plus a deferred action. Notifications are sent only after that. Party
 * strings are colon-joined, sorted sets of "number" or "number@pbx" members, so the same group
 * always yields the same key.
 */
using GenericUtilsNet;
using LoggerNet;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using MyPhoneServer.Bridges;
using Npgsql;
using System.Runtime.CompilerServices;
using DateTime = System.DateTime;

namespace MyPhoneServer.Common;

internal static partial class ChatManager
{
    /// <summary>
    /// Loads the conversation's members in one database action, decides whether the sender belongs,
    /// and collects targets by member type; nothing is sent if the conversation isn't found or the
    /// sender isn't a member. exceptClient is the sender's address, bare or "number@pbx", so the
    /// notice isn't echoed back; excludeBridges lists pbx ids that must not get a forwarded copy.
    /// </summary>
    private static async Task SendChatTypings(ChatTyping message, string exceptClient, params string[] excludeBridges)
    {
        byte[] msg;
        try
        {
            var sender = message.User;
            // A bare user such as "101" becomes "101@", which equals the "{ext}@{pbx}" text built
            // below when participant_pbx is null, because a null interpolates as empty.
            if (!sender.Contains('@'))
                sender += "@";
            // These locals are filled by the lambda while rows are read and are used only after
            // the database action has finished.
            List<string> exts = [];
            List<(string, string)> bridges = [];
            bool externals = false;
            bool allowed = false;
            int idCnv = 0;
            List<IClient> anoClients = null;
            string queue_no = null;
            await DBUtils.ExecuteActionAsync(async (connDB, token) =>
            {
                // The conversation is found by numeric id first, then by global id, then by party
                // string; each branch copies the identifiers it learns back onto message, so every
                // forwarded copy carries them.
                if (message.IdConversation != null)
                {
                    idCnv = message.IdConversation.Value;
                    var p = await PartyFromConversationId(connDB, idCnv, token);
                    message.Party = p.party;
                    message.CnvGid = p.cnvGid;
                }
                else if (!string.IsNullOrEmpty(message.CnvGid))
                {
                    var i = await ConversationIdFromGidAsync(connDB, message.CnvGid, excludeClosed: false, token: token);
                    message.IdConversation = i.idCnv;
                    if (message.IdConversation != null)
                        idCnv = message.IdConversation.Value;
                    message.Party = i.party;
                }
                else
                {
                    var c = await ConversationIdFromPartyAsync(connDB, message.Party, token);
                    message.IdConversation = c.idCnv;
                    if (message.IdConversation != null)
                        idCnv = message.IdConversation.Value;
                    message.CnvGid = c.CnvGid;
                }
                // idCnv stays 0 when no lookup found a conversation; the check after the database
                // action turns that into a warning.
                if (idCnv == 0 || message.Party == null)
                    return;
                // Only members that are not removed are read; queue_no comes from the joined
                // conversation row, so every row repeats it.
                using var dbCommand = new NpgsqlCommand("select cnv_gid, queue_no, chat_conversation_member.id, participant_no, participant_pbx, type, member_gid from chat_conversation_member\r\n" +
                    "join chat_conversation on (fkid_conversation=chat_conversation.id)\r\n" +
                    "where fkid_conversation=$1 and not is_removed;", connDB);
                dbCommand.Parameters.Add(new NpgsqlParameter { Value = idCnv });
                await dbCommand.PrepareAsync(token);
                using NpgsqlDataReader dr = await dbCommand.ExecuteReaderAsync(token);
                while (await dr.ReadAsync(token))
                {
                    queue_no = dr["queue_no"] as string;
                    int id = (int)dr["id"];
                    string ext = dr["participant_no"] as string;
                    string pbx = dr["participant_pbx"] as string;
                    object type = dr["type"];
                    // A NULL member type counts as a local extension.
                    var type_ = type is not DBNull ? (ChatRecipientType)(int)type : ChatRecipientType.CRT_Local;
                    var gid = dr["member_gid"] as string;
                    // Membership is tested by member global id, then by recipient id, then by
                    // sender address. The first two skip the rest of the row, so that member gets
                    // no typing target; an address match falls through and is still routed unless
                    // exceptClient filters it out.
                    if (!string.IsNullOrEmpty(message.MemberGid) && gid == message.MemberGid)
                    {
                        allowed = true;
                        // Fills in whichever of IdRecipient or MemberGid the client left out.
                        if (message.IdRecipient == null)
                            message.IdRecipient = id;
                        continue;
                    }
                    if (message.IdRecipient != null && id == message.IdRecipient)
                    {
                        allowed = true;
                        if (string.IsNullOrEmpty(message.MemberGid))
                            message.MemberGid = gid;
                        continue;
                    }
                    if (sender == $"{ext}@{pbx}")
                    {
                        allowed = true;
                        message.IdRecipient = id;
                        message.MemberGid = gid;
                    }
                    if (type_ == ChatRecipientType.CRT_Local)
                    {
                        if (ext is not null && ext != exceptClient)
                            exts.Add(ext);
                    }
                    else if (type_ == ChatRecipientType.CRT_Anonymous)
                    {
                        // Anonymous members are web visitors addressed as "token@webrtc"; their
                        // connections are looked up by token and conversation, and a later
                        // anonymous row replaces the list from an earlier one.
                        if (exceptClient != ext + "@webrtc")
                            anoClients = ClientManager.GetClientsByToken(ext, idCnv);
                    }
                    else if (type_ == ChatRecipientType.CRT_brivoliaBridge)
                    {
                        // Bridge targets are gathered per row and made unique by pbx when
                        // forwarded.
                        if (ext is not null && pbx is not null)
                            bridges.Add((ext, pbx));
                    }
                    else if (type_ == ChatRecipientType.CRT_External && ext is not null && pbx is not null && exceptClient != $"{ext}@{pbx}")
                        externals = true;
                }
            }, default);

            if (idCnv == 0)
            {
                Log.LogWarning("ChatTyping request came from user {Value} for conversation which doesn't exist", message.User);
                return;
            }
            if (!allowed)
            {
                Log.LogWarning("ChatTyping request came from user {Value} which is not belong to conversation {Id}", message.User, idCnv);
                return;
            }
            // Serialized once and shared by the local, anonymous and gateway sends; this happens
            // before IdConversation is cleared for bridges, so those copies still carry it.
            msg = ClientManager.serializer.Serialize(message);
            // The notify calls are not awaited, so delivery to clients and the gateway continues
            // after this method moves on.
            ClientManager.FindLoggedInClientsOf(exts).NotifyClientsAsync(message, msg);
            if (anoClients?.Count > 0)
                anoClients.NotifyClientsAsync(message, msg);
            if (externals)
                ClientManager._gatewayService?.SendNotification(message, msg);
            // Queue monitors get the notice only when the conversation belongs to a queue.
            if (queue_no is not null)
                await QueueChatMonitoring.SendTyping(queue_no, message, exceptClient);
            // One forward per distinct pbx, skipping any pbx in excludeBridges; the numeric
            // conversation id is cleared first, so bridges receive only the global id and party.
            bridges.Where(x => !excludeBridges.Contains(x.Item2)).DistinctBy(x => x.Item2).AsyncParallelForEach(x =>
            {
                message.IdConversation = null;
                return new ValueTask(BridgeManager.ForwardToBridges(x.Item2, message));
            });
        }
        catch (Exception e)
        {
            // Failures in the lookup or the sends are logged and swallowed; callers get no error.
            Log.LogException(e);
        }
    }

    /// <summary>
    /// Adds the owner, drops empty segments and duplicates, then sorts. Example: party "102:101:"
    /// with owner "100" gives "100:101:102".
    /// </summary>
    internal static string NormalizeParty(string party, string owner)
    {
        var query = new HashSet<string>(party.Split(':', StringSplitOptions.RemoveEmptyEntries)) { owner };
        var r = string.Join(":", query.OrderBy(x => x));
        return r;
    }

    /// <summary>
    /// A recipient with no bridge, or whose number already holds '@', is kept as is; others become
    /// "ext@bridge". Example: ExtNumber "200", BridgeNumber "pbx2", sender "100" gives
    /// "100:200@pbx2".
    /// </summary>
    internal static string PartyFromList(List<ChatRecipient> recipients, string senderNum)
    {
        HashSet<string> qry = new(recipients.Select(x => string.IsNullOrEmpty(x.BridgeNumber) || x.ExtNumber.Contains('@') ? x.ExtNumber : x.ExtNumber + "@" + x.BridgeNumber)) { senderNum };
        var r = string.Join(":", qry.OrderBy(x => x));
        Log.LogDebug("SaveMessage created party={Value}", r);
        return r;
    }

    /// <summary>
    /// Runs the connection-bound overload inside its own database action. The tuple holds the saved
    /// message id, the acknowledgement, the stored recipients and an optional action that the
    /// caller runs after notifications.
    /// </summary>
    internal static Task<(int, ResponseAcknowledge, Dictionary<int, ChatRecipient>, Action)> SendChatToConversation(ChatMessage msg, string qNo, CancellationToken token = default, ChatFilesManager.ChatFileRunTime file = null, string excludeFilter = "")
    {
        return DBUtils.ExecuteActionAsync(async (connDB, token2) =>
        {
            return await SendChatToConversation(connDB, null, token2, msg, qNo, file, excludeFilter);
        }, token);
    }

    /// <summary>
    /// Sends only when a gateway service is attached and the provider for the external's bridge
    /// number has a non-empty unavailable reply. The reply is not saved here and goes out with Id
    /// -1.
    /// </summary>
    internal static void TriggerAutoRespond(int idCnv, string cnvGid, ChatRecipient external)
    {
        Log.LogInformation("TriggerAutoRespond({Id}, {BridgeNumber})", idCnv, external.BridgeNumber);
        if (ClientManager._gatewayService != null)
        {
            var provider = ClientManager.GetProviderForExternalNumber(external.BridgeNumber);
            if (provider != null && !string.IsNullOrEmpty(provider.UnavailableAutoReply))
            {
                var auto_reply = provider.UnavailableAutoReply;
                // The reply is wrapped in a message list, the same shape as ResponseMyMessages
                // sent elsewhere to the gateway.
                var messages = new ResponseMyMessages();
                ChatMessage message = new()
                {
                    IdConversation = idCnv,
                    Id = -1,
                    Message = auto_reply,
                    MessageType = ChatMessageType.CMT_AutoReply,
                    MsgGid = Guid.NewGuid().ToString("N"),
                    CnvGid = cnvGid
                };
                messages.Messages.Add(message);
                var msg = ClientManager.serializer.Serialize(messages);
                ClientManager._gatewayService!.SendNotification(messages, msg);
            }
        }
    }

    /// <summary>
    /// Per-client entry point; the sender is worked out from the connection type. Gateway services
    /// name a stored member through idSender. Extensions are looked up in configuration and may
    /// take over a queued chat. Anonymous visitors are held to their session's conversation and a
    /// message count. Any other type, or a client with no user id, gets NoPermission.
    /// </summary>
    internal static async Task<ResponseAcknowledge> SendChatToConversation(string message, int? replyIdMsg, int idCnv, IClient client, bool sendAnonymousActive, ChatMessageType msgType = ChatMessageType.CMT_Normal, string msgGid = null, int? fwdId = null, CancellationToken token = default, ChatFilesManager.ChatFileRunTime file = null, int? idSender = null)
    {
        var senderName = string.Empty;
        string senderExt = string.Empty;
        string senderPbx = string.Empty;
        string? senderGid = null;

        var connType = client.Session?.ClientType;
        if (client.UserID is not { } userId)
            return Acknowledges.NoPermission()!;
        try
        {
            Log.LogDebug("SendChatToConversation(*, {Id}, {UserId}, {Anonymous} )", idCnv, userId, sendAnonymousActive);
            if (connType == ClientTypes.Anonymous && msgType == ChatMessageType.CMT_Normal && client.Session?["IdConversation"] is int sessCnv)
                idCnv = sessCnv;
            string? qNo = null;
            var isTaken = false;
            string? cnvGid = null;
            // If no conversation row exists, qNo and cnvGid stay null and isTaken stays false.
            await DBUtils.ExecuteReaderWithParamsAsync<object>("select queue_no, taken_by_member_id, cnv_gid from chat_conversation where id=$1;", [new NpgsqlParameter { Value = idCnv }], async (x, token, o) =>
            {
                while (await x.ReadAsync(token))
                {
                    qNo = x["queue_no"] as string;
                    cnvGid = x["cnv_gid"] as string;
                    var taken = x["taken_by_member_id"];
                    isTaken = taken is not DBNull;
                }
            }, null, token);

            // A conversation without a global id gets one now. In the same batch, its members
            // lacking member_gid get a value built from random digits and the current microsecond
            // count, padded to 25 characters.
            if (idCnv != 0 && cnvGid == null)
            {
                var guid = Guid.NewGuid();
                cnvGid = guid.ToString("N");
                await DBUtils.ExecuteNonQueryAsync("update chat_conversation set cnv_gid=:cnvgid where id=:idcnv;\r\n" +
                    "update chat_conversation_member set member_gid=lpad(substr(random()::text,3) || EXTRACT(MICROSECONDS FROM clock_timestamp()),25,((random()*1000)::integer)::text) where member_gid is null and fkid_conversation=:idcnv;", token, new NpgsqlParameter<string>("cnvgid", cnvGid), new NpgsqlParameter<int>("idcnv", idCnv));
            }

            // For gateways the sender's number, pbx and name come from the stored member row; if
            // no row matches, they stay empty.
            if (connType == ClientTypes.GatewayService && idSender is not null)
            {
                await DBUtils.ExecuteReaderWithParamsAsync<object>("select participant_no, participant_pbx, participant_name from chat_conversation_member where id=$1", [new NpgsqlParameter { Value = idSender!.Value }], async (x, token, o) =>
                {
                    while (await x.ReadAsync(token))
                    {
                        senderExt = x["participant_no"] as string ?? "";
                        senderPbx = x["participant_pbx"] as string ?? "";
                        senderName = x["participant_name"] as string ?? "";
                    }
                }, null, token);
            }
            else if (connType == ClientTypes.Extension)
            {
                ResponseAcknowledge? ack2 = null;
                // The lambda can't return from this method, so a missing extension is passed out
                // through ack2.
                ObjectModel.InvokeOnDNType<SOLLAVEX.Configuration.Extension>(userId, (ext) =>
                {
                    if (ext is null)
                    {
                        ack2 = Acknowledges.ExtensionNotFound(userId);
                        return;
                    }
                    senderName = ClientManager.GetExtName(ext);
                    senderGid = ext.GetPropertyValue("EXTGUID");
                });
                if (ack2 is not null)
                    return ack2;
                senderExt = userId;
                // Only normal messages in a queue chat that nobody has taken consider auto
                // take-over. If the queue no longer exists, the conversation is closed and Success
                // is returned without sending the message.
                if (msgType == ChatMessageType.CMT_Normal && !string.IsNullOrEmpty(qNo) && !isTaken)
                {
                    bool queueDeleted = false;
                    var autoTakeOver = ObjectModel.InvokeOnDNType<bool, SOLLAVEX.Configuration.DN>(qNo, (dn) =>
                    {
                        if (dn is not null)
                            return dn.GetPropertyValue("AUTO_TAKE_OVER") == "1";
                        queueDeleted = true;
                        return false;
                    });
                    if (queueDeleted)
                    {
                        await CloseExternalConversation(idCnv, ExternalChatCloseReason.ECCR_NotAvailable, "Queue has been deleted", ChatMessageType.CMT_Closed, token, client);
                        return Acknowledges.Success()!;
                    }

                    if (autoTakeOver)
                    {
                        // If the take-over fails, its acknowledgement is returned and the message
                        // is not sent.
                        var ars = (ResponseAcknowledge)await AgentTakesOverChat(client, idCnv, token);
                        if (ars.Success != true)
                            return ars;
                    }
                }
            }
            else if (connType == ClientTypes.Anonymous)
            {
                if (client.Session is not { } sess)
                    return Acknowledges.NoPermission()!;

                // The session must name a conversation; normal messages are then moved to that
                // conversation, whatever id the client sent.
                var anoid = sess["IdConversation"];
                if (anoid is null)
                    return Acknowledges.NoPermission()!;
                if (msgType == ChatMessageType.CMT_Normal)
                {
                    // If the chat results mark the conversation finished, it is closed and Success
                    // is returned without storing the message.
                    if (await DBUtils.ExecuteScalarAsync<bool>("select is_finished from chat_results where fkid_conversation=" + idCnv, token))
                    {
                        await CloseExternalConversation(idCnv, ExternalChatCloseReason.ECCR_NotAvailable, null, ChatMessageType.CMT_Closed, token, null);
                        return Acknowledges.Success()!;
                    }
                    idCnv = (int)anoid;
                    // Counts normal messages in the session. Example: a stored 10 becomes 11 and
                    // is refused, and the counter is not written back, so it stays at 10 and this
                    // method refuses every later message too.
                    var nOC = (int?)sess["NumberOfChats"] ?? 0;
                    nOC++;
                    if (nOC > 10)
                    {
                        Log.LogError("SendChatMessage: Number of chat messages sent from anonymous reaches limit: {Id}", userId);
                        const string text = "Your messages are queued until an agent is assigned to you. Please bear with us a little while longer";
                        return Acknowledges.NoPermission(text);
                    }
                    sess["NumberOfChats"] = nOC;
                }
                // The pbx "webrtc" matches the "@webrtc" address used for anonymous members when
                // typing notices are routed.
                senderName = sess["CLIENT_NAME"] as string ?? "WebVisitor";
                senderExt = userId;
                senderPbx = "webrtc";
            }
            else
            {
                return Acknowledges.NoPermission()!;
            }

            // A msgGid supplied by the client is kept, otherwise a new one is made; forward info
            // is attached only when fwdId is given.
            ChatMessage msg = new()
            {
                IdConversation = idCnv,
                Message = message,
                SenderNumber = senderExt,
                SenderBridgeNumber = senderPbx,
                SenderName = senderName,
                MessageType = msgType,
                MsgGid = !string.IsNullOrEmpty(msgGid) ? msgGid : Guid.NewGuid().ToString("N"),
                CnvGid = cnvGid,
                ReplyOnIdMessage = replyIdMsg,
                Forwarded = fwdId.HasValue ? new ForwardInfo { OriginalMsgId = fwdId } : null
            };

            // Dealt and auto-closed notices pass " and type=0" as the exclude filter, so only
            // members of type 0 receive them.
            string anonymFilter = string.Empty;
            switch (msgType)
            {
                case ChatMessageType.CMT_Dealt:
                case ChatMessageType.CMT_AutoClosed:
                    anonymFilter = " and type=0";
                    break;
            }
            // The gateway's sender is marked by recipient id, with IsSender set, for the save
            // step.
            if (connType == ClientTypes.GatewayService && idSender is not null)
                msg.Recipients.Add(new ChatRecipientRef { IdRecipient = idSender, IsSender = true });
            var (idMsgSaved, ack, recps, postSave) = await ChatManager.SendChatToConversation(msg, qNo, token: token, file, anonymFilter);
            // On success the saved id is added to the acknowledgement and the party and global id
            // are refreshed, from the file or the database, before notifications, queue monitoring
            // and file progress are sent.
            if (ack.Success == true && recps is not null)
            {
                ack.Parameters.Add(idMsgSaved.ToString());
                msg.Id = idMsgSaved;
                if (file != null)
                    msg.PartyNew = file.Party;
                else
                {
                    var c = await PartyFromConversationId(idCnv);
                    msg.PartyNew = c.party;
                    msg.CnvGid = c.cnvGid;
                }
                await ClientManager.SendChatNotifications(msg, recps, file, sendAnonymousActive);
                if (!string.IsNullOrEmpty(qNo))
                {
                    await QueueChatMonitoring.SendMessageEvent(qNo, msg);
                    file?.NotifyAboutProgress(QueueChatMonitoring.GetMonitoringClients(qNo));
                }
                // The deferred action runs for chats outside a queue, or queue chats not taken
                // when read at the start; a take-over made earlier in this call does not change
                // isTaken.
                if (postSave != null && (string.IsNullOrEmpty(qNo) || !isTaken))
                {
                    postSave();
                }
            }
            else if (connType == ClientTypes.Anonymous)
            {
                // Anonymous clients get OperationFailed instead of exception details, as in the
                // catch below.
                if (ack.ErrorType == ErrorCodes.ExceptionOccured)
                    ack = Acknowledges.OperationFailed();
            }
            return ack;
        }
        catch (Exception ce)
        {
            Log.LogException(ce);
            return connType == ClientTypes.Anonymous ? Acknowledges.OperationFailed()! : Acknowledges.ExceptionOccured(ce);
        }
    }

    /// <summary>
    /// Emergency broadcast from a system sender to colon-separated local extensions, each made a
    /// moderator and filled by FillRecipient; it does nothing when chat is disabled, and each call
    /// uses a new conversation global id.
    /// </summary>
    internal static async Task SendChat(string senderCombined, string senderName, string message, string recipients)
    {
        if (!ClientManager.ChatAllowed)
            return;
        var dtSent = DateTime.UtcNow;
        string party = NormalizeParty(recipients, senderCombined);
        List<ChatRecipient> recps = [];
        ChatRecipient sender = new()
        {
            Name = senderName,
            RecipientType = ChatRecipientType.CRT_System,
            IsModerator = false,
            MemberGid = Guid.NewGuid().ToString("N")
        };
        foreach (var x in recipients.Split(':', StringSplitOptions.RemoveEmptyEntries))
        {
            var r = new ChatRecipient
            {
                ExtNumber = x,
                BridgeNumber = "",
                RecipientType = ChatRecipientType.CRT_Local,
                IsModerator = true,
            };
            FillRecipient(r, 0);
            recps.Add(r);
        }
        // "100@pbx1" gives ExtNumber "100" and BridgeNumber "pbx1"; with no '@' the bridge is
        // empty, and any text after a second '@' is dropped.
        var pcs = senderCombined.Split('@');
        sender.ExtNumber = pcs[0];
        sender.BridgeNumber = pcs.Length > 1 ? pcs[1] : "";
        var msgGid = Guid.NewGuid().ToString("N");
        var cnvGid = Guid.NewGuid().ToString("N");
        var (msgId, idCnv, recipsSaved) = await SaveMessage(sender, cnvGid, msgGid, message, recps, dtSent, null, ChatMessageType.CMT_Emergency, party: party);
        // A conversation id of 0 means nothing was saved, so no notifications go out.
        if (idCnv == 0)
            return;
        ChatMessage msg = new()
        {
            IdConversation = idCnv,
            Id = msgId,
            Message = message,
            PartyNew = party,
            SenderNumber = sender.ExtNumber,
            SenderBridgeNumber = sender.BridgeNumber,
            SenderName = senderName,
            Time = dtSent,
            MessageType = ChatMessageType.CMT_Emergency,
            MsgGid = msgGid,
            CnvGid = cnvGid,
        };
        await ClientManager.SendChatNotifications(msg, recipsSaved!, null, true);
    }

    /// <summary>
    /// Builds the party key, then stores the message in one database action through the
    /// connection-bound SendChatToConversation. It returns the message id, the conversation id (0
    /// when none was set) and the stored recipients.
    /// </summary>
    internal static async Task<(int, int, Dictionary<int, ChatRecipient>)> SaveMessage(ChatRecipient sender, string cnvGid, string msgGid, string message, List<ChatRecipient> recipients, DateTime dtSent, string? queueNum, ChatMessageType msgType, bool noPush = false, string? party = null, ChatFilesManager.ChatFileRunTime? file = null)
    {
        string senderCombined = string.IsNullOrEmpty(sender.BridgeNumber) ? sender.ExtNumber : sender.ExtNumber + "@" + sender.BridgeNumber;

        Log.LogDebug("SaveMessage({Sender}, {Name}, {Message}, {Count} participants, {SentAt}, {Party}, {Filename})", senderCombined, sender.Name, message, recipients.Count, dtSent, party ?? "null", file?.PublicFileName ?? "null");

        var grp = party;

        // A given party is normalized with the sender added; without one, the party is built from
        // the recipients.
        grp = string.IsNullOrEmpty(grp) ? PartyFromList(recipients, senderCombined) : NormalizeParty(grp, senderCombined);

        string senderExt = sender.ExtNumber!;
        string senderPbx = sender.BridgeNumber ?? "";

        // Bridge, outside and visitor senders make an outside conversation (with its chat_results
        // row, which closing it reads) and skip the queue take-over check.
        bool external = sender.RecipientType is ChatRecipientType.CRT_brivoliaBridge or ChatRecipientType.CRT_External or ChatRecipientType.CRT_Anonymous;
        int idCnv = 0;
        int idsender = 0;
#if !MYPHONESERVER // step of another revision (a message without a conversation id, which SendChatToConversation refuses): the conversation is found or made and the message stored by AddMessage (ChatManager.AddMessage.cs)
        return await DBUtils.ExecuteActionAsync(async (connDB, token2) =>
        {
            if (msgType == ChatMessageType.CMT_Normal && idCnv is not 0 && !string.IsNullOrEmpty(queueNum) && !external && !string.IsNullOrEmpty(senderExt) && ClientManager.ChatAllowed)
            {
                using var dbCommand = new NpgsqlCommand("select taken_by_member_id from chat_conversation where id=$1;", connDB);
                dbCommand.Parameters.Add(new NpgsqlParameter { Value = idCnv });
                await dbCommand.PrepareAsync(token2);
                using NpgsqlDataReader dr = await dbCommand.ExecuteReaderAsync(token2);
                while (await dr.ReadAsync(token2))
                {
                    var agentId = dr[0];
                    // An untaken queue chat, or one taken by the sender, returns zeros and a null
                    // recipient map, which SendChat treats as nothing saved.
                    if (agentId is DBNull)
                    {
                        return ((int)0, 0, (Dictionary<int, ChatRecipient>)null!);
                    }
                    else if ((int)agentId == idsender)
                    {
                        return ((int)0, 0, (Dictionary<int, ChatRecipient>)null!);
                    }
                }
            }
            // Only local recipients with a known id are attached as references; IdConversation
            // starts null and is read back from chatMessage after the save call.
            var chatMessage = new ChatMessage
            {
                IdConversation = null,
                Message = message,
                SenderName = sender.Name,
                SenderNumber = senderExt,
                SenderBridgeNumber = senderPbx,
                Time = dtSent,
#if !MYPHONESERVER // recipient reference of another revision: the protocol's reference names the member by id and gid
                Recipients = [.. recipients.Where(x => x.RecipientType == ChatRecipientType.CRT_Local && x.IdRecipient is not null).Select(x => new ChatRecipientRef { IdRecipient = x.IdRecipient!.Value, ExtensionObject = x.ExtensionObject, ExternalNumber = x.ExtNumber })],
                ClientID = null,
#else
                Recipients = [.. recipients.Where(x => x.RecipientType == ChatRecipientType.CRT_Local && x.IdRecipient is not null).Select(x => new ChatRecipientRef { IdRecipient = x.IdRecipient!.Value, MemberGid = x.MemberGid })],
#endif
                MessageType = msgType,
                MsgGid = msgGid,
                CnvGid = cnvGid,
                PartyNew = grp,
            };
            var (msgId, _, recps, _) = await SendChatToConversation(connDB, null, token2, chatMessage, queueNum, file);
            return (msgId, chatMessage.IdConversation ?? 0, recps);
        }, default);
#else
        return await AddMessage(grp, idCnv, external, recipients, cnvGid, queueNum, senderExt, senderPbx, sender, idsender, message, msgType, msgGid, dtSent, file, noPush);
#endif
    }

    private static string? ConvertParty(string? party, string myid)
    {
        if (string.IsNullOrEmpty(party))
            return party;
        var s = new HashSet<string>();
        foreach (string p in party.Split(':'))
        {
            var pp = p.Split('@');
            if (pp.Length > 1)
            {
                if (myid.Equals(pp.LastOrDefault()))
                    s.Add(string.Join('@', pp.Take(pp.Length - 1)));
                else
                    s.Add(p + "@" + myid);
            }
            else
                s.Add(p + "@" + myid);
        }
        return string.Join(":", s.OrderBy(x => x));
    }
}
