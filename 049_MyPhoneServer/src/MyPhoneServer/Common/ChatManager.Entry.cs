/*
 * The state halves of the two scope classes whose database steps stand in ChatManager.AgentTakeOver.cs
 * (AgentTakeOverContext.TakeOverAgentConversation) and ChatManager.TransferChat.cs
 * (TransferChatScope.TransferChatTo). AgentTakesOverChat and TransferChatTo (ChatManager.MessagesAndTransfers.cs) fill
 * a scope, run its step on one connection and read the results back. A transfer to a queue goes the
 * same way, to each of its agents. Also the pieces the request handlers and the
 * linked-office (bridge) receivers call: unread-messages count, typing notices, delivery states
 * from a linked office, and the search of one's conversations.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MyPhone.Notifications;
using Npgsql;
using ProtoBuf;

namespace MyPhoneServer.Common
{
    internal static partial class ChatManager
    {
        private sealed partial class AgentTakeOverContext
        {
            internal IClient client;
            internal int idCnv;
            internal ResponseAcknowledge resp;
            internal string cnvGid;
            internal string qNo;
            internal List<IClient> anoClients;
            internal int? idCustomer;
            internal readonly List<ChatRecipient> me = [];
            internal bool isRemoved;
            internal bool isWhisperer;
            internal bool sendMessages;
            internal int idAgent;
        }

        private sealed partial class TransferChatScope
        {
            internal IClient replacer;
            internal string replaceMe;
            internal ChatRecipient recp;
            internal int idCnv;
            internal Dictionary<int, ChatRecipient> members;
            internal ResponseAcknowledge result;
            internal bool ok;
            internal List<IClient> anoClients;
            internal bool isExternal;
            internal bool meRemoved;
            internal bool meMonitoring;
            internal string party;
            internal string queue;
            internal string cnvGid;
            internal string myGid;
            internal int myId;
            internal int toRemoveId;
            internal int idmember;
            internal NotificationChatTransferred chatTransferred;
            internal byte[] chatTransferredBytes;
        }

        /// <summary>
        /// Unread messages of one extension, a row for each conversation that has any: messages
        /// shown to its member row that it neither sent nor received yet.
        /// </summary>
        internal static Task<IExtensible> GetUnreadMessagesCount(string ext, CancellationToken token = default) =>
            DBUtils.ExecuteActionAsync<IExtensible>(async (connDB, token2) =>
            {
                var resp = new ResponseUnreadMessagesCount();
                using var cmd = new NpgsqlCommand(@"select c.id, c.party, count(*)::int from chat_participant cp
inner join chat_conversation_member m on m.id=cp.fkid_chat_conversation_member
inner join chat_conversation c on c.id=m.fkid_conversation
where m.participant_no=$1 and coalesce(m.participant_pbx, '')='' and m.type=0 and not m.is_removed and cp.is_visible and not cp.is_received and not cp.is_sender
group by c.id, c.party order by c.id;", connDB);
                cmd.Parameters.Add(new NpgsqlParameter { Value = ext });
                using var dr = await cmd.ExecuteReaderAsync(token2);
                while (await dr.ReadAsync(token2))
                    resp.Items.Add(new PartyWithUnreadMessages { IdConversation = dr.GetInt32(0), Party = dr.IsDBNull(1) ? null : dr.GetString(1), Count = dr.GetInt32(2) });
                return resp;
            }, token);

        /// <summary>
        /// A typing notice of a logged-in client goes to the other members of its conversation.
        /// </summary>
        internal static async Task<IExtensible> ChatTyping(ChatTyping message, IClient client)
        {
            if (client.UserID == null)
                return Acknowledges.NoPermission();
            message.User = client.Session?.ClientType == ClientTypes.Anonymous ? client.UserID + "@webrtc" : client.UserID;
            await SendChatTypings(message, message.User);
            return Acknowledges.Success();
        }

        /// <summary>
        /// A typing notice from a linked office: its user and party are written as seen from here,
        /// its conversation is found by gid or party, and no copy goes back to that office.
        /// </summary>
        internal static Task ProcessChatTypingFromBridge(string bridgeNumber, ChatTyping message)
        {
            if (message.User != null && !message.User.Contains('@'))
                message.User += "@" + bridgeNumber;
            message.Party = ConvertParty(message.Party, bridgeNumber);
            message.IdConversation = null;
            return SendChatTypings(message, message.User, bridgeNumber);
        }

        /// <summary>
        /// Delivery and read states a linked office reports for its members are stored as a
        /// gateway's are, and the senders here are told.
        /// </summary>
        internal static async Task<IExtensible> ProcessMessageStatusFromBridge(NotificationChatMessageStatus message)
        {
            if (message.RecipientStatus?.IdRecipient == null)
                return Acknowledges.RequiredFieldIsEmpty("RecipientStatus.IdRecipient is required", "RecipientStatus");
            var (idCnv, senders) = await SetReceivedFromGateway(message);
            if (idCnv != null)
                await ClientManager.NotifySenders(senders, message.RecipientStatus.Delivery, message.RecipientStatus.IsRead, idCnv.Value, message.CnvGid);
            return Acknowledges.Success();
        }

        /// <summary>
        /// The conversations of one extension, newest message first: archived or not, only the
        /// open ones when isActive, and those whose names or party hold the search text. One whose
        /// messages the extension deleted (all its copies hidden) is left out.
        /// </summary>
        internal static Task<IExtensible> SearchMyConversations(string ext, int? from, int? count, bool? isArchived, string search, bool isActive, int dnHash, CancellationToken token) =>
            DBUtils.ExecuteActionAsync<IExtensible>(async (connDB, token2) =>
            {
                var ids = new List<int>();
                using (var cmd = new NpgsqlCommand(@"select c.id from chat_conversation c
inner join chat_conversation_member m on (m.fkid_conversation=c.id)
where m.participant_no=$1 and coalesce(m.participant_pbx, '')='' and m.type=0 and not m.is_removed
and ($2::boolean is null or m.is_archived=$2)
and ($3='' or c.party ilike $3 or coalesce(c.public_name, '') ilike $3 or coalesce(m.conversation_name, '') ilike $3)
and (not exists(select 1 from chat_participant cp where cp.fkid_chat_conversation_member=m.id) or exists(select 1 from chat_participant cp where cp.fkid_chat_conversation_member=m.id and cp.is_visible))
and (not $4 or not c.is_external or exists(select 1 from chat_results r where r.fkid_conversation=c.id and not r.is_finished))
order by (select max(id_message) from chat_message where fkid_chat_conversation=c.id) desc nulls last, c.id desc offset $5 limit $6;", connDB))
                {
                    cmd.Parameters.Add(new NpgsqlParameter { Value = ext });
                    cmd.Parameters.Add(new NpgsqlParameter { Value = (object)isArchived ?? DBNull.Value, NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Boolean });
                    cmd.Parameters.Add(new NpgsqlParameter { Value = string.IsNullOrEmpty(search) ? "" : "%" + search + "%" });
                    cmd.Parameters.Add(new NpgsqlParameter { Value = isActive });
                    cmd.Parameters.Add(new NpgsqlParameter { Value = from ?? 0 });
                    cmd.Parameters.Add(new NpgsqlParameter { Value = count ?? int.MaxValue });
                    using var dr = await cmd.ExecuteReaderAsync(token2);
                    while (await dr.ReadAsync(token2))
                        ids.Add(dr.GetInt32(0));
                }
                var resp = new ResponseMyChatParties();
                foreach (var id in ids)
                    if (await ChatPartyInfoById(connDB, token2, ext, id, dnHash) is { } info)
                        resp.Participants.Add(info);
                return resp;
            }, token);

        /// <summary>
        /// A queue stands for its agents, as when a conversation is made with it: the chat is
        /// handed to each of its extension agents but the one handing it on.
        /// </summary>
        internal static async Task<IExtensible> TransferChatToGroup(IClient replacer, int idCnv, ChatRecipient target, CancellationToken token)
        {
            var agents = ObjectModel.InvokeOnDNType<string[], SOLLAVEX.Configuration.DN>(target.ExtNumber, dn => (dn as SOLLAVEX.Configuration.Queue)?.QueueAgentsSet
                .Select(x => x.DN).OfType<SOLLAVEX.Configuration.Extension>().Select(x => x.Number).Where(x => x != replacer.UserID).ToArray()) ?? [];
            if (agents.Length == 0)
                return Acknowledges.InvalidOperation("There are no agents in the queue");
            IExtensible result = null;
            foreach (var agent in agents)
                if ((result = await TransferChatTo(replacer, idCnv, new ChatRecipient { ExtNumber = agent, RecipientType = ChatRecipientType.CRT_Local }, token)) is ResponseAcknowledge { Success: false })
                    break;
            return result;
        }
    }
}
