/*
 * Reads chat conversations from PostgreSQL and turns them into views for a given caller, and hands
 * conversation-creation requests to a processing queue. ChatPartyInfoById loads every member row
 * of one conversation in a single joined query. It builds the conversation header from the first
 * row, works out each member's online status and permissions, and then decides whether the caller
 * may see the conversation and how many messages the caller has. GetNumberOfMessages supplies that
 * count. GetActiveAgentFor looks for an open conversation with the given visitor, deleting empty
 * ones and retrying, and reports the conversation's queue instead of the agent when one is
 * recorded.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using MyPhoneServer.Common;
using Npgsql;
using SOLLAVEX.Configuration;

namespace MyPhoneServer.Common {
    internal static partial class ChatManager {
        /// <summary>
        /// Uses the caller's connection and optional transaction, so it can run inside a larger
        /// unit of work. Returns null when the conversation has no member rows, or when the caller
        /// is not a member and is not allowed to watch it.
        /// </summary>
        private static async Task<ChatPartyInfo> ChatPartyInfoById(NpgsqlConnection connDB, CancellationToken token, string myExt, int idCnv, int myIddn = 0, IClient client = null,
            NpgsqlTransaction tr = null) {
            var root = PhoneSystem.Root;
            // When the parameter is unset, members on the profiles "Available" or "Custom 1" count
            // as online.
            string online_profiles = root.GetParameterValue("C2C_ONLINE_PROFILES") ?? "Available,Custom 1";
            ChatPartyInfo partyInfo = null;
            // Stays 0 when no member row has the caller's extension number, and 0 is read below as
            // "caller is not a member".
            var myMemberId = 0;
            using (var dbCommand = new NpgsqlCommand(
                @"select chat_conversation_member.id as id_member, party, is_external, queue_no, public_name, is_finished, close_reason, cnv_gid, member_gid,
participant_no, participant_pbx, participant_name, participant_email, participant_phone, participant_ip, type, moderator, user_data, is_archived, conversation_name, taken_by_member_id, is_removed, is_whisperer
from chat_conversation_member
inner join chat_conversation on (chat_conversation.id=fkid_conversation)
left outer join chat_results on (chat_results.fkid_conversation=chat_conversation_member.fkid_conversation)
where chat_conversation_member.fkid_conversation = $1 order by id_member;", connDB, tr)) {
                dbCommand.Parameters.Add(new NpgsqlParameter {Value = idCnv});
                await dbCommand.PrepareAsync(token);
                // The callback writes the captured partyInfo and myMemberId, which the code after
                // the read depends on.
                await DBUtils.ExecuteReaderAsync(
                    // ReSharper disable once AccessToModifiedClosure
                    dbCommand, async (x, t) => {
                        // Both are filled from the first row only and reused for every later row
                        // of the same conversation.
                        Queue q = null;
                        int taken_id = 0;
                        while (await x.ReadAsync(t)) {
                            // The join repeats the conversation columns on every member row, so
                            // they are read once, from the first row.
                            if (partyInfo == null) {
                                partyInfo = new ChatPartyInfo {
                                    Party = x["party"] as string,
                                    IdConversation = idCnv,
                                    IsExternal = (bool) x["is_external"],
                                    PublicName = x["public_name"] as string,
                                    CnvGid = x["cnv_gid"] as string,
                                };
                                if (partyInfo.IsExternal == true) {
                                    var f = x["is_finished"];
                                    // is_finished comes from the left outer join, so it is DBNull
                                    // when the conversation has no chat_results row; the close
                                    // reason is read only for finished external chats.
                                    if (f != DBNull.Value && (bool) f) {
                                        partyInfo.CloseReason = (ExternalChatCloseReason?) (int) x["close_reason"];
                                    }
                                }
                                var queueNo = x["queue_no"] as string;
                                var dn = root.GetDNByNumber(queueNo);
                                // Queue, ring group and group all give a queue number and name,
                                // but q is set only for a Queue, so members of ring groups and
                                // groups get their status from their extension's profile instead.
                                if (dn is Queue or RingGroup or SOLLAVEX.Configuration.Group) {
                                    q = dn as Queue;
                                    partyInfo.QueueNo = dn.Number;
                                    partyInfo.QueueName = (dn as Queue)?.Name 
                                                          ?? (dn as RingGroup)?.Name 
                                                          ?? (dn as SOLLAVEX.Configuration.Group)?.Name;
                                }
                                // Kept so the matching member row can be recorded as TakenBy as
                                // the rows are read.
                                var tb = x["taken_by_member_id"];
                                if (tb != DBNull.Value) {
                                    taken_id = (int) tb;
                                }
                            }
                            var id_member = (int) x["id_member"];
                            var is_removed = (bool) x["is_removed"];
                            var cr = new ChatRecipientEx {
                                Recipient = new ChatRecipient {
                                    IdRecipient = id_member,
                                    ExtNumber = x["participant_no"] as string,
                                    BridgeNumber = x["participant_pbx"] as string,
                                    Name = x["participant_name"] as string,
                                    Email = x["participant_email"] as string,
                                    PhoneNumber = x["participant_phone"] as string,
                                    IpAddress = x["participant_ip"] as string,
                                    UserData = x["user_data"] as string,
                                    RecipientType = (ChatRecipientType) (int) x["type"],
                                    IsModerator = (bool) x["moderator"],
                                    MemberGid = x["member_gid"] as string,
                                },
                                IsRemoved = is_removed,
                                IsWhisperer = (bool) x["is_whisperer"],
                            };
                            // Only local members get a status here; other recipient types keep the
                            // default value.
                            if (cr.Recipient.RecipientType == ChatRecipientType.CRT_Local) {
                                if (q != null) {
                                    // Within a queue, a member is online only if it is one of the
                                    // queue's agents and that agent is logged in.
                                    cr.Staus = q.QueueAgentsSet.FirstOrDefault(y => y.DNRef.Number == cr.Recipient.ExtNumber) is { } agent && ClientManager.LoggedIn(agent) ? ChatRecipientStatus.CRS_Available : ChatRecipientStatus.CRS_Offline;
                                } else {
                                    if (root.GetDNByNumber(cr.Recipient.ExtNumber) is Extension e) {
                                        var fp = e.IsOverrideActiveNow ? e.CurrentProfileOverride : e.CurrentProfile;
                                        var profile_name = fp?.Name ?? "";
                                        // Matching is exact, with no trimming, against the
                                        // comma-separated list; an extension with no current
                                        // profile gives "" and counts as offline.
                                        cr.Staus = online_profiles.Split(',').Contains(profile_name) ? ChatRecipientStatus.CRS_Available : ChatRecipientStatus.CRS_Offline;
                                    } else {
                                        cr.Staus = ChatRecipientStatus.CRS_Offline;
                                    }
                                }
                            }
                            // In external chats nobody may be removed or add users. In internal
                            // chats only moderators who are not removed may add users.
                            if (partyInfo.IsExternal == true) {
                                cr.CanBeDeleted = false;
                                cr.CanAddUsers = false;
                            } else {
                                cr.CanAddUsers = cr.Recipient.IsModerator == true && cr.IsRemoved != true;
                                cr.CanBeDeleted = cr.Recipient.RecipientType is ChatRecipientType.CRT_Local or ChatRecipientType.CRT_External;
                            }
                            FillRecipient(cr.Recipient, myIddn);
                            // Archive flag and private name are per-member settings, taken only
                            // from the caller's own local member row.
                            if (cr.Recipient.ExtNumber == myExt) {
                                if (cr.Recipient.RecipientType == ChatRecipientType.CRT_Local) {
                                    partyInfo.IsArchived = (bool) x["is_archived"];
                                    partyInfo.PrivateName = x["conversation_name"] as string;
                                }
                                myMemberId = id_member;
                            }
                            partyInfo.Recipients.Add(cr);
                            // Works only because member rows may come in any order relative to the
                            // taking member; taken_id is already known from the first row.
                            if (id_member == taken_id) {
                                partyInfo.TakenBy = cr.Recipient;
                            }
                        }
                    }, token);
            }
            if (partyInfo == null) {
                return null;
            }
            if (partyInfo.IsExternal != true) {
                // Example: four members with two removed leaves two active ones, so neither may be
                // deleted, keeping an internal chat from being emptied below two.
                if (partyInfo.Recipients.Count(x => x.IsRemoved != true) <= 2) {
                    // не даем удалять единственного участника в любом случае
                    foreach (var re in partyInfo.Recipients.Where(x => x.IsRemoved != true)) {
                        re.CanBeDeleted = false;
                    }
                }
            }
            if (myMemberId != 0) {
                var m = partyInfo.Recipients.FirstOrDefault(x => x.Recipient.IdRecipient == myMemberId);
                // The count is loaded only for a caller whose member is still active or is a
                // whisperer; removed members get no count.
                if (m is {IsRemoved: false} or {IsWhisperer: true}) {
                    partyInfo.NumberOfMessages = await GetNumberOfMessages(connDB, myMemberId, token);
                }
            } else if (myExt != null) {
                if (client?.Session?.ClientType != ClientTypes.GatewayService) {
                    // пересылка чатов агентами очереди работает в тоже пространстве имен, что и запросы на чат внутри треда этого MCApi.process.
                    // Очень редкие случаи, когда мы получим дефолтный client
                    if (client == null || !QueueChatMonitoring.IsClientMonitoring(partyInfo.QueueNo, client)) {
                        partyInfo = null;
                    }
                }
            }
            return partyInfo;
        }

        /// <summary>
        /// Opens its own connection through DBUtils and runs without a transaction.
        /// </summary>
        internal static Task<ChatPartyInfo> ChatPartyInfoById(string myExt, int idCnv, int myIddn, IClient client = null, CancellationToken token = default) {
            return DBUtils.ExecuteActionAsync(async (connDB, token2) => await ChatPartyInfoById(connDB, token2, myExt, idCnv, myIddn, client, null), token);
        }

        private static async Task<int> GetNumberOfMessages(NpgsqlConnection connDB, int idmember, CancellationToken token) {
            // Counts only the visible message links of this one member.
            using var dbCommand = new NpgsqlCommand("select count(fkid_message) from chat_participant where fkid_chat_conversation_member=$1 and is_visible;", connDB);
            dbCommand.Parameters.Add(new NpgsqlParameter {Value = idmember});
            await dbCommand.PrepareAsync(token);
            // count() returns bigint, so the boxed value is unboxed as long before narrowing to
            // int.
            return (int) (long) (await dbCommand.ExecuteScalarAsync(token) ?? 0);
        }

        /// <summary>
        /// Does no database work itself: the request is queued to ChatCreateProcessor, and the
        /// caller awaits the request's completion task, which finishes only when that completion is
        /// set.
        /// </summary>
        internal static Task<ChatCreateResult> ConversationIdFromParty(IClient client, string party, string publicName, string privateName, string cnvGid, bool create = false, string userData = null,
            List<ChatRecipientEx> recepients = null) {
            Log.LogDebug("ConversationIdFromParty({UserId}, {Party}, {PublicName},..)",client?.UserID, party, publicName);
            var ado = new AddOrReturnData(client, party, publicName, privateName, cnvGid, create, userData, recepients);
            ChatCreateProcessor.Put(ado);
            return ado.Completion.Task;
        }
        
        private static async Task<(int? idCnv, string AgentNumber, string AgentName)> GetActiveAgentFor(NpgsqlConnection connDB, ChatRecipient rcp, CancellationToken token)
        {
            int? idCnv=null;
            string AgentNumber = null;
            string AgentName = null;
            string queue = null;
            bool repeat;
            // Repeats until a pass finds no empty conversation, so each pass removes at most one
            // empty leftover and looks again.
            do {
                repeat = false;
                // Finds open conversations that have a member of type 3 matching the visitor's
                // number and bridge, and returns their non-removed members of type 0 with an
                // emptiness flag and the queue number.
                using var dbCommand = new NpgsqlCommand(/*lang=postgresql*/@"with busy as (
