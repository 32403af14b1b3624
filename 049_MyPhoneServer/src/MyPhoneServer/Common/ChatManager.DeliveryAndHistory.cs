/*
 * Serves chat data to a linked phone system and to the user's own chat views from PostgreSQL.
 * GetPbxMessages loads messages waiting for a bridge through ReadForBridge, which folds one row
 * per message and participant into ChatMessage objects. It then fills in missing member,
 * conversation and message identifiers in one batch and returns either the refreshed conversation
 * info or the messages. The SetDelivered and SetReceivedFromGateway methods move delivery_status
 * forward, DeleteParties resolves parties to conversation ids before DeleteConversationsByIdConv
 * checks them and notifies sibling clients, and the GetMyLastMessages overloads page a
 * conversation newest first.
 */
using ProtoBuf;
using System.Data.Common;
using System.Diagnostics;
using MyPhone.Notifications;
using Npgsql;
using NpgsqlTypes;
using Microsoft.Extensions.Logging;
using LoggerNet;
using DateTime = MyPhone.Notifications.DateTime;
using Process = System.Diagnostics.Process;

namespace MyPhoneServer.Common
{
    static partial class ChatManager
    {
        // Ajax
        public static async Task<IExtensible> GetPbxMessages(string bridgeId)
        {
            // ReadForBridge fills this list through the reader callback, and the correction step
            // below edits these same objects in place, so the reply and the database stay in step.
            List<ChatMessage> result = new();
            await DBUtils.ExecuteActionAsync(async (connDB, token) =>
            {
                // Picks messages that a member on this bridge has not yet had delivered
                // (delivery_status 0) and whose sender sits on a different bridge, so a bridge
                // never gets its own messages back. The outer query then returns one row per
                // participant of each picked message, not only the bridge's recipients, ordered by
                // send time.
                var dbCommand = new NpgsqlCommand(@"with mids as (
select distinct cpprt.fkid_message
from chat_participant as cpprt
inner join chat_conversation_member as prt on (prt.id=cpprt.fkid_chat_conversation_member)
inner join chat_participant as cpme on (cpme.fkid_message = cpprt.fkid_message)
inner join chat_conversation_member as me on (me.id = cpme.fkid_chat_conversation_member)
where not cpprt.is_sender and cpprt.delivery_status=0 and cpme.is_sender and prt.participant_pbx=$1 and me.participant_pbx<>$1
)
select fkid_chat_conversation as id_conversation, chat_conversation.party, cnv_gid,
id_message, time_sent, message, edited_at, message_type, msg_gid, public_file_name, internal_file_name, file_info, file_archived,
prt.id as participant_id, prt.member_gid, prt.is_removed, cpprt.is_sender, cpprt.is_received, cpprt.delivery_status, cpprt.emoji, prt.participant_no, prt.participant_pbx, prt.participant_name
from mids
inner join chat_message on (chat_message.id_message=mids.fkid_message)
inner join chat_conversation on (chat_conversation.id=chat_message.fkid_chat_conversation)
inner join chat_participant as cpprt on (cpprt.fkid_message = mids.fkid_message)
inner join chat_conversation_member as prt on (prt.id=cpprt.fkid_chat_conversation_member)
order by time_sent;", connDB);
                try
                {
                    // Fills the positional $1, which the query uses twice; bridgeId is also passed
                    // to the reader as its state argument.
                    dbCommand.Parameters.Add(new NpgsqlParameter { Value = bridgeId });
                    await DBUtils.ExecuteReaderAsync(dbCommand, ReadForBridge, result, bridgeId, token);
                }
                finally
                {
                    dbCommand?.Dispose();
                }
            }, default);

            // correct data
            var batch = InjectionVariables.DataSource.CreateBatch();
            try
            {
                // cnvids holds the conversations whose gid was created here and later decides
                // which conversations are reported; prtids stops a member from being looked up and
                // updated more than once.
                HashSet<int> cnvids = new();
                HashSet<int> prtids = new();
                foreach (var rec in result)
                {
                    foreach (var prt in rec.Recipients)
                    {
                        // A member without a gid is resolved by its number on this bridge through
                        // ContactByRecipient. Only a result with ExtGuid is stored, so an unknown
                        // number stays empty and is looked up again for the next message that
                        // names it.
                        if (string.IsNullOrEmpty(prt.MemberGid))
                        {
                            if (prt.IdRecipient.HasValue)
                            {
                                // Only the first occurrence of a member gets the gid in memory,
                                // and later messages naming the same member keep it empty. This
                                // does not reach the caller, because any pending update switches
                                // the reply to party info below.
                                if (!prtids.Contains(prt.IdRecipient.Value))
                                {
                                    var number = await DBUtils.ExecuteScalarAsync<string>("select participant_no from chat_conversation_member where id=" + prt.IdRecipient.Value.ToString());
                                    var contactex = ContactByRecipient(new ChatRecipient()
                                        { RecipientType = ChatRecipientType.CRT_brivoliaBridge, ExtNumber = number, BridgeNumber = bridgeId }, 0);
                                    if (contactex?.ExtGuid != null)
                                    {
                                        prt.MemberGid = contactex?.ExtGuid;
                                        var upcmd = batch.CreateBatchCommand();
                                        upcmd.CommandText = "update chat_conversation_member set member_gid=$1 where id=$2";
                                        upcmd.Parameters.Add(new NpgsqlParameter { Value = prt.MemberGid });
                                        upcmd.Parameters.Add(new NpgsqlParameter { Value = prt.IdRecipient.Value });
                                        batch.BatchCommands.Add(upcmd);
                                        prtids.Add(prt.IdRecipient.Value);
                                    }
                                    
                                }
                            }
                        }

                    }
                    // A conversation gets a single new gid of 32 hex digits (the "N" format has no
                    // hyphens), even when several messages belong to it, because cnvids stops a
                    // second message of the same conversation from creating a different one.
                    if (string.IsNullOrEmpty(rec.CnvGid))
                    {
                        if (rec.IdConversation.HasValue)
                        {
                            if (!cnvids.TryGetValue(rec.IdConversation.Value, out int idex))
                            {
                                rec.CnvGid = Guid.NewGuid().ToString("N");
                                var upcmd = batch.CreateBatchCommand();
                                upcmd.CommandText = "update chat_conversation set cnv_gid=$1 where id=$2";
                                upcmd.Parameters.Add(new NpgsqlParameter { Value = rec.CnvGid });
                                upcmd.Parameters.Add(new NpgsqlParameter { Value = rec.IdConversation });
                                batch.BatchCommands.Add(upcmd);
                                cnvids.Add(rec.IdConversation.Value);
                            }
                        }
                    }
                    // Message ids are unique in the result, so each message without a gid gets its
                    // own, with no set needed to skip repeats.
                    if (string.IsNullOrEmpty(rec.MsgGid))
                    {
                        if(rec.Id.HasValue)
                        {
                            rec.MsgGid = Guid.NewGuid().ToString("N");
                            var upcmd = batch.CreateBatchCommand();
                            upcmd.CommandText = "update chat_message set msg_gid=$1 where id_message=$2";
                            upcmd.Parameters.Add(new NpgsqlParameter { Value = rec.MsgGid });
                            upcmd.Parameters.Add(new NpgsqlParameter { Value = rec.Id.Value });
                            batch.BatchCommands.Add(upcmd);
                        }
                    }
                }
                // Any pending correction changes the reply type: the updates run and the caller
                // gets ResponseMyChatParties for the conversations whose gid was just made,
                // instead of the messages. If only member or message gids were filled, that list
                // is empty. Example: two messages in conversation 7 without cnv_gid give one
                // update for 7, one participant entry and no messages. With nothing to correct,
                // the messages go out as ResponseMyMessages.
                if (batch.BatchCommands.Count > 0)
                {
                    await batch.ExecuteNonQueryAsync();
                    ResponseMyChatParties resp = new();
                    foreach (var id in cnvids)
                    {
                        // ChatPartyInfoById is awaited one conversation at a time, in set order.
                        resp.Participants.Add(await ChatPartyInfoById(null, id, 0, null, default));
                    }
                    Log.LogInformation("Sending {Response} to other side", resp);
                    return resp;
                }
                ResponseMyMessages all = new();
                all.Messages.AddRange(result);
                return all;
            }
            finally
            {
                // The batch is disposed whichever branch returns, and also when a lookup throws.
                batch?.Dispose();
            }
        }

