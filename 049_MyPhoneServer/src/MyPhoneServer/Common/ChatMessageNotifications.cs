/*
 * Batches chat receipts and message changes, stores them in PostgreSQL and pushes the resulting
 * notifications to clients, the gateway service and bridges. Receipts from extension clients are
 * queued per user in _setReceived and flushed by a one-shot timer. The flush runs SetReceived to
 * mark rows delivered, pushes the user's unread count to their devices and tells each sender their
 * messages were delivered. Receipts from anonymous clients skip the queue and are written at once.
 * Emoji and edit changes update the database, then set per-message flags in _updatedMessages,
 * which a second timer flushes into SendChatUpdatedNotifications. Both queues are guarded by
 * locking the dictionary itself, because request threads and timer callbacks share them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using Npgsql;
using NpgsqlTypes;
using System.Linq;
using System.Data;
using System.Data.Common;
using MyPhoneServer.Bridges;
using ProtoBuf;
using DateTime = System.DateTime;
using LoggerNet;

namespace MyPhoneServer.Common
{
    static class ChatMessageNotifications
    {
        private static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.ChatMessageNotifications");

        #region SetMessageReceived notification
        /// <summary>
        /// Pending receipts, keyed by the client's UserID, each holding the message ids still to be
        /// marked received. Null ids are kept here and only dropped when SetReceived builds its
        /// query parameter. A repeated id is harmless because ANY matches each row once.
        /// </summary>
        private readonly static Dictionary<string, List<int?>> _setReceived = new Dictionary<string, List<int?>>();
        /// <summary>
        /// Created disarmed (infinite due time and period). ProcessSetChatReceived re-arms it for
        /// 100 ms with no period on every request, pushing the due time back each time. A burst of
        /// receipts is therefore flushed in one pass, 100 ms after the last one arrives.
        /// </summary>
        private readonly static System.Threading.Timer _setReceivedTimer = new System.Threading.Timer(ProcessSetReceived, null, Timeout.Infinite, Timeout.Infinite);
        /// <summary>
        /// Timer callback on a thread-pool thread; it blocks on the async flush, whose own catch
        /// logs every exception, so nothing escapes into the timer.
        /// </summary>
        private static void ProcessSetReceived(object state)
        {
            ChatMessageNotifications.ProcessSetReceivedAsync().Wait();
        }
        private static async Task ProcessSetReceivedAsync()
        {
            try
            {
                Dictionary<string, List<int?>> setReceived;
                // The snapshot is copied and the queue cleared under the lock, so receipts that
                // arrive during the database work start a fresh batch and re-arm the timer instead
                // of being lost or handled twice.
                lock (_setReceived)
                {
                    setReceived = new Dictionary<string, List<int?>>(_setReceived);
                    _setReceived.Clear();
                }

                // One SetReceived call per user, since the update and select are filtered by that
                // user's participant_no; pbx is passed as an empty string for these extension
                // users.
                foreach (var s in setReceived)
                {
                    Dictionary<string, DeliveryInfo> senders = null;

                    int idcnv = 0;
                    string cnvGid = null;
                    // A failure for one user is swallowed here, so the remaining users in the
                    // snapshot are still processed; senders then stays null and no delivery notice
                    // goes out for this user.
                    try
                    {
                        (idcnv, cnvGid, senders) = await SetReceived(s.Value, s.Key, "");
                    }
                    catch (Exception)
                    {
                        // logged by SetReceived; the other users' receipts are still stored
                    }
                    // Re-resolves the key as an Extension; if it no longer maps to one, the unread
                    // count push is skipped but delivery notices below still go out.
                    var id = ObjectModel.InvokeOnDNType<int?, Extension>(s.Key, ext => ext?.ID);
                    if (id.HasValue)
                    {
                        // also propagate unread messages count to all client devices
                        var msg = (IExtensible)ChatManager.GetUnreadMessagesCount(s.Key).Result;
                        byte[] bytes = ClientManager.serializer.Serialize(msg);
                        ClientManager.NotifyClientSync(id.Value, msg, bytes);
                    }

                    if (senders != null)
                        await ClientManager.NotifySenders(senders, ChatDeliveryStatus.CDS_Delivered, true, idcnv, cnvGid);
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, nameof(ProcessSetReceivedAsync));
            }
        }

        /// <summary>
        /// Entry point for a client's receipt request. Extension clients are only queued and
        /// answered with Success before anything is written; anonymous clients are stored and their
        /// senders notified inline under pbx "webrtc". For any other client type, senders stays
        /// null, so nothing is stored or sent, yet Success is still returned.
        /// </summary>
        internal static async Task<IExtensible> ProcessSetChatReceived(RequestSetChatReceived request, IClient client)
        {
            Log.LogDebug("SetChatReceived from {UserId}", client.UserID);
            // A null UserID cannot key the queue or match participant_no, so the request is
            // refused up front.
            if (client.UserID == null)
                return Acknowledges.OperationFailed("client UserID is null");
            var tp = client.Session?.ClientType;
            try
            {
                Dictionary<string, DeliveryInfo> senders = null;
                int idcnv = 0;
                string cnvGid = null;
                // Queuing defers the database write to the timer flush, so concurrent receipts
                // from the same user are merged into one update.
                if (tp == ClientTypes.Extension)
                {
                    // schedule execution to avoid sqldb errors
                    var id = ObjectModel.InvokeOnDNType<int?, Extension>(client.UserID, ext => ext?.ID);
                    // A null id means the UserID does not resolve to an Extension; nothing is
                    // queued and the client gets ExtensionNotFound.
                    if (id != null)
                    {
                        lock (_setReceived)
                        {
                            if (!_setReceived.TryGetValue(client.UserID, out List<int?> item))
                                _setReceived.Add(client.UserID, item = new List<int?>());
                            item.AddRange(request.Items);
                        }
                        // Re-armed after the lock is released; each call resets the 100 ms
                        // countdown.
                        _setReceivedTimer.Change(100, Timeout.Infinite);
                    }
                    else
                        return Acknowledges.ExtensionNotFound(client.UserID);
                    return Acknowledges.Success();
                }
                else if (tp == ClientTypes.Anonymous)
                    (idcnv, cnvGid, senders) = await SetReceived(request.Items, client.UserID, "webrtc");

                // Reached only by anonymous clients and by other client types, which never set
                // senders.
                if (senders != null)
                    await ClientManager.NotifySenders(senders, ChatDeliveryStatus.CDS_Delivered, true, idcnv, cnvGid);
                return Acknowledges.Success();
            }
            catch (Exception e)
            {
                Log.LogException(e, nameof(ProcessSetChatReceived));
                // Anonymous clients receive a generic failure without exception details; other
                // clients get the exception described in the acknowledgement.
                if (tp == ClientTypes.Anonymous)
                    return Acknowledges.OperationFailed();
                return Acknowledges.ExceptionOccured(e, nameof(ProcessSetChatReceived));
            }
        }

        /// <summary>
        /// set message attr is_received in chat_participant
        /// </summary>
        /// <param name="ids">ids of chat_participant records to be set is_received = true</param>
        /// <returns>returns senders information</returns>
        public static async Task<(int idcnv, string cnvGid, Dictionary<string, DeliveryInfo> senders)> SetReceived(List<int?> ids, string ext, string pbx)
        {
            if (Log.IsEnabled(LogLevel.Trace))
                Log.LogTrace("SetReceived(). ext={Ext}, pbx={Pbx}, ids={Ids}", ext, pbx, string.Join(',', ids));
            var senders = new Dictionary<string, DeliveryInfo>();
            int idcnv = 0;
            string cnvGid = null;
            try
            {
                // The update and select run as one command on a single connection obtained through
                // DBUtils, so the rows read back reflect the receipts just written.
                await DBUtils.ExecuteActionAsync(async (NpgsqlConnection connDB, CancellationToken token) =>
                {
                    // The first statement sets delivery_status 1, is_received and time_received on
                    // this user's non-removed memberships for the given messages. The second
                    // returns one row per message that has a non-removed sender, pairing the
                    // sender's membership with this user's membership and conversation, ordered by
                    // this user's participant id.
                    using (var dbCommand = new NpgsqlCommand(@"update chat_participant set delivery_status=1, is_received=true, time_received=:dtreceived 
from chat_conversation_member 
where chat_conversation_member.id=chat_participant.fkid_chat_conversation_member and chat_participant.fkid_message=ANY(:ids) and chat_conversation_member.participant_no=:ext and chat_conversation_member.participant_pbx=:pbx and not chat_conversation_member.is_removed;
select msg_gid, cpsender.fkid_message, sender.participant_no as sender_no, sender.participant_pbx as sender_pbx, sender.member_gid as sender_gid,
me.id as participant_id, me.member_gid, me.fkid_conversation,chat_conversation.cnv_gid
from chat_participant cpsender
join chat_message on cpsender.fkid_message=chat_message.id_message
join chat_conversation_member sender on (cpsender.fkid_chat_conversation_member=sender.id and not sender.is_removed)
join chat_participant cpme on (cpme.fkid_message = cpsender.fkid_message)
join chat_conversation_member me on (cpme.fkid_chat_conversation_member=me.id and me.participant_no=:ext and me.participant_pbx=:pbx)
join chat_conversation on (chat_conversation.id=me.fkid_conversation)
where cpsender.fkid_message=ANY(:ids) and cpsender.is_sender order by participant_id;", connDB))
                    {
                        // The parameter is typed as an integer array for ANY(:ids); null entries
                        // are dropped and the rest unwrapped, e.g. [5, null, 7] becomes {5, 7}.
                        dbCommand.Parameters.Add(new NpgsqlParameter("ids", NpgsqlDbType.Array | NpgsqlDbType.Integer));
                        dbCommand.Parameters["ids"].Value = ids.Where(x => x.HasValue).Select(x => x ?? 0).ToArray();
                        // One UTC timestamp is taken per call, so every row updated in this batch
                        // gets the same time_received.
                        dbCommand.Parameters.Add(new NpgsqlParameter<DateTime>("dtreceived", DateTime.UtcNow));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("ext", ext));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("pbx", pbx));
                        await DBUtils.ExecuteReaderAsync(dbCommand, async (x, t) =>
                        {
                            while (await x.ReadAsync(t))
                            {
                                try
                                {
                                    // idcnv == 0 serves as "not yet set", so the conversation id
                                    // and gid come from the first row only. If the ids span
                                    // several conversations, records from the other conversations
                                    // are still collected, but the returned conversation is that
                                    // of the first row.
                                    if (idcnv == 0)
                                    {
                                        idcnv = (int)x["fkid_conversation"];
                                        cnvGid = x["cnv_gid"] as string;
                                    }
                                    var idMsg = (int)x["fkid_message"];
                                    // Null text columns become empty strings; senderGid in
                                    // particular is a dictionary key, and Dictionary rejects null
                                    // keys.
                                    var msgGid = x["msg_gid"] as string ?? "";
                                    var idMember = (int)x["participant_id"];
                                    var memberGid = x["member_gid"] as string ?? "";
                                    var senderNumber = x["sender_no"] as string ?? "";
                                    var senderBridge = x["sender_pbx"] as string ?? "";
                                    var senderGid = x["sender_gid"] as string ?? "";
                                    // Records are grouped by sender member_gid. For example,
                                    // messages 5 and 7 from sender "A" and message 9 from sender
                                    // "B" yield two DeliveryInfo entries, holding two and one
                                    // records.
                                    if (!senders.TryGetValue(senderGid, out var sender))
                                    {
                                        sender = new DeliveryInfo()
                                        {
                                            SenderNumber = senderNumber,
                                            SenderBridge = senderBridge
                                        };
                                        senders.Add(senderGid, sender);
                                    }
                                    // note: we keep list of senders per conversation now deliver per conversation as this is how clients receive it
                                    sender.Records.Add(new DeliveryRecord()
                                    {
                                        MessageId = idMsg,
                                        MessageGid = msgGid,
                                        ParticipantId = idMember,
                                        ParticipantGid = memberGid
                                    });
                                }
                                catch (TaskCanceledException)
                                {
                                    // Cancellation is rethrown to stop reading; any other per-row
                                    // error is logged and only that row is skipped.
                                    throw;
                                }
                                catch (Exception e)
                                {
                                    Log.LogException(e, nameof(SetReceived));
                                }
                            }
                        }, token);
                    }
                });
            }
            catch (Exception e)
            {
                // Logged here and rethrown. ProcessSetReceivedAsync swallows the rethrow, while
                // ProcessSetChatReceived turns it into a failure acknowledgement.
                Log.LogException(e, nameof(SetReceived));
                throw;
            }
            if (Log.IsEnabled(LogLevel.Trace))
                Log.LogTrace("SetReceived() result=idcnv={Idcnv}, cnvGid={CnvGid} senders={Senders}", idcnv, cnvGid, string.Join(',', senders.Keys));
            return (idcnv, cnvGid, senders);
        }

        #endregion

        #region MessageUpdated sync
        /// <summary>
        /// Applies a change that arrives as a notification. The text is rewritten only when
        /// EditedAt is set, and an emoji is applied for each recipient that carries one. The Do*
        /// methods skip the permission checks of EditMessage and SetMessageEmoji and queue the
        /// usual update notifications. Their acknowledgements are not inspected, so this always
        /// answers Success.
        /// </summary>
        internal static async Task<IExtensible> SyncMessageUpdated(NotificationChatMessageChanged msgChanged)
        {
            // DoEditMessage stamps edited_at with the local current time, not with
            // msgChanged.EditedAt.
            if (msgChanged.EditedAt != null)
                await DoEditMessage(new RequestEditChatMessage()
                {
                    Message = msgChanged.Message,
                    MsgGid = msgChanged.MsgGid,
                    IdMessage = msgChanged.IdMessage
                }, default);

            foreach (var r in msgChanged.Recipients)
            {
                if (r.Emoji != null)
                    await DoSetMessageEmoji(new RequestSetMessageEmoji()
                    {
                        MsgGid = msgChanged.MsgGid,
                        MemberGid = r.MemberGid,
                        Emoji = r.Emoji,
                        IdMessage = msgChanged.IdMessage
                    }, default);
            }
            return Acknowledges.Success();
        }
        #endregion

        #region send chat updated notification
        /// <summary>
        /// Pending change flags per message id, OR-merged by DoSetMessageEmoji and DoEditMessage;
        /// e.g. an emoji and then an edit on message 12 leave (true, true), and one notification
        /// covers both.
        /// </summary>
        private readonly static Dictionary<int, (bool reaction, bool edit)> _updatedMessages = new Dictionary<int, (bool reaction, bool edit)>();
        /// <summary>
        /// Same debounce pattern as _setReceivedTimer: disarmed until a change arms it for 100 ms,
        /// and each later change pushes the flush back again.
        /// </summary>
        private readonly static Timer _setChatUpdateTimer = new Timer(ProcessChatUpdates, null, Timeout.Infinite, Timeout.Infinite);
        /// <summary>
        /// Snapshots and clears the flags under the lock, then sends the messages one at a time,
        /// blocking on each send.
        /// </summary>
        private static void ProcessChatUpdates(object state)
        {
            try
            {
                Dictionary<int, (bool reaction, bool edit)> updatedMessages;
                lock (_updatedMessages)
                {
                    updatedMessages = new Dictionary<int, (bool reaction, bool edit)>(_updatedMessages);
                    _updatedMessages.Clear();
                }
                foreach (var m in updatedMessages)
                {
                    SendChatUpdatedNotifications(m.Key, m.Value.reaction, m.Value.edit).Wait();
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, nameof(ProcessChatUpdates));
            }
        }
        /// <summary>
        /// Reads one row per non-removed member of the message's conversation and builds a single
        /// notification. The first row fills in the conversation and, for edits, the text and edit
        /// time. With reaction set, every visible member is added as a recipient with its emoji,
        /// delivery and read state. Each visible member's routing data is collected for the send
        /// loop below.
        /// </summary>
        private static async Task SendChatUpdatedNotifications(int idMsg, bool reaction, bool edit)
        {
            var message = new NotificationChatMessageChanged
            {
                IdMessage = idMsg,
            };
            var participants = new List<(string os, string cs, ChatRecipientType type, bool sender)>();
            await DBUtils.ExecuteActionAsync(async (NpgsqlConnection connDB, CancellationToken token) =>
            {
                using (var dbCommand = new NpgsqlCommand(@"select chat_message.msg_gid, is_visible, fkid_chat_conversation, cnv_gid, fkid_chat_conversation_member, member_gid, chat_message.message, chat_message.edited_at,
emoji, is_sender, is_received, delivery_status,
chat_conversation_member.participant_no, chat_conversation_member.participant_pbx, chat_conversation_member.type
from chat_participant
inner join chat_message on (chat_message.id_message = chat_participant.fkid_message)
inner join chat_conversation_member on (fkid_chat_conversation_member = chat_conversation_member.id and chat_conversation_member.is_removed=false)
inner join chat_conversation on (fkid_chat_conversation = chat_conversation.id)
where id_message = $1;", connDB))
                {
                    await dbCommand.PrepareAsync(token);
                    dbCommand.Parameters.Add(new NpgsqlParameter() { Value = idMsg });
                    await DBUtils.ExecuteReaderAsync(dbCommand,
                        async (input, t) =>
                        {
                            while (await input.ReadAsync(t))
                            {
                                try
                                {
                                    // IdConversation being null marks the first row; it is checked
                                    // before is_visible, so these fields are filled even when the
                                    // first row is invisible.
                                    if (message.IdConversation == null)
                                    {
                                        message.IdConversation = (int)input["fkid_chat_conversation"];
                                        message.CnvGid = input["cnv_gid"] as string;
                                        message.MsgGid = input["msg_gid"] as string;
                                        if (edit)
                                        {
                                            var v = input["edited_at"];
                                            // If edited_at is NULL, the edit flag adds nothing and
                                            // the notification carries no text or edit time.
                                            if (v != DBNull.Value)
                                            {
                                                message.Message = input["message"] as string;
                                                // The stored timestamp is tagged as UTC, matching
                                                // the UtcNow value DoEditMessage writes.
                                                message.EditedAt = System.DateTime.SpecifyKind((DateTime)v, DateTimeKind.Utc);
                                            }
                                        }
                                    }
                                    // Invisible rows are neither listed as recipients nor
                                    // notified.
                                    if (!(bool)input["is_visible"])
                                        continue;
                                    var sender = (bool)input["is_sender"];
                                    if (reaction)
                                    {
                                        var recipient = new ChatRecipientRef()
                                        {
                                            IdRecipient = (int)input["fkid_chat_conversation_member"],
                                            MemberGid = input["member_gid"] as string,
                                            Delivery = (ChatDeliveryStatus)(int)input["delivery_status"],
                                            IsRead = (bool)input["is_received"],
                                            IsSender = sender,
                                            Emoji = input["emoji"] as string
                                        };
                                        message.Recipients.Add(recipient);
                                    }
                                    var type = (ChatRecipientType)(int)input["type"];
                                    participants.Add((input["participant_no"] as string, input["participant_pbx"] as string, type, sender));
                                }
                                catch (Exception e)
                                {
                                    Log.LogException(e, nameof(SendChatUpdatedNotifications));
                                }
                            }
                        }, token);
                }
            });

            // No visible members means there is no one to tell, and nothing is serialized or sent.
            if (participants.Count == 0)
                return;
            // Serialized once and reused for every local client, since all of them get the same
            // full message.
            byte[] bytes = ClientManager.serializer.Serialize(message);
            foreach ((string os, string cs, ChatRecipientType type, bool sender) in participants)
            {
                // Local members are resolved by participant_no to a DN; unresolved ones are
                // skipped. They receive the full message, edit included.
                if (type == ChatRecipientType.CRT_Local)
                {
                    var id = ObjectModel.InvokeOnDNType<int?, DN>(os, dn => dn?.ID);
                    if (id != null)
                    {
                        ClientManager.NotifyClientSync(id.Value, message, bytes);
                    }
                }
                else
                {
                    var m = message;
                    var b = bytes;
                    // A non-local sender on an edit gets only the reaction part: a copy without
                    // Message and EditedAt, with the cached bytes cleared because they encode the
                    // edit. With no reaction change, such a sender receives nothing.
                    if (sender && edit)
                    {
                        // in case of regular senders - send reaction update without edit info
                        if (reaction)
                        {
                            m = new NotificationChatMessageChanged
                            {
                                CnvGid = message.CnvGid,
                                IdConversation = message.IdConversation,
                                IdMessage = message.IdMessage,
                                MsgGid = message.MsgGid,
                            };
                            m.Recipients.AddRange(message.Recipients);
                            b = null;
                        }
                        else
                            continue;
                    }
                    // External members go to the gateway service when one is set, and bridge
                    // members to the bridge named by participant_pbx; any other recipient type is
                    // not sent anything.
                    if (type == ChatRecipientType.CRT_External)
                    {
                        ClientManager._gatewayService?.SendNotification(m, b);
                    }
                    else if (type == ChatRecipientType.CRT_brivoliaBridge && cs != null)
                    {
                        await BridgeManager.ForwardToBridges(cs, m);
                    }
                }
            }
        }

        /// <summary>
        /// Looks up a message id by its gid, returning 0 when the scalar is not an int, e.g. when
        /// no row matches. Callers store that 0 as IdMessage, so the request continues with id 0
        /// rather than stopping at the null check.
        /// </summary>
        private static async Task<int> IdMessageFromMsgGid(string msgGid, CancellationToken cancellationToken)
        {
            var idmsg = await DBUtils.ExecuteScalarWithParamsAsync("select id_message from chat_message where msg_gid=$1;",
                [new NpgsqlParameter() { Value = msgGid }], cancellationToken);
            if (idmsg is int _idmsg)
                return _idmsg;
            return 0;
        }
        #endregion

        #region SetChatMessageEmoji
        /// <summary>
        /// Resolves the message id from the gid when it is missing. For extension clients, it then
        /// replaces MemberGid with the caller's own non-removed type-0 membership in the message's
        /// conversation, refusing the request when there is none. For other client types, or when
        /// UserID is null, the MemberGid supplied in the request is used unchanged.
        /// </summary>
        public static async Task<IExtensible> SetMessageEmoji(IClient client, RequestSetMessageEmoji message, CancellationToken cancellationToken)
        {
            try
            {
                if (message.IdMessage == null)
                {
                    if (message.MsgGid != null)
                        message.IdMessage = await IdMessageFromMsgGid(message.MsgGid, cancellationToken);
                    else
                    {
                        Log.LogWarning("RequestSetMessageEmoji received without IdMessage");
                        return Acknowledges.RequiredFieldIsEmpty("IdMessage must be specified", nameof(RequestSetMessageEmoji.IdMessage));
                    }
                }
                if (client.Session?.ClientType == ClientTypes.Extension)
                {
                    if (client.UserID != null)
                    {
                        var memberGid = await DBUtils.ExecuteScalarWithParamsAsync(@"select member_gid from chat_conversation_member
inner join chat_participant on (chat_conversation_member.id = fkid_chat_conversation_member)
where chat_participant.fkid_message=:idmsg and chat_conversation_member.is_removed=false and type=0 and chat_conversation_member.participant_no=:ext;",
                                   new NpgsqlParameter[]
                                   {
                                       new NpgsqlParameter<string>("ext", client.UserID),
                                       new NpgsqlParameter<int>("idmsg", message.IdMessage.Value)
                                   }, cancellationToken) as string;
                        message.MemberGid = memberGid;
                        // Null or empty means the extension is not an active member of the
                        // message's conversation, so it may not react.
                        if (string.IsNullOrEmpty(message.MemberGid))
                            return Acknowledges.NoPermission();
                    }
                }
                return await DoSetMessageEmoji(message, cancellationToken);
            }
            catch (Exception e)
            {
                Log.LogException(e, nameof(SetMessageEmoji));
                return Acknowledges.ExceptionOccured(e, nameof(SetMessageEmoji));
            }
        }
        /// <summary>
        /// Writes the emoji to the participant row of the member given by MemberGid and queues a
        /// reaction notification. If no non-removed member has that gid, the subselect yields NULL
        /// and no row is updated, but the notification is still queued and Success returned.
        /// </summary>
        private static async Task<IExtensible> DoSetMessageEmoji(RequestSetMessageEmoji message, CancellationToken cancellationToken)
        {
            if (message.IdMessage == null)
            {
                Log.LogWarning("RequestSetMessageEmoji received without IdMessage");
                return Acknowledges.RequiredFieldIsEmpty("IdMessage must be specified", nameof(RequestSetMessageEmoji.IdMessage));
            }
            var memberGid = message.MemberGid;
            try
            {
                var parameters = new NpgsqlParameter[]
                               {
                                   new NpgsqlParameter<string>("emoji", message.Emoji),
                                   new NpgsqlParameter<string>("membergid", memberGid),
                                   new NpgsqlParameter<int>("idmsg", message.IdMessage.Value)
                               };

                Log.LogDebug("Updating chat_participant. idMsg={Id}, msg_gid={Gid}, member_gid={MemberGid}, emoji={Emoji}",
                    message.IdMessage, message.MsgGid, memberGid, message.Emoji);
                await DBUtils.ExecuteNonQueryAsync(@"update chat_participant set emoji=:emoji 
where fkid_message=:idmsg and fkid_chat_conversation_member=(select id from chat_conversation_member where member_gid=:membergid and is_removed=false);",
                    cancellationToken, parameters);

                // Sets the reaction flag while keeping any edit flag already pending for the same
                // message.
                lock (_updatedMessages)
                {
                    if (_updatedMessages.TryGetValue(message.IdMessage.Value, out var item))
                    {
                        _updatedMessages[message.IdMessage.Value] = (true, item.edit);
                    }
                    else
                    {
                        _updatedMessages.Add(message.IdMessage.Value, (true, false));
                    }
                }
                // Armed after the lock, like the receipt timer; each change restarts the 100 ms
                // countdown.
                _setChatUpdateTimer.Change(100, Timeout.Infinite);
            }
            catch (Exception e)
            {
                Log.LogException(e, nameof(DoSetMessageEmoji));
                return Acknowledges.ExceptionOccured(e, nameof(DoSetMessageEmoji));
            }
            return Acknowledges.Success();
        }
        #endregion

        #region EditChatMessage
        /// <summary>
        /// Like SetMessageEmoji, but only the message's sender may edit it: a type-0 member with
        /// this participant_no that is either not removed or a whisperer. The gid found is only
        /// checked and is not written into the request.
        /// </summary>
        public static async Task<IExtensible> EditMessage(IClient client, RequestEditChatMessage message, CancellationToken cancellationToken)
        {
            try
            {
                if (message.IdMessage == null)
                {
                    if (message.MsgGid != null)
                        message.IdMessage = await IdMessageFromMsgGid(message.MsgGid, cancellationToken);
                    else
                    {
                        Log.LogWarning("RequestEditChatMessage received without IdMessage");
                        return Acknowledges.RequiredFieldIsEmpty("IdMessage must be specified", nameof(RequestEditChatMessage.IdMessage));
                    }
                }
                if (client.Session?.ClientType == ClientTypes.Extension)
                {
                    if (client.UserID != null)
                    {
                        var memberGid = await DBUtils.ExecuteScalarWithParamsAsync(@"select member_gid from chat_conversation_member
inner join chat_participant on (chat_conversation_member.id = fkid_chat_conversation_member and chat_participant.is_sender)
where chat_participant.fkid_message=:idmsg and type=0 and (chat_conversation_member.is_removed=false or chat_conversation_member.is_whisperer=true) and chat_conversation_member.participant_no=:ext;",
                                   new NpgsqlParameter[]
                                   {
                                       new NpgsqlParameter<string>("ext", client.UserID),
                                       new NpgsqlParameter<int>("idmsg", message.IdMessage.Value)
                                   }, cancellationToken) as string;
                        if (string.IsNullOrEmpty(memberGid))
                            return Acknowledges.NoPermission();
                    }
                }
                return await DoEditMessage(message, cancellationToken);
            }
            catch (Exception e)
            {
                Log.LogException(e, nameof(EditMessage));
                return Acknowledges.ExceptionOccured(e, nameof(EditMessage));
            }
        }
        /// <summary>
        /// Rewrites the text and edit time of the message row, then queues an edit notification for
        /// the timer flush.
        /// </summary>
        private static async Task<IExtensible> DoEditMessage(RequestEditChatMessage message, CancellationToken cancellationToken)
        {
            if (message.IdMessage == null)
            {
                Log.LogWarning("RequestEditChatMessage received without IdMessage");
                return Acknowledges.RequiredFieldIsEmpty("IdMessage must be specified", nameof(RequestEditChatMessage.IdMessage));
            }
            try
            {
                var parameters = new NpgsqlParameter[]
                                {
                                    new NpgsqlParameter<string>("text", message.Message),
                                    new NpgsqlParameter<int>("idmsg", message.IdMessage.Value),
                                    new NpgsqlParameter<DateTime>("edited_at", DateTime.UtcNow.ToUniversalTime())
                                };

                Log.LogDebug("Updating chat_message. idmsg={Id}, message={Message}", message.IdMessage, message.Message);
                await DBUtils.ExecuteNonQueryAsync(@"update chat_message set message=:text, edited_at=:edited_at where id_message=:idmsg;", cancellationToken, parameters);
                // Sets the edit flag while keeping any reaction flag already pending for the same
                // message.
                lock (_updatedMessages)
                {
                    if (_updatedMessages.TryGetValue(message.IdMessage.Value, out var item))
                    {
                        _updatedMessages[message.IdMessage.Value] = (item.reaction, true);
                    }
                    else
                    {
                        _updatedMessages.Add(message.IdMessage.Value, (false, true));
                    }
                }
                // Restarts the shared 100 ms countdown, so an edit and a reaction made close
                // together go out in one notification.
                _setChatUpdateTimer.Change(100, Timeout.Infinite);
            }
            catch (Exception e)
            {
                Log.LogException(e, nameof(DoEditMessage));
                return Acknowledges.ExceptionOccured(e, nameof(DoEditMessage));
            }
            return Acknowledges.Success();
        }
        #endregion

    }
}