select chat_conversation_member.fkid_conversation, (select count(*) from chat_message where fkid_chat_conversation=chat_conversation_member.fkid_conversation)=0 as is_empty
from chat_conversation_member
inner join chat_results on (chat_results.fkid_conversation=chat_conversation_member.fkid_conversation)
where type=3 and participant_no=$1 and participant_pbx=$2 and not is_finished)
select chat_conversation_member.*, busy.is_empty, queue_no
from chat_conversation_member
join chat_conversation on (chat_conversation.id=chat_conversation_member.fkid_conversation)
join busy on (chat_conversation_member.fkid_conversation=busy.fkid_conversation)
where not is_removed and type=0;", connDB);
                dbCommand.Parameters.Add(new NpgsqlParameter { Value = rcp.ExtNumber });
                dbCommand.Parameters.Add(new NpgsqlParameter { Value = rcp.BridgeNumber });
                await dbCommand.PrepareAsync(token);
                // Each row overwrites the previous values, so when several rows match, the last
                // row read decides the result and whether to repeat.
                await DBUtils.ExecuteReaderAsync(dbCommand, async (x, t) => {
                    while (await x.ReadAsync(t)) {
                        AgentNumber = x["participant_no"] as string;
                        AgentName = x["participant_name"] as string;
                        idCnv = (int)x["fkid_conversation"];
                        repeat = (bool)x["is_empty"];
                        queue = x["queue_no"] as string;
                    }
                }, token);
                // An empty conversation is deleted and all results cleared, so if no further match
                // exists the method returns nulls.
                if (repeat) {
                    using var deleteCommand = new NpgsqlCommand("delete from chat_conversation where id=$1;", connDB);
                    deleteCommand.Parameters.Add(new NpgsqlParameter { Value = idCnv });
                    await deleteCommand.ExecuteNonQueryAsync(token);
                    AgentNumber = null;
                    AgentName = null;
                    idCnv = null;
                    queue = null;
                }
            } while (repeat);

            // When the conversation belongs to a queue, the queue number replaces the agent
            // number.
            if (!string.IsNullOrEmpty(queue)) {
                AgentNumber = queue;
                // Gives null when the number does not resolve to a Queue.
                AgentName = ObjectModel.InvokeOnDNType<string, DN>(queue, dn => (dn as Queue)?.Name);
            }
            return (idCnv, AgentNumber, AgentName);
        } 
    }
}