        /// <summary>
        /// The rows come one per message and participant. The dictionary keyed by id_message builds
        /// each ChatMessage from its first row and adds a recipient for every row. A row that fails
        /// to read is logged and skipped, so one bad row loses only that participant or message,
        /// not the whole result.
        /// </summary>
        static async Task ReadForBridge(DbDataReader dr, List<ChatMessage> resp, object prms, CancellationToken token)
        {
            Dictionary<int, ChatMessage> messages = new();
            int idcnv = 0;
            string? cnvGid = null;
            while (await dr.ReadAsync(token))
            {
                try
                {
                    int id = (int)dr["id_message"];
                    ChatMessage rec;
                    if (!messages.TryGetValue(id, out rec))
                    {
                        // idcnv and cnvGid change only on a message's first row, and they feed the
                        // file lookup below.
                        idcnv = (int)dr["id_conversation"];
                        cnvGid = dr["cnv_gid"] as string;

                        // Stored times carry no zone; SpecifyKind marks them as UTC without
                        // converting them.
                        rec = new()
                        {
                            Id = id,
                            IdConversation = idcnv,
                            CnvGid = cnvGid,
                            Time = System.DateTime.SpecifyKind((System.DateTime)dr["time_sent"], DateTimeKind.Utc),
                            Message = dr["message"] as string,
                            MessageType = (ChatMessageType)(int)dr["message_type"],
                            Party = dr["party"] as string,
                            MsgGid = dr["msg_gid"] as string,
                        };

                        // edited_at is NULL for a message that was never edited, so EditedAt stays
                        // unset then.
                        object editAt = dr["edited_at"];
                        if (editAt != DBNull.Value)
                        {
                            rec.EditedAt = System.DateTime.SpecifyKind((System.DateTime)editAt, DateTimeKind.Utc);
                        }

                        // PartyNew keeps the full party key before Party may be blanked below, and
                        // the file lookup uses that full key.
                        rec.PartyNew = rec.Party;
                        rec.File = ChatFilesManager.GetOrAddFile(id, rec.PartyNew, idcnv, dr)?.GetChatFileFor(null);

                        string? partykey = rec.Party;
                        // A party key with exactly one colon, such as "a:b", counts as one-to-one
                        // and is sent with an empty Party. A key with no colon or with two colons
                        // is kept as it is.
                        if (partykey?.Count(x => x == ':') == 1)
                        {
                            rec.Party = ""; // client behaviour for 1to1 chat to tell client the source isn't chat room
                        }
                        messages.Add(id, rec);
                    }
                    int idprt = (int)dr["participant_id"];
                    ChatRecipientRef prt = new()
                    {
                        IdRecipient = idprt,
                        IsRead = (bool)dr["is_received"],
                        IsSender = (bool)dr["is_sender"],
                        MemberGid = dr["member_gid"] as string,
                        Emoji = dr["emoji"] as string,
                    };
                    // A received flag overrides the stored status, so is_received true always
                    // yields CDS_Read whatever delivery_status holds.
                    prt.Delivery = prt.IsRead.Value ? ChatDeliveryStatus.CDS_Read : (ChatDeliveryStatus)(int)dr["delivery_status"];

                    bool isremoved = (bool)dr["is_removed"];
                    // The sender is always listed, even when removed from the conversation.
                    if (prt.IsSender == true || !isremoved) // only add removed members into My Messages
                    {
                        rec.Recipients.Add(prt);
                    }
                    // The sender's bridge, number and name come from the row flagged as sender; if
                    // no row carries that flag, they stay unset.
                    if (prt.IsSender == true)
                    {
                        rec.SenderBridgeNumber = dr["participant_pbx"] as string;
                        rec.SenderNumber = dr["participant_no"] as string;
                        rec.SenderName = dr["participant_name"] as string;
                    }
                }
                catch (Exception ex)
                {
                    Log.LogException(ex);
                }
            }
            // Messages are appended only after the reader ends; the caller's list is added to and
            // never cleared.
            resp.AddRange(messages.Values);
        }

