/*
 * Moves chat delivery state between the database and connected clients for one gateway extension.
 * SyncChatNotifications flips pending recipient rows to delivered and pushes one NT_ChatSent
 * notice per sender. SetReceivedFromGateway stores a receipt reported by a gateway, repairs
 * message gids when ids and gids pair up, and marks the conversation answered. GetChatPermissions
 * expands a conversation's participant gids into related conversations and sends their
 * permissions, plus an optional restore event, in one batch. BanUserFromForum hides conversations
 * from an extension only when every listed external conversation is finished or empty, and the
 * member helpers turn reader rows into ChatRecipientEx objects and test membership. All methods
 * run their statements one after another on the caller's open connection.
 */
using MyPhone.Notifications;
using MyPhoneServer.Common;
using Npgsql;
using NpgsqlTypes;
using System.Data;
using System.Data.Common;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Integration.Crm.Storing;
using LoggerNet;
using Microsoft.Extensions.Logging;

namespace MyPhoneServer.Common
{
    static partial class ChatManager
    {
#if !MYPHONESERVER // uncalled second copy: gateway chat delivery is synchronised by ChatManager.SetReceivedFromGateway (below)
        internal static async Task SyncChatNotifications(NpgsqlConnection connDB, GatewayClient gw, CancellationToken token2)
        {
            // Keyed first by sender uri and then by conversation id, so each sender and
            // conversation gets one status object that collects every message id delivered in this
            // pass; for example, three messages from 100@1 in conversation 7 yield one entry
            // holding three ids.
            var toSend = new Dictionary<string, Dictionary<int, NotificationChatMessageStatus>>();
            // The CTE picks this extension's non-sender participant rows still at delivery_status
            // 0, and UPDATE ... RETURNING flips them to 1 and returns them in one statement, so
            // each row is reported only once and a repeated call finds nothing.
            using (var dbCommand = new NpgsqlCommand(@"with main as
(select cpme.id_participant, cpme.fkid_message as idmsg, sender.participant_no as senderno, sender.participant_pbx as senderpbx, sender.type as sendertype,
 me.id as meid, me.member_gid as megid, me.fkid_conversation as idcnv, chat_message.msg_gid as msggid, cnv_gid
 from chat_participant cpme
 inner join chat_conversation_member me on (cpme.fkid_chat_conversation_member=me.id and me.type=0 and cpme.is_sender=false and cpme.delivery_status=0)
 inner join chat_participant cpsender on (cpsender.fkid_message=cpme.fkid_message and cpsender.is_sender)
 inner join chat_conversation_member sender on (cpsender.fkid_chat_conversation_member=sender.id)
 inner join chat_message on (chat_message.id_message = cpme.fkid_message)
 inner join chat_conversation on (chat_conversation.id=me.fkid_conversation)
 where me.participant_no=$1
)
update chat_participant src set delivery_status=1
from main where main.id_participant=src.id_participant
returning main.idmsg, main.msggid, main.senderno, main.senderpbx, main.sendertype, main.meid, main.megid, main.idcnv, main.cnv_gid;", connDB))
            {
                // $1 is the gateway's extension number, matched against the recipient member's
                // participant_no.
                dbCommand.Parameters.Add(new NpgsqlParameter { Value = gw.ext });
                await DBUtils.ExecuteReaderAsync(dbCommand,
                    async (x, t) =>
                    {
                        while (await x.ReadAsync(t))
                        {
                            // Rows are always flipped in the database, but only senders of type
                            // CLMT_ALL or CLMT_OPERATOR are queued for a notice; rows from other
                            // sender types are read and skipped.
                            ChatLiveMessageType senderType = (ChatLiveMessageType)(int)x["sendertype"];
                            if (senderType == ChatLiveMessageType.CLMT_ALL || senderType == ChatLiveMessageType.CLMT_OPERATOR)
                            {
                                int idCnv = (int)x["idcnv"];
                                string cnvGid = x["cnv_gid"] as string;
                                int idMsg = (int)x["idmsg"];
                                string msgGid = x["msggid"] as string;
                                int idMember = (int)x["meid"];
                                string gidMember = x["megid"] as string;
                                var senderNo = x["senderno"] as string;
                                var senderPbx = x["senderpbx"] as string;
                                // This number@pbx string is the map key, and Number and Bridge are
                                // read back from it through ExternalID.FromString when the notices
                                // go out.
                                string senderUri = senderNo + "@" + senderPbx;

                                if (!toSend.TryGetValue(senderUri, out var cnvMap))
                                    toSend.Add(senderUri, cnvMap = new Dictionary<int, NotificationChatMessageStatus>());

                                NotificationChatMessageStatus messageStatus;
                                if (!cnvMap.TryGetValue(idCnv, out messageStatus))
                                {
                                    // The recipient fields come from the first row seen for a
                                    // conversation; later rows for the same conversation only
                                    // append their message id and gid.
                                    cnvMap.Add(idCnv, messageStatus = new NotificationChatMessageStatus
                                    {
                                        CnvGid = cnvGid,
                                        IdConversation = idCnv,
                                        RecipientStatus = new ChatRecipientRef { IdRecipient = idMember, MemberGid = gidMember, Delivery = ChatDeliveryStatus.CDS_Delivered, IsRead = false, IsSender = false }
                                    });
                                }
                                messageStatus.IdMessage.Add(idMsg);
                                messageStatus.MsgGid.Add(msgGid);
                            }
                        }
                    }, token2);
            }
            // Nothing is sent when no qualifying row was updated.
            if (toSend.Count > 0)
            {
                // One client for the gateway's own extension is the origin of every notice sent in
                // this pass.
                var login = new ExternalID("ACT", gw.ext);
                var client = gw.GetClient(login, login);
                foreach (var row in toSend)
                {
                    var externalId = ExternalID.FromString(row.Key);
                    // A sender is notified only if the phonebook cache resolves its number and
                    // bridge to an extension, or if the sender is the gateway's own extension; any
                    // other sender gets no notice.
                    if (PhonebookDBCache.Instance.GetFirstExtension(externalId.Number, externalId.Bridge, out var fromExt, out var fromPhExt) || gw.ext == externalId.Number)
                    {
                        if (fromExt != null || fromPhExt != null || gw.ext == externalId.Number)
                        {
                            // All conversation statuses collected for this sender go out together
                            // in a single NT_ChatSent notice.
                            var messageStatus = new NotificationServiceArgs(null, fromPhExt, NotificationMessage.NotificationTypes.NT_ChatSent, row.Value.Select(y => y.Value).ToList());
                            CtiServer.GetCtiServer().ManagementServer.NotifyUsersServer(client, null, messageStatus);
                        }
                    }
                }
            }
        }
#endif
        internal static Task<(int? idCnv, Dictionary<string, DeliveryInfo>)> SetReceivedFromGateway(NotificationChatMessageStatus message) =>
            DBUtils.ExecuteActionAsync((connDB, token) => SetReceivedFromGateway(connDB, message, token));

        internal static async Task<(int? idCnv, Dictionary<string, DeliveryInfo>)> SetReceivedFromGateway(NpgsqlConnection connDB, NotificationChatMessageStatus message, CancellationToken token)
        {
            // On the default path both statements select messages by integer id: the UPDATE writes
            // the receipt for the member, and the SELECT returns each affected message with its
            // sender and the recipient member.
            var query = @"update chat_participant set delivery_status=:delivery, is_received=:read, time_received=:dtreceived
where fkid_chat_conversation_member=:idmember and fkid_message=ANY(:ids);
select msg_gid, cpsender.fkid_message, sender.participant_no as sender_no, sender.participant_pbx as sender_pbx, sender.member_gid as sender_gid,
cpme.fkid_chat_conversation_member as participant_id, sender.type, message_type,
me.fkid_conversation, me.member_gid
from chat_participant cpsender
join chat_conversation_member sender on (sender.id = cpsender.fkid_chat_conversation_member)
join chat_participant cpme on (cpme.fkid_message = cpsender.fkid_message)
join chat_conversation_member me on (cpme.fkid_chat_conversation_member = me.id)
join chat_message on (id_message = cpsender.fkid_message)
where cpme.fkid_chat_conversation_member=:idmember and cpsender.is_sender and cpsender.fkid_message=ANY(:ids) order by participant_id;";
            // Null ids are dropped. If none remain, the query text is swapped for the gid variant,
            // which matches chat_message.msg_gid instead of the id.
            var ids = message.IdMessage.Where(x => x != null).Select(x => x!.Value).ToArray();
            if (ids.Length == 0)
                query = @"update chat_participant set delivery_status=:delivery, is_received=:read, time_received=:dtreceived
where fkid_chat_conversation_member=:idmember and fkid_message in (select id_message from chat_message where msg_gid=ANY(:gids));
select msg_gid, cpsender.fkid_message, sender.participant_no as sender_no, sender.participant_pbx as sender_pbx, sender.member_gid as sender_gid,
cpme.fkid_chat_conversation_member as participant_id, sender.type, message_type,
me.fkid_conversation, me.member_gid
from chat_participant cpsender
join chat_conversation_member sender on (sender.id = cpsender.fkid_chat_conversation_member)
join chat_participant cpme on (cpme.fkid_message = cpsender.fkid_message)
join chat_conversation_member me on (cpme.fkid_chat_conversation_member = me.id)
join chat_message on (id_message = cpsender.fkid_message)
where cpme.fkid_chat_conversation_member=:idmember and cpsender.is_sender and msg_gid=ANY(:gids) order by participant_id;";
            else
            if (message.MsgGid.Count == ids.Length)
            {
                // fill wrong MsgGid
                Log.LogDebug("Syncronization of MsgGid is required");
                // This runs only when every id survived and lines up one-to-one with MsgGid, so
                // MsgGid[i] belongs to ids[i]. It overwrites msg_gid only where the value differs,
                // and it runs before the receipt query so the gids that query returns are already
                // corrected.
                using var dbUpdate = new NpgsqlCommand("update chat_message set msg_gid=:msggid where id_message=:idmessage and msg_gid<>:msggid;", connDB);
                // The command is prepared once with placeholder values, then reused with new
                // values for each message.
                dbUpdate.Parameters.Add(new NpgsqlParameter<int>("idmessage", 0));
                dbUpdate.Parameters.Add(new NpgsqlParameter<string>("msggid", ""));
                await dbUpdate.PrepareAsync(token);
                for (int i = 0; i < ids.Length; i++)
                {
                    dbUpdate.Parameters["idmessage"].Value = ids[i];
                    dbUpdate.Parameters["msggid"].Value = message.MsgGid[i];
                    await dbUpdate.ExecuteNonQueryAsync(token);
                }
            }

            using (var dbCommand = new NpgsqlCommand(query, connDB))
            {
                // Exactly one of ids or gids is bound, matching whichever query text was chosen
                // above.
                if (ids.Length > 0)
                {
                    dbCommand.Parameters.Add(new NpgsqlParameter("ids", NpgsqlDbType.Array | NpgsqlDbType.Integer));
                    dbCommand.Parameters["ids"].Value = ids;
                }
                else
                {
                    dbCommand.Parameters.Add(new NpgsqlParameter("gids", NpgsqlDbType.Array | NpgsqlDbType.Text));
                    dbCommand.Parameters["gids"].Value = message.MsgGid.ToArray();
                }
                dbCommand.Parameters.Add(new NpgsqlParameter<System.DateTime>("dtreceived", System.DateTime.UtcNow));
                // IdRecipient must be set, because a null throws here. A null Delivery binds the
                // enum's default value, and a null IsRead binds false.
                dbCommand.Parameters.Add(new NpgsqlParameter<int>("idmember", message.RecipientStatus.IdRecipient!.Value));
                dbCommand.Parameters.Add(new NpgsqlParameter<int>("delivery", (int)message.RecipientStatus.Delivery.GetValueOrDefault()));
                dbCommand.Parameters.Add(new NpgsqlParameter<bool>("read", message.RecipientStatus.IsRead.GetValueOrDefault()));
                // Every row is filtered by the single member id idmember, so all rows share one
                // conversation and keeping the last row's fkid_conversation is enough.
                int? idCnv = null;
                bool setAnswered = false;
                var senders = new Dictionary<string, DeliveryInfo>();
                await DBUtils.ExecuteReaderAsync(dbCommand,
                    async (x, t) =>
                    {
                        while (await x.ReadAsync(t))
                        {
                            // A row that fails to convert is logged and skipped, so one bad row
                            // does not stop the rest.
                            try
                            {
                                int idMessage = (int)x["fkid_message"];
                                string gidMessage = x["msg_gid"] as string;
                                int idParticipant = (int)x["participant_id"];
                                string senderNo = x["sender_no"] as string ?? "";
                                string senderPbx = x["sender_pbx"] as string ?? "";
                                string senderGid = x["sender_gid"] as string ?? "";
                                int sendertype = (int)x["type"];
                                ChatMessageType messageType = (ChatMessageType)(int)x["message_type"];
                                string memberGid = x["member_gid"] as string;
                                idCnv = (int)x["fkid_conversation"];
                                // One row is enough to mark the conversation answered: a
                                // CDS_Delivered receipt for a CMT_Message row from a CLMT_ALL
                                // sender sets the flag.
#if !MYPHONESERVER // sender and message kinds of another revision: an agent's (local member's) plain message delivered to the outside party
                                if (sendertype == (int)ChatLiveMessageType.CLMT_ALL
                                    && message.RecipientStatus.Delivery == ChatDeliveryStatus.CDS_Delivered && messageType == ChatMessageType.CMT_Message)
#else
                                if (sendertype == (int)ChatRecipientType.CRT_Local
                                    && message.RecipientStatus.Delivery == ChatDeliveryStatus.CDS_Delivered && messageType == ChatMessageType.CMT_Normal)
#endif
                                {
                                    setAnswered = true;
                                }

                                // Records are grouped per sender gid, and senders with no gid all
                                // share the empty-string key.
                                if (!senders.TryGetValue(senderGid, out var deliveryInfo))
                                {
                                    deliveryInfo = new DeliveryInfo { SenderNumber = senderNo, SenderBridge = senderPbx };
                                    senders.Add(senderGid, deliveryInfo);
                                }
                                deliveryInfo.Records.Add(new DeliveryRecord { MessageId = idMessage, MessageGid = gidMessage ?? "", ParticipantId = idParticipant, ParticipantGid = memberGid ?? "" });
                            }
                            catch (Exception ex)
                            {
                                Log.LogException(ex, "SetReceivedFromGateway", 2687);
                            }
                        }
                    }, token);

                // This runs only after the reader has finished, because Npgsql allows one active
                // command per connection. The "not is_answered" filter keeps repeated receipts
                // from rewriting the row.
                if (idCnv != null && setAnswered)
                {
                    using var dbUpdate = new NpgsqlCommand("update chat_results set is_answered=true where fkid_conversation=$1 and not is_answered", connDB);
                    dbUpdate.Parameters.Add(new NpgsqlParameter { Value = idCnv.Value });
                    await dbUpdate.PrepareAsync(token);
                    await DBUtils.ExecuteCommandAsync(dbUpdate, token);
                }
                return (idCnv, senders);
            }

        }
#if !MYPHONESERVER // used only by the SyncChatNotifications copy above
        /// <summary>
        /// Sends the permissions of every conversation whose party is among cnvId's participant
        /// gids as one batch through NotifyUsersServerMany, and the batch always holds at least one
        /// event.
        /// </summary>
        static async Task GetChatPermissions(NpgsqlConnection connDB, GatewayClient gw, int cnvId, bool restoreIfClear, bool force, CancellationToken token2)
        {
            var parties = new List<string>();
            // The gid lookup runs only when the gateway has no extension events or force is set.
            // Otherwise parties stays empty and only the completion event below is sent.
            if (gw.ExtEvents.Count == 0 || force)
            {
                using var dbCommand = new NpgsqlCommand("select participants_gid from chat_results where fkid_conversation=:idcnv;", connDB);
                dbCommand.Parameters.Add(new NpgsqlParameter<int>("idcnv", cnvId));
                await DBUtils.ExecuteReaderAsync(dbCommand,
                    async (x, t) =>
                    {
                        // participants_gid is read as text such as "{g1,g2}": braces are stripped
                        // and the rest is split on commas, giving g1 and g2, while "{}" or null
                        // gives no parties.
                        if (!await x.ReadAsync(t))
                            return;
                        string gids = x["participants_gid"] as string ?? "";
                        gids = gids.Replace("{", "").Replace("}", "");
                        if (gids.Length > 0)
                            parties.AddRange(gids.Split(','));
                    }, token2);
            }
            var evList = new List<NotificationMessageReadyArgs>();
            if (parties.Count > 0)
            {
                var ids = new List<int>();
                using (var dbCommand = new NpgsqlCommand("select id from chat_conversation where party = ANY(:parties);", connDB))
                {
                    dbCommand.Parameters.Add(new NpgsqlParameter("parties", parties.ToArray()));
                    await DBUtils.ExecuteReaderAsync(dbCommand,
                        async (x, t) =>
                        {
                            while (await x.ReadAsync(t))
                                ids.Add((int)x["id"]);
                        }, token2);
                }
                if (ids.Count > 0)
                {
                    // One client of unknown type is the addressee of every permission event.
                    var client = gw.GetClient(ClientTypes.CLT_UnknownClient);
                    foreach (var id in ids)
                    {
                        // Cancellation stops further lookups, but events already built are still
                        // sent below.
                        if (token2.IsCancellationRequested)
                            break;
                        // Each result from the other GetChatPermissions overload is wrapped as the
                        // answer to a CM_get_chat_perm request for that conversation.
                        var perm = await GetChatPermissions(connDB, id, client, new WebChatNotify(0, client));
                        var ev = new NotificationMessageReadyArgs(client, client.ProtocolType, ClientMessage.CM_get_chat_perm,
                            new GetChatPermReqCommand { ClientID = client.ClientPrivateID, CmdNr = 0, IDConversation = id });
                        ev.NetResponces.Add(new NotificationMessageReadyArgs.NetResponse(client, perm, ServerError.SrvrErr_None));
                        evList.Add(ev);
                    }
                }
            }
            // With no events, a single completed answer addressed to the gateway is sent, so the
            // notify call always receives at least one event.
            if (evList.Count == 0)
            {
                evList.Add(new NotificationMessageReadyArgs(gw, gw.ProtocolType, 0, new GetChatPermReqCommand { ClientID = gw.ClientPrivateID, CmdNr = 0 }));
                evList[0].NetResponces.Add(new NotificationMessageReadyArgs.NetResponse(gw, HandleMessage.EG_AnsCompletedInternally, ServerError.SrvrErr_None));
            }
            else
            {
                // A CM_restore_chat event is appended after the permission events only when some
                // were found and restoreIfClear is set.
                if (restoreIfClear)
                {
                    // restore reinvite
                    var client = gw.GetClient(ClientTypes.CLT_UnknownClient);
                    var ev = new NotificationMessageReadyArgs(client, client.ProtocolType, ClientMessage.CM_restore_chat,
                        new GetChatPermReqCommand { ClientID = client.ClientPrivateID, CmdNr = 0 });
                    ev.NetResponces.Add(new NotificationMessageReadyArgs.NetResponse(client, HandleMessage.EG_AnsCompletedInternally, ServerError.SrvrErr_None));
                    evList.Add(ev);
                }
            }
            CtiServer.GetCtiServer().ManagementServer.NotifyUsersServerMany(evList);
        }
#endif
        /// <summary>
        /// Hides the listed conversations from extension extNum, but only if none of them is an
        /// external chat that is still active.
        /// </summary>
        static async Task BanUserFromForum(NpgsqlConnection connDB, int[] ids, string extNum, CancellationToken token2)
        {
            // Starts as true, so ids that match no external conversation, including an empty
            // array, let the hiding go ahead.
            bool allowed = true;
            // Only external conversations with a chat_results row are checked; is_empty is true
            // when the conversation has no messages.
            using (var dbCommand = new NpgsqlCommand("select id, is_finished, (select count(*) from chat_message where fkid_chat_conversation=id)=0 as is_empty from chat_results\r\n" +
                "join chat_conversation on (id=fkid_conversation)\r\nwhere is_external and id = ANY(:ids)", connDB))
            {
                dbCommand.Parameters.Add(new NpgsqlParameter("ids", NpgsqlDbType.Array | NpgsqlDbType.Integer));
                dbCommand.Parameters["ids"].Value = ids;
                await DBUtils.ExecuteReaderAsync(dbCommand,
                    async (x, t) =>
                    {
                        while (await x.ReadAsync(t))
                        {
                            int idCnv = (int)x["id"];
                            bool isFinished = (bool)x["is_finished"];
                            bool isEmpty = (bool)x["is_empty"];
                            // A single external conversation that is unfinished and has messages
                            // blocks the whole ban, and break ends the read loop early.
                            if (!isFinished && !isEmpty)
                            {
                                allowed = false;
                                break;
                            }
                        }
                    }, token2);
            }
            if (allowed)
            {
                // Sets is_visible to false on every participant row of the extension's type 0
                // members in the listed conversations; the rows themselves stay in place.
                using (var dbCommand = new NpgsqlCommand(@"with cm as (select chat_conversation_member.id from chat_conversation_member inner join chat_conversation on chat_conversation.id=fkid_conversation
where participant_no=:ext and type=0 and fkid_conversation = ANY(:ids))
update chat_participant set is_visible=false from cm where fkid_chat_conversation_member=cm.id;", connDB))
                {
                    dbCommand.Parameters.Add(new NpgsqlParameter<string>("ext", extNum));
                    dbCommand.Parameters.Add(new NpgsqlParameter("ids", NpgsqlDbType.Array | NpgsqlDbType.Integer));
                    dbCommand.Parameters["ids"].Value = ids;
                    await dbCommand.PrepareAsync(token2);
                    await DBUtils.ExecuteCommandAsync(dbCommand, token2);
                }
            }
        }
        /// <summary>
        /// True for a local recipient whose extension equals the client's UserID, when the
        /// recipient is not removed, or is removed but whispering. Null flags count as false, so a
        /// local match with both flags null counts as a member.
        /// </summary>
        static bool IsClientMember(ChatRecipientEx x, IClient client)
        {
            if (x.Recipient.RecipientType == ChatRecipientType.CRT_Local && x.Recipient.ExtNumber == client.UserID)
                return !x.IsRemoved.GetValueOrDefault() || x.IsWhisperer.GetValueOrDefault();
            return false;
        }
        /// <summary>
        /// Appends one ChatRecipientEx per remaining reader row to currentList without clearing it,
        /// so the reader must expose every column read below.
        /// </summary>
        static async Task ReadConversationMembers(DbDataReader dr, List<ChatRecipientEx> currentList, CancellationToken t)
        {
            while (await dr.ReadAsync(t))
            {
                // Null number, bridge and name columns become empty strings, while member gid,
                // user data, email, phone and IP stay null. The boolean and int columns are cast
                // directly and throw on null.
                var member = new ChatRecipientEx
                {
                    IsRemoved = (bool)dr["is_removed"],
                    IsWhisperer = (bool)dr["is_whisperer"],
                    Recipient = new ChatRecipient
                    {
                        IdRecipient = (int)dr["id"],
                        MemberGid = dr["member_gid"] as string,
                        RecipientType = (ChatRecipientType)(int)dr["type"],
                        IsModerator = (bool)dr["moderator"],
                        ExtNumber = dr["participant_no"] as string ?? "",
                        BridgeNumber = dr["participant_pbx"] as string ?? "",
                        Name = dr["participant_name"] as string ?? "",
                        UserData = dr["user_data"] as string,
                        Email = dr["participant_email"] as string,
                        PhoneNumber = dr["participant_phone"] as string,
                        IpAddress = dr["participant_ip"] as string
                    }
                };
                // Each recipient goes through FillRecipient before it is added to the list.
                FillRecipient(member.Recipient, 0);
                currentList.Add(member);
            }
        }
    }
}
