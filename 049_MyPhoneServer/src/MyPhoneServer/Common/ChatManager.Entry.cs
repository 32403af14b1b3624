/*
 * The state halves of the two scope classes whose database steps stand in ChatManager.14.cs
 * (AgentTakeOverContext.TakeOverAgentConversation) and ChatManager.16.cs
 * (TransferChatScope.TransferChatTo). AgentTakesOverChat and TransferChatTo (ChatManager.5.cs) fill
 * a scope, run its step on one connection and read the results back. A transfer to a queue goes the
 * same way, with the queue as the new handler. Also the unread-messages count that the request
 * handler and the delivery notifications ask for.
 */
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

        internal static Task<IExtensible> TransferChatToGroup(IClient replacer, int idCnv, ChatRecipient target, CancellationToken token) =>
            TransferChatTo(replacer, idCnv, target, token);
    }
}