        /// <summary>
        /// Marks one message delivered (status 1) for a set of members in a single statement; an
        /// empty set matches no row and changes nothing.
        /// </summary>
        public static async Task SetDelivered(int idMessage, HashSet<int> idMembers)
        {
            Log.LogTrace("SetDelivered for message {IdMessage}, number of members={Count}", idMessage, idMembers.Count);
            await DBUtils.ExecuteActionAsync(async (connDB, token) =>
            {
                var dbCommand = new NpgsqlCommand(@"update chat_participant set delivery_status=1 where fkid_message=:idmessage and fkid_chat_conversation_member=ANY(:idmembers);", connDB);
                try
                {
                    dbCommand.Parameters.Add(new NpgsqlParameter<int>("idmessage", idMessage));
                    // An array parameter binds the whole set to ANY in one round trip; the HashSet
                    // is copied to an int array to match the parameter type.
                    dbCommand.Parameters.Add(new NpgsqlParameter("idmembers", NpgsqlDbType.Array | NpgsqlDbType.Integer));
                    dbCommand.Parameters["idmembers"].Value = idMembers.ToArray();
                    await dbCommand.PrepareAsync(token);
                    await DBUtils.ExecuteCommandAsync(dbCommand, token);
                }
                finally
                {
                    dbCommand?.Dispose();
                }
            }, default);
        }

