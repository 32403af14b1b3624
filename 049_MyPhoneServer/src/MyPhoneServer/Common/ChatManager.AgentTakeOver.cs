/*
 * Lets an agent take over a queued customer chat after checking in the database that nobody else
 * holds it. The conversation row is read first, then the member rows. These give the customer's
 * member id, the agent's own membership and any anonymous web sessions. The agent's existing row
 * is reused, restored or newly inserted, and anonymous sessions are redirected to the agent. A
 * takeover message then goes to the local members and queue monitoring, and the customer's message
 * history is copied to the agent when needed. Every outcome sets resp, and each explicit return
 * removes idCnv from _takenConversions under a lock.
 */
using MyPhone.Notifications;
using Npgsql;
using SOLLAVEX.Configuration;
using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GenericUtilsNet;

namespace MyPhoneServer.Common
{
	internal static partial class ChatManager
	{
        private sealed partial class AgentTakeOverContext
        {
            /// <summary>
            /// Results go into the context's fields (resp, qNo, cnvGid, idCustomer, idAgent, me,
            /// anoClients) rather than a return value, so callers read resp after awaiting.
            /// </summary>
            internal async Task TakeOverAgentConversation(NpgsqlConnection connDB, CancellationToken token2)
            {
                int takenBy;

                // Uses a positional $1 parameter, so the single parameter below is bound by order,
                // not by name.
                using (var comm = new NpgsqlCommand("select queue_no,taken_by_member_id, cnv_gid from chat_conversation where id=$1", connDB))
                {
                    comm.Parameters.Add(new NpgsqlParameter() { Value = idCnv });
                    await comm.PrepareAsync(token2);
                    using (var reader = await comm.ExecuteReaderAsync(token2))
                    {
                        String? qNo1 = null;
                        // takenBy starts at 0 so that a missing or NULL taken_by_member_id counts
                        // as "not taken"; if several rows came back, the last one's values would
                        // win.
                        takenBy = 0;
                        while (await reader.ReadAsync(token2))
                        {
                            qNo1 = reader["queue_no"] as string;
                            cnvGid = reader["cnv_gid"] as string;
                            var takenBy1 = reader["taken_by_member_id"];
                            if (takenBy1 != null && takenBy1 != DBNull.Value)
                            {
                                takenBy = (int)takenBy1;
                            }
                        }
                        // qNo1 stays null when the conversation id has no row or its queue_no is
                        // NULL, and both cases are rejected as no permission.
                        if (qNo1 == null)
                        {
                            resp = Acknowledges.NoPermission();
                            Log.LogInformation("AgentTakesOverChat: wrong chat, or you have been removed already");
                            lock (_takenConversions)
                            {
                                _takenConversions.Remove(idCnv);
                            }
                            return;
                        }
                        qNo = qNo1;
                    }
                }
                // Any nonzero member id in taken_by_member_id means another member already holds
                // the chat, so the takeover is refused.
                if (takenBy != 0)
                {
                    resp = Acknowledges.InvalidOperation("Another user is dealing with this chat");
                    Log.LogInformation("AgentTakesOverChat: Another user is dealing with this chat");
                    lock (_takenConversions)
                    {
                        _takenConversions.Remove(idCnv);
                    }
                    return;
                }

                // Each member row is sorted into the customer, one of the caller's own
                // memberships, or a fallback customer candidate.
                using (var comm = new NpgsqlCommand("select id, member_gid, participant_no, participant_pbx, participant_name, is_whisperer, is_removed, type, moderator from chat_conversation_member where fkid_conversation=$1;", connDB))
                {
                    comm.Parameters.Add(new NpgsqlParameter() { Value = idCnv });
                    await comm.PrepareAsync(token2);
                    using (var reader = await comm.ExecuteReaderAsync(token2))
                    {
                        while (await reader.ReadAsync(token2))
                        {
                            var ext = reader["participant_no"] as string;
                            var pbx = reader["participant_pbx"];
                            var id = (int)reader["id"];
                            var moderator1 = reader["type"];
                            // A NULL type column is treated as CRT_Local.
                            ChatRecipientType moderator = ChatRecipientType.CRT_Local;
                            if (moderator1 != DBNull.Value)
                            {
                                moderator = (ChatRecipientType)(int)moderator1;
                            }
                            // External and anonymous members are the customer side, and each such
                            // row overwrites idCustomer, so the last one read wins.
                            bool isModerator = moderator == ChatRecipientType.CRT_External || moderator == ChatRecipientType.CRT_Anonymous;
                            if (isModerator)
                            {
                                if (moderator == ChatRecipientType.CRT_Anonymous)
                                {
                                    // For anonymous members participant_no is passed as the token
                                    // to find the visitor's live client sessions for this
                                    // conversation.
                                    anoClients = ClientManager.GetClientsByToken(ext, idCnv);
                                }
                                idCustomer = id;
                            }
                            else if (ext == client.UserID && moderator == ChatRecipientType.CRT_Local)
                            {
                                // The caller can have several rows here (for example an earlier
                                // removed one), so all matches are collected and chosen between
                                // later.
                                ChatRecipient me = new ChatRecipient()
                                {
                                    IdRecipient = id,
                                    MemberGid = reader["member_gid"] as string,
                                    ExtNumber = ext,
                                    BridgeNumber = "",
                                    Name = reader["participant_name"] as string,
                                    RecipientType = moderator,
                                    IsModerator = (bool)reader["moderator"],
                                    IsRemoved = (bool)reader["is_removed"],
                                    IsQM = (bool)reader["is_whisperer"],
                                };
                                this.me.Add(me);
                            }
                            else if (!idCustomer.HasValue)
                            {
                                // Fallback only while no customer has been seen; e.g. rows (7,
                                // local, another extension) then (9, anonymous) give idCustomer 7,
                                // then 9.
                                idCustomer = id;
                            }
                        }
                    }
                }
                // Without any other member to take history from or to address, the chat is
                // rejected.
                if (!idCustomer.HasValue)
                {
                    resp = Acknowledges.NoPermission();
                    Log.LogInformation("AgentTakesOverChat: wrong chat, or you have been removed already");
                    lock (_takenConversions)
                    {
                        _takenConversions.Remove(idCnv);
                    }
                    return;
                }
                else
                {
                    // A live row is preferred; otherwise a removed whisperer row is used. For
                    // example, rows [id 12 removed, whisperer] give first = 12, isRemoved and
                    // isWhisperer true.
                    var first = me.FirstOrDefault(x => x.IsRemoved == false);
                    if (first == null)
                    {
                        isRemoved = true;
                        first = me.FirstOrDefault(x => x.IsQM == true);
                        isWhisperer = first != null;
                    }
                    // FillRecipient binds the row to the caller's DNHash, and idAgent takes that
                    // row's id for the later updates and history copy.
                    if (first?.IdRecipient != null)
                    {
                        FillRecipient(first, client.DNHash);
                        idAgent = first.IdRecipient.Value;
                    }
                    // With no usable row a new membership is created, named by the queue's
                    // department path in the application language; a null name means the queue
                    // didn't resolve to one, so the request is refused.
                    if (first == null)
                    {
                        string name = null;
                        ObjectModel.InvokeOnDNType<DN>(qNo, (DN dn) =>
                        {
#if !MYPHONESERVER // department path of another configuration model: the queue's own name is taken
                            name = DataConfigurationComponent.GetPath(dn.Id, Strings.DepartmentSystemType, Common.ModStrings.Caption(Application.Language));
#else
                            name = (dn as Queue)?.Name;
#endif
                        });
                        if (name == null)
                        {
                            resp = Acknowledges.NoPermission();
                            Log.LogInformation("AgentTakesOverChat: wrong chat, or you have been removed already");
                            lock (_takenConversions)
                            {
                                _takenConversions.Remove(idCnv);
                            }
                            return;
                        }

                        // The agent joins as a whisperer moderator with type 0, and returning id
                        // yields the new member id.
                        using (var comm = new NpgsqlCommand("insert into chat_conversation_member(fkid_conversation, participant_no, group_no, participant_pbx, participant_name, participant_email, participant_phone, participant_ip, conversation_name, is_whisperer, type, moderator, member_gid) values(:idcnv, :ext, :grpno, '', :name, '', '', '', '', true, 0, true, :gid) returning id;", connDB))
                        {
                            Guid guid = Guid.NewGuid();
                            // The "N" format writes the GUID as 32 hex digits without hyphens.
                            String memberGid = guid.ToString("N");
                            comm.Parameters.Add(new NpgsqlParameter<int>("idcnv", idCnv));
                            comm.Parameters.Add(new NpgsqlParameter<String>("ext", client.UserID));
                            comm.Parameters.Add(new NpgsqlParameter<String>("grpno", qNo));
                            comm.Parameters.Add(new NpgsqlParameter<String>("name", name));
                            comm.Parameters.Add(new NpgsqlParameter<String>("gid", memberGid));
                            await comm.PrepareAsync(token2);
                            var res = await comm.ExecuteScalarAsync(token2);
                            // A null scalar leaves idAgent at 0.
                            this.idAgent = (int)(res ?? 0);

                            first = new ChatRecipient()
                            {
                                IdRecipient = this.idAgent,
                                ExtNumber = client.UserID,
                                BridgeNumber = "",
                                Name = name,
                                RecipientType = ChatRecipientType.CRT_Local,
                                IsModerator = true,
                                MemberGid = memberGid
                            };
                            FillRecipient(first, client.DNHash);
                            // A fresh member row has no earlier messages, so the history copy
                            // below is requested.
                            sendMessages = true;
                        }
                    }
                    else if (isWhisperer)
                    {
                        // Only the removed whisperer row is revived here, by the id taken from it
                        // above.
                        if (isRemoved)
                        {
                            using (var comm = new NpgsqlCommand("update chat_conversation_member set is_removed=false where id=$1", connDB))
                            {
                                comm.Parameters.Add(new NpgsqlParameter() { Value = idAgent });
                                await comm.PrepareAsync(token2);
                                await comm.ExecuteNonQueryAsync(token2);
                            }
                        }
                        sendMessages = true;
                    }
                    // Anonymous visitors' sessions are redirected to this agent's client, each
                    // call run through AsyncParallelForEach.
                    if (anoClients?.Count > 0)
                    {
                        anoClients.AsyncParallelForEach((x) => ChangeWrtcDestination(x, client), -1);
                    }
                    // The announcement is sent in the agent's name, and Param carries the agent's
                    // extension.
                    var evt = new ChatMessage
                    {
                        IdConversation = idCnv,
                        Message = $"Chat was taken by {first.Name}({first.ExtNumber})",
                        SenderNumber = first.ExtNumber,
                        SenderBridgeNumber = first.BridgeNumber,
                        SenderName = first.Name,
                        MessageType = ChatMessageType.CMT_Taken,
                        Param = first.ExtNumber
                    };
                    Guid msgGuid = Guid.NewGuid();
                    evt.MsgGid = msgGuid.ToString("N");
                    evt.CnvGid = cnvGid;
                    var chatEvent = evt;
                    chatEvent.Recipients.Add(new ChatRecipientRef
                    {
                        IdRecipient = first.IdRecipient,
                        IsSender = true,
                        MemberGid = first.MemberGid
                    });
                    // The extra clause is appended to the recipient selection, limiting it to
                    // members with type 0, the type written for an inserted agent row.
                    var (newMsgId, ack, dest, setStatus) = await SendChatToConversation(chatEvent, qNo, token2, null, " and type=0");
                    if (ack.Success == true)
                    {
                        chatEvent.Id = newMsgId;
                        // Party and conversation gid are re-read after sending, and the gid
                        // replaces the value read at the start.
                        var (party, cnvgid) = await PartyFromConversationId(connDB, idCnv, token2);
                        chatEvent.PartyNew = party;
                        chatEvent.CnvGid = cnvgid;
                        if (dest != null)
                        {
                            // ToArray snapshots the keys so entries can be removed while looping;
                            // the customer side is left out of these notifications.
                            foreach (var x in dest.Where(x => x.Value.RecipientType == ChatRecipientType.CRT_External || x.Value.RecipientType == ChatRecipientType.CRT_Anonymous).Select(x => x.Key).ToArray())
                            {
                                dest.Remove(x);
                            }
                            // When dest is null, neither members nor queue monitoring are
                            // notified, though the message was sent.
                            await ClientManager.SendChatNotifications(chatEvent, dest, null, true);
                            await QueueChatMonitoring.SendMessageEvent(qNo, chatEvent);
                        }
                    }

                    if (sendMessages)
                    {
                        // Every message linked to the customer row gets a visible, received,
                        // non-sender participant row for the agent. The count subquery skips
                        // messages the agent already has, so a revived whisperer gets only the
                        // missing ones.
                        using (var comm = new NpgsqlCommand("insert into chat_participant (fkid_message, is_visible, is_sender, is_received, fkid_chat_conversation_member)\r\nselect fkid_message, true, false, true, :newid from chat_participant cp where cp.fkid_chat_conversation_member=:oldid and (select count(*) from chat_participant where fkid_chat_conversation_member=:newid and fkid_message=cp.fkid_message)=0;", connDB))
                        {
                            comm.Parameters.Add(new NpgsqlParameter<int>("newid", idAgent));
                            comm.Parameters.Add(new NpgsqlParameter<int>("oldid", idCustomer.Value));
                            await comm.PrepareAsync(token2);
                            await comm.ExecuteNonQueryAsync(token2);
                        }
                    }
                    // The takeover is recorded with the agent row, anonymous sessions and queue
                    // number.
                    await DoDbTakeOver(idCnv, connDB, idAgent, token2, first, qNo, anoClients);
                    // The success path clears the in-progress marker too, just before reporting
                    // success.
                    lock (_takenConversions)
                    {
                        _takenConversions.Remove(idCnv);
                    }
                    resp = Acknowledges.Success();
                }
            }
        }
    }
}
