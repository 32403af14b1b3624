/*
 * Handles the database side of chat conversations and the notifications that follow. DoDbTakeOver
 * records an agent taking over a conversation and drops the other type-0 members. It then
 * notifies, in order, the removed participants, the agent's own clients, the external gateway,
 * queue monitoring and anonymous clients. ConversationIdFromPartyTask turns the parties of a
 * start-chat request into recipients, expanding queues and ring groups into their extensions, and
 * hashes them into a conversation key. CloseExternalConversation decides from stored members and
 * queue managers whether a close is allowed, and ListEvents reads one page of events; all of them
 * use the caller's open Npgsql connection.
 */
using LoggerNet;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using Npgsql;
using NpgsqlTypes;
using System.Data.Common;
using System.Linq;
using SOLLAVEX.Configuration;
using static MyPhoneServer.Common.ClientManager;
using Group = SOLLAVEX.Configuration.Group;

namespace MyPhoneServer.Common
{
    internal static partial class ChatManager
    {
        /// <summary>
        /// Takes conversation idCnv over for the agent whose member id is agentId and pushes the
        /// new state to everyone involved. Nothing is returned: any exception is logged and
        /// swallowed, so callers cannot tell whether the update or the notifications happened.
        /// </summary>
        public static async Task DoDbTakeOver(int idCnv, NpgsqlConnection connDB, int agentId, CancellationToken token, ChatRecipient agent, string qNo, IEnumerable<IClient> anoClients)
        {
            // Zero is treated as "no conversation", so nothing is written or sent.
            if (idCnv == 0) return;
            List<string> participants = new List<string>();
            try
            {
                // Both statements run in one round trip. The first stamps who took the
                // conversation and when. The second flags every still-active type-0 member except
                // the agent's own member row as removed, and returns their participant numbers for
                // the notifications below.
                using (NpgsqlCommand selectConference = new("update chat_conversation set taken_by_member_id=:agentid, taken_at=:dttaken where id=:idcnv;\r\n" +
                   "update chat_conversation_member set is_removed=true where not is_removed and fkid_conversation=:idcnv and id<>:agentid and type=0 returning participant_no;",
                           connDB))
                {
                    selectConference.Parameters.Add(new NpgsqlParameter<int>("idcnv", idCnv));
                    selectConference.Parameters.Add(new NpgsqlParameter<int>("agentid", agentId));
                    selectConference.Parameters.Add(new NpgsqlParameter<System.DateTime>("dttaken", System.DateTime.UtcNow.ToUniversalTime()));
                    await selectConference.PrepareAsync(token);
                    using (var reader = await selectConference.ExecuteReaderAsync(token))
                        while (await reader.ReadAsync(token))
                        {
                            // A null participant_no would leave nobody to look up, so such rows
                            // are skipped.
                            string sss = reader["participant_no"] as string;
                            if (sss != null)
                                participants.Add(sss);
                        }
                }
                // Only members who currently have a logged-in client are told they lost the
                // conversation; offline members just keep the removed flag in the database.
                var clients = ClientManager.FindLoggedInClientsOf(participants);
                
                if (clients.Length != 0)
                {
                    NotificationConversationRemoved removed = new() { IdConversation = idCnv, TakenBy = agent };
                    // The message is serialized once and the buffer is reused for every client it
                    // is sent to.
                    var removedBuff = ClientManager.serializer.Serialize(removed);
                    Log.LogInformation("Sending NotificationConversationRemoved to clients. TakenBy={Recipient}, IdCnv={Id}", agent, idCnv);
                    clients.NotifyClientsAsync(removed, removedBuff);
                }
                

                ResponseConversationInfo info = null;
                byte[] infoBuff = null;

                // The taking agent's clients get the full conversation view. It is built with the
                // first client's DNHash and object, and that same message goes to all of the
                // agent's clients.
                clients = ClientManager.FindLoggedInClient(agent.ExtNumber);
                if (clients.Length != 0)
                {
                    IClient cli = clients.First();
                    int dnHash = cli.DNHash;
                    info = new ResponseConversationInfo()
                    {
                        Conversation = await ChatManager.ChatPartyInfoById(connDB, CancellationToken.None, agent.ExtNumber, idCnv, dnHash, cli),
                        IsNew = false
                    };
                    infoBuff = ClientManager.serializer.Serialize(info);
                    clients.NotifyClientsAsync(info, infoBuff);
                }

                // The copy for external parties reuses the agent's view through
                // FilterOutForExternal when one was built. Otherwise it reloads the conversation
                // with dnHash 0 and no client, so it is still produced when the agent has no
                // logged-in client.
                ResponseConversationInfo info4ext;
                if (info?.Conversation == null)
                    info4ext = new ResponseConversationInfo()
                    {
                        Conversation = await ChatManager.ChatPartyInfoById(connDB, CancellationToken.None, agent.ExtNumber, idCnv, 0, null), //load conference for send to user !!!!
                        IsNew = false
                    };
                else info4ext = new ResponseConversationInfo()
                {
                    Conversation = ChatManager.FilterOutForExternal(info.Conversation),
                    IsNew = false
                };
                var info4extBuff = ClientManager.serializer.Serialize(info4ext);
                // The gateway is notified only when it exists and the conversation has at least
                // one CRT_External recipient; a null conversation counts as having none.
                if (_gatewayService != null && (info4ext.Conversation?.Recipients.Any(x => x.Recipient.RecipientType == ChatRecipientType.CRT_External) ?? false))
                    _gatewayService.SendNotification(info4ext, info4extBuff);

                // Queue monitors are told about the takeover only when the caller passed a queue
                // number.
                if (!string.IsNullOrEmpty(qNo))
                {
                    await QueueChatMonitoring.SendTakenOver(qNo, idCnv, connDB);
                }
                // Anonymous clients receive the same external-filtered view as the gateway. A null
                // or empty sequence skips this step, because null?.Count() > 0 is false.
                if (anoClients?.Count() > 0)
                {
                    Log.LogInformation("Notify anonymous that he was taken by {Recipient}. IdCnv={Id}", agent, idCnv);
                    anoClients.NotifyClientsAsync(info4ext, info4extBuff);
                }

            }
            catch (Exception ex)
            {
                Log.LogException(ex);
            }
        }

#if !MYPHONESERVER // uncalled second copy: conversations are found or made by the ConversationIdFromPartyTask in ChatManager.ConversationFromParty.cs (ChatManager.BridgeSync.cs and ChatCreateProcessor call it)
        /// <summary>
        /// Builds the recipient list for a new chat from startChatInfo.Party and returns a
        /// conversation key derived from it. It returns null when there are no parties or no
        /// recipients, and the out values are assigned on every path.
        /// </summary>
        internal static string ConversationIdFromPartyTask(Notifications.StartChat startChatInfo, IClient client, ClientTypes clientType, out ChatRecipient ownerRecipient, out ChatRecipient[] participantRecipients, out int groupId)
        {
            // Extension numbers already added from queue or ring group expansion, so an extension
            // that is in several expanded groups appears only once.
            HashSet<string> _uniqueParticipants = new HashSet<string>();
            var recipients = new List<ChatRecipient>();
            string queueNo = null;
            int grpId = 0;

            ChatRecipient owner = null;
            if (startChatInfo.Party != null)
            {
                foreach (var party in startChatInfo.Party)
                {
                    ChatRecipient rcp = party.Recipient;
                    // The recipient is filled in place before the directory lookups below read its
                    // ExtNumber.
                    ChatManager.FillRecipient(rcp, client?.DNHash ?? 0);
                    string routeTo = rcp.ExtNumber;
                    // For a DN that is not an extension, queue, ring group or group, routeTo
                    // becomes its FORWARD_SMS_TO property. It also becomes null when no DN is
                    // found, because a null dn matches the "is not" pattern.
                    ObjectModel.InvokeOnDNType<DN>(rcp.ExtNumber, (dn) =>
                    {
                        if (dn is not (Extension or Queue or RingGroup or Group))
                            routeTo = dn?.GetPropertyValue("FORWARD_SMS_TO");
                    });
                    var isDN = false;
                    bool foundRecipients = ObjectModel.InvokeOnDNType<DN, bool>(rcp.ExtNumber, (dn) =>
                    {
                        // In single-group mode each party overwrites grpId with its DN id, or 0
                        // when no DN is found, so the group id returned is that of the last party.
                        grpId = ClientManager.IsSingleGroupMode ? dn?.ID ?? 0 : 0;
                        // In single-group mode an extension client may reach a DN that has a
                        // default group only if it belongs to one of that DN's non-favorite
                        // groups. Otherwise the lambda returns false before isDN is set, and the
                        // party is added unchanged as a plain recipient.
                        if (dn != null && ClientManager.IsSingleGroupMode && clientType == ClientTypes.Extension)
                        {
                            if (dn.Groups.Any(x => x.IsDefault))
                            {
                                if (!dn.Groups.Any(x => !ExtensionUtils.GroupExtensions.IsFavorite(x) && x.GroupMembers.Any(x => x.DN.ID == client?.DNHash)))
                                {
                                    return false;
                                }
                            }
                        }

                        Extension localExt;
                        // Extension parties update their gid, number and name in place and set
                        // isDN, so the continue below skips adding them to the recipient list. The
                        // party matching the client's own DN also becomes the owner.
                        if ((localExt = dn as Extension) != null)
                        {
                            rcp.MemberGid = localExt.GetPropertyValue("EXTGUID") ?? rcp.MemberGid;
                            rcp.ExtNumber = routeTo;
                            rcp.Name = ClientManager.GetExtName(localExt);
                            isDN = true;
                            if (client?.DNHash == dn.ID)
                            {
                                owner = rcp;
                            }
                        }
                        else
                        {
                            Queue q;
                            if ((q = dn as Queue) != null)
                            {
                                queueNo = q.Number;
                                // For anonymous clients the chosen queue number is stored in the
                                // session under CHAT_TO_QUEUE.
                                if (clientType == ClientTypes.Anonymous)
                                {
                                    if (client?.Session != null)
                                        client.Session["CHAT_TO_QUEUE"] = q.Number;
                                }
                                var queueMngrsIds = q.QueueManagers.Select(x => x.DN.ID).ToArray();

                                // At most MaxParticipantsInChat agents are taken, in
                                // QueueAgentsSet order. A larger queue is logged as an error but
                                // still produces a conversation.
                                if (q.QueueAgentsSet.Length > MaxParticipantsInChat)
                                {
                                    Log.LogError("ConversationIdFromPartyTask() tried to create converation with Queue {Number} which has {Count} agents! Taking first {Max} agents", q.Number, q.QueueAgentsSet.Length, MaxParticipantsInChat);
                                }
                                foreach (var qa in q.QueueAgentsSet.Take(MaxParticipantsInChat))
                                {
                                    // Only extension agents not already collected are added. Each
                                    // one is a moderator, IsQM marks queue managers, and a missing
                                    // EXTGUID is replaced by a new 32-hex-digit Guid.
                                    if (qa.DN is Extension ext && !_uniqueParticipants.Contains(ext.Number))
                                    {
                                        var rec = new ChatRecipient()
                                        {
                                            ExtNumber = ext.Number,
                                            Name = ClientManager.GetExtName(ext),
                                            RecipientType = ChatRecipientType.CRT_Local,
                                            IsQM = queueMngrsIds.Contains(ext.ID),
                                            IsModerator = true,
                                            MemberGid = ext.GetPropertyValue("EXTGUID") ?? Guid.NewGuid().ToString("N")
                                        };
                                        _uniqueParticipants.Add(rec.ExtNumber);
                                        recipients.Add(rec);
                                    }
                                }
                                return true;
                            }

                            RingGroup rg = dn as RingGroup;
                            if (rg != null)
                            {
                                queueNo = dn.Number;

                                // Pseudo members are filtered out before the cap. Take runs before
                                // the extension and duplicate checks, so a capped slice can yield
                                // fewer than MaxParticipantsInChat recipients.
                                foreach (var rgr in rg.Members.Where(x => !x.IsPseudoDN && !x.IsPseudo).Take(MaxParticipantsInChat))
                                {
                                    if (rgr is Extension ext && !_uniqueParticipants.Contains(ext.Number))
                                    {
                                        var rec = new ChatRecipient()
                                        {
                                            ExtNumber = ext.Number,
                                            Name = ClientManager.GetExtName(ext),
                                            RecipientType = ChatRecipientType.CRT_Local,
                                            IsQM = false,
                                            IsModerator = true,
                                            MemberGid = ext.GetPropertyValue("EXTGUID") ?? Guid.NewGuid().ToString("N")
                                        };
                                        _uniqueParticipants.Add(rec.ExtNumber);
                                        recipients.Add(rec);
                                    }
                                }
                                return true;
                            }
                        }
                        return false;
                    });

                    // Parties resolved as an extension, queue or ring group are already handled.
                    // Anything else, including an unknown number, is kept as given.
                    if (isDN || foundRecipients)
                    {
                        continue;
                    }
                    recipients.Add(rcp); //UserChat
                }
                ownerRecipient = owner;
                groupId = grpId;
                participantRecipients = recipients.ToArray();
                if (recipients.Count == 0) return null;

                // The key seeds with "EXT#", the owner's number and the single-group flag, then
                // appends "#" and each recipient number that differs from the owner's, in list
                // order. Its hash is cast to UInt32 before ToString, so a hash of -1 becomes
                // "4294967295" and the key never has a minus sign. The same recipients in another
                // order give a different key.
                return ((UInt32)recipients.Aggregate(
                    "EXT#" + owner?.ExtNumber + "#" + ClientManager.IsSingleGroupMode,
                    (aggr, rec)
                    => string.Compare(rec.ExtNumber, owner?.ExtNumber) != 0 ? aggr + "#" + rec.ExtNumber : aggr).GetHashCode()).ToString();
            }

            ownerRecipient = owner;
            groupId = grpId;
            participantRecipients = null;
            return null;
        }
#endif