        /// <summary>
        /// Makes the same status change the other way round, for many messages and one member;
        /// duplicate ids in the list do no harm, because ANY only tests whether a value is in the
        /// array.
        /// </summary>
        public static async Task SetDelivered(List<int> idMessages, int idMember)
        {
            Log.LogTrace("SetDelivered for member {IdMember}, number of messages={Count}", idMember, idMessages.Count);
            await DBUtils.ExecuteActionAsync(async (connDB, token) =>
            {
                var dbCommand = new NpgsqlCommand(@"update chat_participant set delivery_status=1 where fkid_message=ANY(:idmessages) and fkid_chat_conversation_member=:idmember;", connDB);
                try
                {
                    dbCommand.Parameters.Add(new NpgsqlParameter("idmessages", NpgsqlDbType.Array | NpgsqlDbType.Integer));
                    dbCommand.Parameters["idmessages"].Value = idMessages.ToArray();
                    dbCommand.Parameters.Add(new NpgsqlParameter<int>("idmember", idMember));
                    await dbCommand.PrepareAsync(token);
                    await DBUtils.ExecuteCommandAsync(dbCommand, token);
                }
                finally
                {
                    dbCommand?.Dispose();
                }
            }, default);
        }

        // Server2PBX
        public static void SetMyMessagesAsDelivered(string ext)
        {
            // Runs detached, so the caller returns at once, the outcome is never reported and any
            // failure is only logged inside.
            _ = Task.Run(async () =>
            {
                // set as delivered as soon as server to server sync. 
                try
                {
                    await DBUtils.ExecuteActionAsync(async (connDB, token) =>
                    {
                        // Finds messages whose sender row belongs to ext and is still below status
                        // 1, that is, messages ext sent that are not yet marked delivered.
                        using var dbCommand = new NpgsqlCommand(@"select chat_message.id_message
from chat_message inner join chat_participant on chat_participant.fkid_message = chat_message.id_message
inner join chat_conversation_member as csender on (csender.id = chat_participant.fkid_chat_conversation_member)
where csender.participant_no=:ext and chat_participant.delivery_status<1 and chat_participant.is_sender", connDB);
                        var dbParamExt = dbCommand.Parameters.Add(new NpgsqlParameter<string>("ext", ext));
                        await dbCommand.PrepareAsync(token);
                        List<int> idMessages = new();
                        // All ids are read and the reader is closed before any update runs.
                        using (var dr = await dbCommand.ExecuteReaderAsync(token))
                        {
                            while (await dr.ReadAsync())
                            {
                                idMessages.Add((int)dr[0]);
                            }
                        }
                        foreach (int id in idMessages)
                        {
                            // Each update sets every participant row of the message, sender and
                            // recipients alike, to delivered and visible, with one statement per
                            // message.
                            await DBUtils.ExecuteCommandAsync($@"update chat_participant set delivery_status=1, is_visible=true where fkid_message={id}");
                        }
                    });
                }
                catch (Exception ex)
                {
                    Log.LogException(ex);
                }
            });
        }

#if !MYPHONESERVER // second copy, of another revision (one message gid, a positional delivery record): the one in ChatManager.GatewayDelivery.cs is built
        // Used by Server2PBX
        public static async Task<(int? idCnv, Dictionary<string, DeliveryInfo>)> SetReceivedFromGateway(NotificationChatMessageStatus message)
        {
            // Keyed by party; it stays empty when the status names no recipient or when no earlier
            // question is found.
            Dictionary<string, DeliveryInfo> senders = new();
            // Without IdRecipient nothing can be updated, so the method returns (null, empty) and
            // does not touch the database.
            if (message.RecipientStatus.IdRecipient == null)
            {
                return (null, senders);
            }
            int? idCnv = null;
            bool setAnswered = false;
            await DBUtils.ExecuteActionAsync(async (connDB, token) =>
            {
                // Two statements run in one command. The first marks the recipient's row of the
                // message, found by its gid and the sender number, as status 4. The second lists,
                // for that message's conversation, the non-sender rows of earlier question-type
                // messages together with their party.
                using var dbCommand = new NpgsqlCommand(@"update chat_participant set delivery_status=4 where fkid_chat_conversation_member=$3 and fkid_message=(
select chat_message.id_message from chat_message
inner join chat_participant on (chat_message.id_message=chat_participant.fkid_message)
inner join chat_conversation_member on (chat_conversation_member.id=chat_participant.fkid_chat_conversation_member) 
where msg_gid=$1 and participant_no=$2);

select fkid_chat_conversation, party, fkid_message from chat_participant cpp
inner join chat_message as mp on (mp.id_message=cpp.fkid_message)
inner join chat_message as mn on (mn.fkid_chat_conversation=mp.fkid_chat_conversation)
inner join chat_conversation as cnv on (cnv.id=mn.fkid_chat_conversation)
where not cpp.is_sender and mn.msg_gid=$1 and mp.id_message<mn.id_message and mp.message_type=$4;", connDB);

                dbCommand.Parameters.Add(new NpgsqlParameter { Value = message.IdMessage });
                dbCommand.Parameters.Add(new NpgsqlParameter { Value = message.RecipientStatus.Extension });
                dbCommand.Parameters.Add(new NpgsqlParameter { Value = message.RecipientStatus.IdRecipient });
                dbCommand.Parameters.Add(new NpgsqlParameter { Value = (int)ChatMessageType.CMT_Question });

                // The update returns no rows, so the reader starts on the second statement's
                // result.
                using var dr = await dbCommand.ExecuteReaderAsync(token);
                while (await dr.ReadAsync(token))
                {
                    // idCnv ends as the conversation of the last row read, or stays null if no
                    // earlier question exists.
                    idCnv = dr.GetInt32(0);
                    string prt = (string)dr["party"];
                    // There is one DeliveryInfo per party. Later rows for the same party replace
                    // only its message id and conversation id and keep the other fields from the
                    // first row.
                    if (!senders.TryGetValue(prt, out DeliveryInfo idmsh))
                    {
                        senders.Add(prt, new DeliveryInfo(prt, null, message.RecipientStatus.Extension, idCnv.Value, (int)dr["fkid_message"], 1, true));
                    }
                    else
                    {
                        senders[prt] = idmsh with { idMsh = (int)dr["fkid_message"], idCnv = idCnv.Value };
                    }
                    setAnswered = true;
                }
            });
            return (idCnv, senders);
        }
#endif

        /// <summary>
        /// <para>Client performs this request to delete conversations</para>
        /// Client coud be my chat or external chat 
        /// </summary>
        /// <param name="client"></param>
        /// <param name="msg"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        internal static async Task<IExtensible> DeleteParties(IClient client, RequestDeleteChat msg, CancellationToken token)
        {
            // Requires a logged-in user; without a UserID the request throws instead of returning
            // an acknowledgement.
            if (client.UserID == null)
            {
                throw new InvalidOperationException();
            }
            IExtensible response;
            // Ids take precedence: when any are given, Items is ignored entirely.
            if (msg.ConversationIds.Count > 0)
            {
                response = await DeleteConversationsByIdConv(client, msg.ConversationIds.Cast<int>().ToArray(), token);
            }
            else
            {
                // Each party key is normalized relative to the user before the lookup, because the
                // stored keys are matched by exact text.
                response = await DeleteConversationsByParties(client, msg.Items.Select(x => NormalizeParty(x, client.UserID)).ToArray(), token);
            }
            return response;

        }

        internal static async Task<IExtensible> DeleteConversationsByParties(IClient client, string[] parties, CancellationToken token)
        {
            ResponseAcknowledge resp = Acknowledges.Success("Chat history was deleted");
            // An empty list returns success without a database call.
            if (parties.Length == 0)
                return resp;

            List<int> ids = new();
            await DBUtils.ExecuteActionAsync(async (connDB, token) =>
            {
                // A party with no conversation adds no id; if none match, the id path returns
                // success with nothing to do.
                using var dbCommand = new NpgsqlCommand(@"select id from chat_conversation where party=ANY(:parties);", connDB);
                dbCommand.Parameters.Add(new NpgsqlParameter { ParameterName = "parties", NpgsqlDbType = NpgsqlDbType.Array | NpgsqlDbType.Text, Value = parties });
                await dbCommand.PrepareAsync(token);
                using DbDataReader dr = await dbCommand.ExecuteReaderAsync(token);
                while (await dr.ReadAsync(token))
                {
                    ids.Add(dr.GetInt32(0));
                }
            }, token);
            return await DeleteConversationsByIdConv(client, ids.ToArray(), token);
        }

        internal static async Task<IExtensible> DeleteConversationsByIdConv(IClient client, int[] ids, CancellationToken token)
        {
            // DeleteConversationsByParties reaches this method without checking UserID itself, so
            // the check is repeated here.
            string extNum = client.UserID ?? throw new InvalidOperationException();
            Log.LogDebug("DeleteConversationsByIdConv: {Ids}", string.Join(',', ids));
            ResponseAcknowledge resp = Acknowledges.Success("Chat history was deleted");
            if (ids.Length == 0)
                return resp;
            // A single active conversation refuses the whole request, and then nothing is
            // notified, not even for the other ids.
            bool allowed = true;
            await DBUtils.ExecuteActionAsync(async (connDB, token) =>
            {
                foreach (int idCnv in ids)
                {
                    // check chat active
                    using var dbCommand = new NpgsqlCommand(@"select id from chat_conversation
inner join chat_results on (chat_results.fkid_conversation=chat_conversation.id)
where id=:idcnv and not chat_results.is_finished;", connDB);
                    dbCommand.Parameters.Add(new NpgsqlParameter<int>("idcnv", idCnv));
                    await dbCommand.PrepareAsync(token);
                    using var dr = await dbCommand.ExecuteReaderAsync(token);
                    if (await dr.ReadAsync(token))
                    {
                        allowed = false;
                        break;
                    }
                }
            }, token);
            if (!allowed)
                return Acknowledges.NoPermission("Cannot delete external conversation which is still active. Close it first.");
            await DBUtils.ExecuteActionAsync((connDB, token2) => BanUserFromForum(connDB, ids, extNum, token2), token);
            // Each id sends its own notification to the caller's sibling clients, which are looked
            // up again for every id.
            foreach (int id in ids)
            {
                NotificationConversationRemoved rmmsg = new() { IdConversation = id };
                // notify siblings about conv deletion
                var notiphones = ClientManager.FindSiblingClients(client);
                if (notiphones.Any())
                {
                    // The notification is serialized once per id and passed along with the object.
                    // The send is not awaited, so delivery failures never reach this reply.
                    byte[] ntf = ClientManager.serializer.Serialize(rmmsg);
                    notiphones.NotifyClientsAsync(rmmsg, ntf);
                }
            }
            return resp;
        }

        public static async Task<List<ChatMessage>> GetMyLastMessages(string extNum, int idCnv, int count, int? startingFromId, ChatRecipientType clientType, CancellationToken token)
        {
            List<ChatMessage> result = new();

            // The paging filter keeps ids strictly below startingFromId, so passing the oldest id
            // of the previous page continues without overlap. The filter text is fixed, and only
            // the value goes in as a parameter.
            string startFilter = "";
            if (startingFromId.HasValue)
            {
                startFilter = " and id_message<:idfrom";
            }

            // The query runs inside a MyPhoneWatcher scope, created with the log and a description
            // of the call, which closes when the query completes or throws.
            using (new MyPhoneWatcher(Log, "GetMyLastMessages(ext={0}, party={1}, count={2}, startingFromId={3})", extNum, idCnv, count, startingFromId))
            {
                await DBUtils.ExecuteActionAsync(async (connDB, token) =>
                {
                    // lastmsgs takes the newest count message ids of the conversation. The joins
                    // then keep only messages where the user is a member of the given type, not
                    // removed, and has a visible row, so hidden messages drop out and a page can
                    // hold fewer than count messages. Example: count 20 and startingFromId 500
                    // pick ids 480 to 499 when the ids are dense, minus any hidden ones. is_active
                    // is true for internal conversations and for external ones whose result is not
                    // finished.
                    var dbCommand = new NpgsqlCommand($@"with lastmsgs as (
select id_message from chat_message where fkid_chat_conversation=:idcnv{startFilter} order by id_message DESC limit :limit
)
select chat_conversation.id as id_conversation, lastmsgs.id_message, time_sent, chat_conversation.party, cnv_gid, message, edited_at, message_type, param, public_file_name, internal_file_name, file_info, msg_gid, replyon_id, replyon_msg_gid, forward_id, file_archived,
(chat_conversation.is_external=false or (select not is_finished from chat_results where fkid_conversation=chat_conversation.id)) as is_active,
prt.id as participant_id, prt.participant_no, prt.participant_pbx, prt.participant_name, prt.is_removed, prt.type, prt.moderator, cpprt.is_sender, cpprt.is_received, cpprt.delivery_status, cpprt.emoji, prt.member_gid
from lastmsgs
inner join chat_message on (lastmsgs.id_message=chat_message.id_message)
inner join chat_conversation on (chat_message.fkid_chat_conversation = chat_conversation.id)
inner join chat_conversation_member me on (fkid_conversation = chat_conversation.id and me.participant_no=:ext and me.type=:type and not me.is_removed)
inner join chat_participant as cpme on (cpme.fkid_message = lastmsgs.id_message and cpme.fkid_chat_conversation_member=me.id and cpme.is_visible)
inner join chat_participant cpprt on (cpprt.fkid_message=lastmsgs.id_message)
inner join chat_conversation_member prt on (prt.id=cpprt.fkid_chat_conversation_member)
order by id_message DESC;", connDB);
                    try
                    {
                        // A count of 0 gives limit 0 and an empty page.
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("limit", count));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("ext", extNum));
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("idcnv", idCnv));
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("type", (int)clientType));

                        if (startingFromId.HasValue)
                        {
                            dbCommand.Parameters.Add(new NpgsqlParameter<int>("idfrom", startingFromId.Value));
                        }

                        // ReadMyMessages receives extNum as its state and fills result.
                        await DBUtils.ExecuteReaderAsync(dbCommand, ReadMyMessages, result, extNum, token);
                    }
                    finally
                    {
                        dbCommand?.Dispose();
                    }
                }, token);
            }
            return result;
        }

        public static async Task<List<ChatMessage>> GetMyLastMessages(string extNum, string party, int count, int? startingFromId, CancellationToken token)
        {
            List<ChatMessage> result = new();

            string startFilter = "";
            if (startingFromId.HasValue)
            {
                startFilter = " and id_message<:idfrom";
            }

            // The party key is normalized relative to the user, as in DeleteParties, so this
            // lookup uses the same key form.
            party = NormalizeParty(party, extNum); // for client their own number

            using (new MyPhoneWatcher(Log, "GetMyLastMessages(ext={0}, party={1}, count={2}, startingFromId={3})", extNum, party, count, startingFromId))
            {
                await DBUtils.ExecuteActionAsync(async (connDB, token) =>
                {
                    // Unlike the id overload, conversations are found here by party key and the
                    // member type is fixed at 0. The inner selection takes the newest ids, and the
                    // final rows come newest first.
                    var dbCommand = new NpgsqlCommand($@"with lastmsgs as (
select id_message from chat_message
inner join chat_conversation on (chat_message.fkid_chat_conversation = chat_conversation.id)
where chat_conversation.party=:party{startFilter} order by id_message DESC limit :limit
)
select chat_conversation.id as id_conversation, lastmsgs.id_message, time_sent, chat_conversation.party, cnv_gid, message, edited_at, message_type, param, public_file_name, internal_file_name, file_info, msg_gid, replyon_id, replyon_msg_gid, forward_id, file_archived,
(chat_conversation.is_external=false or (select not is_finished from chat_results where fkid_conversation=chat_conversation.id)) as is_active,
prt.id as participant_id, prt.participant_no, prt.participant_pbx, prt.participant_name, prt.is_removed, prt.type, prt.moderator, prt.member_gid, cpprt.is_sender, cpprt.is_received, cpprt.delivery_status, cpprt.emoji
from lastmsgs
inner join chat_message on (lastmsgs.id_message=chat_message.id_message)
inner join chat_conversation on (chat_message.fkid_chat_conversation = chat_conversation.id)
inner join chat_conversation_member me on (fkid_conversation = chat_conversation.id and me.participant_no=:ext and me.type=0 and not me.is_removed)
inner join chat_participant as cpme on (cpme.fkid_message = lastmsgs.id_message and cpme.fkid_chat_conversation_member=me.id and cpme.is_visible)
inner join chat_participant cpprt on (cpprt.fkid_message=lastmsgs.id_message)
inner join chat_conversation_member prt on (prt.id=cpprt.fkid_chat_conversation_member)
order by id_message DESC;", connDB);
                    try
                    {
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("limit", count));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("ext", extNum));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("party", party));

                        if (startingFromId.HasValue)
                        {
                            dbCommand.Parameters.Add(new NpgsqlParameter<int>("idfrom", startingFromId.Value));
                        }

                        await DBUtils.ExecuteReaderAsync(dbCommand, ReadMyMessages, result, extNum, token);
                    }
                    finally
                    {
                        dbCommand?.Dispose();
                    }
                }, token);
            }
            return result;
        }
    }
}