        /// <summary>
        /// Reports whether client may close the conversation of the member with memberGid for the
        /// given reason. It returns false on any database error, when no rows match, or when the
        /// conversation is already finished with that same reason.
        /// </summary>
        public static async Task<bool> CloseExternalConversation(NpgsqlConnection connDB, string memberGid, ExternalChatCloseReason reason, IClient client, CancellationToken token2)
        {
            bool OK = false;
            int idCnv = 0;
            bool cur_finished=false;
            int cur_reason=0;
            string queueNo = null, participant_ip=null;

            try
            {
                // One row is returned per type-0 member ("me") of the conversation that memberGid
                // belongs to. Because of the inner join on chat_results, a conversation without a
                // results row yields no rows and so cannot be closed here.
                using (var dbCommand = new NpgsqlCommand(@"select queue_no, is_finished, close_reason, chat_conversation_member.fkid_conversation, chat_conversation_member.participant_ip, me.member_gid, me.is_removed, me.is_whisperer
from chat_conversation_member
inner join chat_conversation on chat_conversation.id=fkid_conversation
inner join chat_results on (chat_results.fkid_conversation=chat_conversation_member.fkid_conversation)
inner join chat_conversation_member me on (chat_conversation_member.fkid_conversation=me.fkid_conversation and me.type=0)
where chat_conversation_member.member_gid=$1;", connDB))
                {
                    dbCommand.Parameters.Add(new NpgsqlParameter() { Value = memberGid, });
                    await dbCommand.PrepareAsync(token2);
                    using (var reader = await dbCommand.ExecuteReaderAsync(token2))
                    {
                        while (await reader.ReadAsync(token2))
                        {
                            // The conversation fields are read from the first row only; every row
                            // repeats them.
                            if (idCnv == 0)
                            {
                                cur_finished = (bool)reader["is_finished"];
                                cur_reason = (int)reader["close_reason"];
                                idCnv = (int)reader["fkid_conversation"];
                                // A close with a different reason than the stored one is still
                                // allowed to continue.
                                if (cur_finished && cur_reason==(int)reason)
                                {
                                    Log.LogInformation("Conversation {Id} is already closed", idCnv);
                                    return false;
                                }
                                queueNo = reader["queue_no"] as string;
                                participant_ip = reader["participant_ip"] as string;
                            }
                            // The type-0 member whose gid equals client.ChatId allows the close
                            // when it is still active or is a whisperer. The loop stops at the
                            // first such match.
                            if (reader["member_gid"] as string == client.ChatId)
                            {
                                bool is_removed = (bool)reader["is_removed"];
                                bool is_whisperer = (bool)reader["is_whisperer"];
                                OK = !is_removed | is_whisperer;
                                if (OK)
                                    break;//my participant is fit
                            }
                        } 
                    }

                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
                return false;
            }

            if (idCnv == 0)
                return false;
            // If no fitting member was found and the conversation belongs to a queue, a manager of
            // that queue whose number equals client.UserID may still close it, provided its DN is
            // an Extension.
            if (!OK && !string.IsNullOrEmpty(queueNo))
            {
                ObjectModel.InvokeOnDNType<DN>(queueNo, dn =>
                {
                    Queue q;
                    if ((q = dn as Queue) != null)
                    {
                        var rec = q.QueueManagers.FirstOrDefault(x => x.DNRef.Number == client.UserID);
                        OK = rec != null && rec.DN is Extension;
                    }
                });
            }
            return OK;
        }
        /// <summary>Which side of a dialog ListEvents reads the events for.</summary>
        public enum DialogKind
        {
            Internal,
            External,
            Visitor,
        }

#if !MYPHONESERVER // second copy: conversation events are read by ChatManager.GetEvents (ChatManager.cs)
        /// <summary>
        /// Loads one page of conversation events on a background task. kind selects which
        /// participant number ($1) the events are filtered by and which id FillRecipient receives:
        /// internal dialogs use agentId with a null number, external and visitor dialogs use 0 with
        /// a fixed number.
        /// </summary>
        public static Task<ResponseConversationEvents> ListEvents(RequestGetConversationEvents request, int agentId, NpgsqlConnection connDB, CancellationToken token2, ChatManager.DialogKind kind = DialogKind.Internal)
        {
            int iddn = agentId;
            string ext = null;
            // A kind not listed here falls through with agentId and a null number, the same as
            // Internal.
            switch (kind)
            {
                case ChatManager.DialogKind.Internal:
                    break;
                case ChatManager.DialogKind.External:
                    iddn = 0;
                    ext = request.Recipient.Recipient.ExtNumber;
                    break;
                case ChatManager.DialogKind.Visitor:
                    iddn = 0;
                    ext = CVision_Suff;
                    break;
            }
            var resp = new ResponseConversationEvents();

            // Events come from non-whisperer senders of conversation $2. Senders of type 0 sort
            // first, then by time, then by descending message type, and SqlPaging appends the
            // paging clause for $3 and $4.
            var query = @$"select chat_conversation_event.id_message, message_type, time_sent, message, sender.id as id_sender, sender.ext_no as sender_no, sender.ext_name as sender_name, sender.ext_email as sender_email, sender.ext_pbx as sender_pbx, sender.ext_type as sender_type, sender.is_moderator as sender_moderator, sender.sender_user_data, sender.sender_phone, sender.member_gid, chat_conversation_event.sender_ip
            from chat_conversation_event, chat_conversation_member as sender where chat_conversation_event.fkid_sender = sender.id and not sender.is_whisperer and chat_conversation_event.fkid_conversation={"$2"}
and (exists (select chat_conversation_member.id from chat_conversation_member where participant_no={"$1"} and fkid_conversation = {"$2"} and (not is_removed or chat_conversation_member.type=0) and (sender.id = chat_conversation_member.id or sender.type=0 or sender.type={(int)ChatMemberType.CMR_Api}))
or {"$1"}=sender.ext_no)
order by sender.type=0 desc, time_sent, message_type desc
"+ SqlPaging("$3", "$4");

            return Task.Run(async () =>
            {
                NpgsqlCommand dbCommand = new NpgsqlCommand(query, connDB);
                try
                {
                    // Parameters are added in the same order as the $1 to $4 placeholders they
                    // fill; offset and count are added only when the request sets them.
                    dbCommand.Parameters.Add(new NpgsqlParameter<string>("ext", ext));
                    dbCommand.Parameters.Add(new NpgsqlParameter<int>("idcnv", request.IdConversation.Value));
                    if (request.Offset != null)
                        dbCommand.Parameters.Add(new NpgsqlParameter<long>("offset", request.Offset.Value));
                    if (request.Count != null)
                        dbCommand.Parameters.Add(new NpgsqlParameter<long>("count", request.Count.Value));
                    await DBUtils.ExecuteReaderAsync(dbCommand, async (dr, t) =>
                    {
                        while (await dr.ReadAsync(t))
                        {
                            // TimeSent is only marked as UTC with SpecifyKind, not converted, so
                            // the stored value must already be UTC.
                            ConversationEvent ev = new ConversationEvent()
                            {
                                IdMessage = dr.Get<int>("id_message"),
                                Message = dr.Get<string>("message"),
                                MessageType = (ChatMessageType)dr.Get<int>("message_type"),
                                TimeSent = System.DateTime.SpecifyKind(dr.Get<System.DateTime>("time_sent"), DateTimeKind.Utc),
                                Sender = new ChatRecipient()
                                {
                                    IdRecipient = (int)dr["id_sender"],
                                    ExtNumber = dr["sender_no"] as string,
                                    BridgeNumber = dr["sender_pbx"] as string,
                                    Name = dr["sender_name"] as string,
                                    Email = dr["sender_email"] as string,
                                    UserData = dr["sender_user_data"] as string,
                                    PhoneNumber = dr["sender_phone"] as string,
                                    IpAddress = dr["sender_ip"] as string,
                                    RecipientType = (ChatRecipientType)(int)dr["sender_type"],
                                    IsModerator = (bool)dr["sender_moderator"],
                                    MemberGid = dr["member_gid"] as string
                                }
                            };
                            // Called with 0 for external and visitor dialogs and with the agent id
                            // for internal ones.
                            FillRecipient(ev.Sender, iddn);
                            resp.Events.Add(ev);
                        }
                    }, token2);
                }
                finally
                {
                    // The command is created inside the task and is disposed here even when
                    // reading throws, and the exception then faults the returned task.
                    dbCommand?.Dispose();
                }
                return resp;
            });
        }
#endif
    }
}
