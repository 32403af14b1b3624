/*
 * Hands a chat conversation over from the calling participant to a target recipient in three
 * stages. First it reads the conversation row and all of its member rows. These reads identify the
 * caller's row, find any earlier row for the target, and refuse transfers that are not allowed.
 * Then, inside one transaction, it reactivates or inserts the target's member row, posts a
 * transfer notice, shares every earlier message with the target and removes the old handler.
 * Finally it notifies either the target's linked office through the bridges or the target's
 * logged-in clients, and commits. The scope's fields carry state between stages: party, queue, the
 * member map, ids and the results.
 */
using MyPhone.Notifications;
using Newtonsoft.Json;
using Npgsql;
using ProtoBuf;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using MyPhoneServer.Bridges;
using System.IO;
using System.Threading;
using System.Security.Cryptography;
using System.Net.Http;
using static MyPhoneServer.Common.DBUtils;
using static MyPhoneServer.Common.ClientsExtensions;
using System.Data.Common;
using System.Net.Mime;
using System.Threading.Channels;
using ProtoBuf.Serializers;
using Microsoft.Extensions.Logging;


namespace MyPhoneServer.Common
{
#region ChatManager
    static partial class ChatManager
    {
        private sealed partial class TransferChatScope
        {
            /// <summary>
            /// Callers read ok and result after this returns. An early return leaves ok false with
            /// a refusal in result, and nothing is written to the database. A thrown exception
            /// rolls back every write made inside the transaction.
            /// </summary>
            internal async Task TransferChatTo(NpgsqlConnection connDB, CancellationToken token2)
            {
                // Loads the conversation header by its numeric id. If no row matches, party,
                // queue, isExternal and cnvGid keep whatever values they had before, and the
                // empty-party test below treats that case as "not found".
                using (NpgsqlCommand cmdPartyGet = new NpgsqlCommand("select party, is_external, queue_no, cnv_gid from chat_conversation where id=$1;", connDB))
                {
                    cmdPartyGet.Parameters.Add(new NpgsqlParameter() { Value = idCnv });
                    await cmdPartyGet.PrepareAsync(token2);

                    using (var dbreader = await cmdPartyGet.ExecuteReaderAsync(token2))
                    {
                        // At most one row is expected, so only the first row read is used.
                        if (await dbreader.ReadAsync(token2))
                        {
                            party = dbreader["party"] as string;
                            queue = dbreader["queue_no"] as string;
                            isExternal = (bool)dbreader["is_external"];
                            cnvGid = dbreader["cnv_gid"] as string;
                        }
                    }
                }

                // A missing or empty party means the conversation does not exist. The code stops
                // here with an InvalidValue acknowledgement and never opens a transaction.
                if (string.IsNullOrEmpty(party))
                {
                    Log.LogInformation("TransferChatTo: Cannot find conversation with id {Id}", idCnv);
                    ok = false;
                    result = Acknowledges.InvalidValue("IdConversation", "Cannot find active conversation (already closed?)", 0);
                }
                else
                {
                    // Monitoring is only checked for queue conversations. For all others
                    // meMonitoring keeps its earlier value, so a caller without a member row is
                    // refused below.
                    if (queue != null)
                    {
                        meMonitoring = QueueChatMonitoring.IsClientMonitoring(queue, replacer);
                    }

                    // Reads every member row, removed ones included. The same pass records the
                    // caller's row, rejects an already active target, and finds anonymous clients.
                    using (var cmdMemberQuery = new NpgsqlCommand("select id, member_gid, participant_no, participant_pbx, participant_name, participant_email, participant_phone, is_removed, type, is_whisperer, moderator " +
                        "from chat_conversation_member where fkid_conversation = $1;", connDB))
                    {
                        cmdMemberQuery.Parameters.Add(new NpgsqlParameter() { Value = idCnv });
                        await cmdMemberQuery.PrepareAsync(token2);
                        using (var dbreader = await cmdMemberQuery.ExecuteReaderAsync(token2))
                        {
                            while (await dbreader.ReadAsync(token2))
                            {
                                var extNumber = dbreader["participant_no"] as string;
                                var bridgeNumber = dbreader["participant_pbx"] as string ?? "";
                                var isRemoved = (bool)dbreader["is_removed"];
                                var idMember = (int)dbreader["id"];
                                var rcType = (ChatRecipientType)(int)dbreader["type"];
                                var memberGid = dbreader["member_gid"] as string;
                                // Every row goes into members keyed by its database id. Later
                                // steps look up the sender, the old handler and the recipients of
                                // shared messages in this map.
                                members.Add(idMember, new ChatRecipient() { IdRecipient = idMember, MemberGid = memberGid, ExtNumber = extNumber, BridgeNumber = bridgeNumber, Name = dbreader["participant_name"] as string, Email = dbreader["participant_email"] as string, PhoneNumber = dbreader["participant_phone"] as string, RecipientType = rcType, IsRemoved = isRemoved, IsQM = (bool)dbreader["is_whisperer"], IsModerator = (bool)dbreader["moderator"] });

                                // The caller is matched only on a local row, that is, a row with
                                // an empty bridge number. A row for the same extension that
                                // belongs to a linked office is never taken as the caller.
                                if (extNumber == replaceMe && bridgeNumber == "")
                                {
                                    myId = idMember;
                                    myGid = memberGid;
                                    meRemoved = isRemoved;
                                }
                                // The target is matched on both extension and bridge number. An
                                // active match ends the transfer with NoPermission. A removed
                                // match keeps its id in idmember, so that row is reactivated
                                // instead of a second row being inserted.
                                if (extNumber == recp.ExtNumber && bridgeNumber == recp.BridgeNumber)
                                {
                                    if (!isRemoved)
                                    {
                                        ok = false;
                                        result = Acknowledges.NoPermission("Participant " + recp.ExtNumber + " is already active in the conversation");
                                        Log.LogInformation("TransferChatTo: Participant is already active in conversation");
                                        return;
                                    }
                                    else
                                    {
                                        idmember = idMember;
                                    }
                                }
                                // In external conversations every anonymous member row reassigns
                                // anoClients. If there are several anonymous rows, the last one
                                // read decides which clients are used for IsAnonymousActive below.
                                if (isExternal)
                                {
                                    if (rcType == ChatRecipientType.CRT_External || rcType == ChatRecipientType.CRT_Anonymous)
                                    {
                                        if (rcType == ChatRecipientType.CRT_Anonymous)
                                        {
                                            anoClients = ClientManager.GetClientsByToken(extNumber, idCnv);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // This check only applies when at least one of the two rows was found. With
                    // both at 0, the caller-not-participant branch below deals with the case.
                    if (myId != 0 || idmember != 0)
                    {
                        // The caller's own active row is also the target row. For example, with
                        // myId = idmember = 12 and meRemoved false, the transfer is refused. If
                        // the caller's row had been removed, the transfer goes ahead and revives
                        // it.
                        if (myId == idmember && !meRemoved)
                        {
                            ok = false;
                            result = Acknowledges.NoPermission("You cannot transfer chat to yourself");
                            Log.LogInformation("TransferChatTo: You cannot transfer chat to yourself");
                            return;
                        }
                    }

                    // By default the caller's own row is the one marked removed at the end. The QM
                    // and monitoring cases below point toRemoveId at a different row.
                    toRemoveId = myId;
                    // A caller without a local member row may only go on if they monitor the
                    // queue. In that case they are first added as a QM participant, and the gids
                    // of the existing QM members are passed in.
                    if (myId == 0)
                    {
                        if (!meMonitoring)
                        {
                            result = Acknowledges.NoPermission("You are not a participant of this conversation anymore");
                            ok = false;
                            Log.LogInformation("TransferChatTo: You are not a participant of this conversation anymore");
                            return;
                        }
                        else
                        {
                            var info = await AddQmAsParticipant(idCnv, replacer, queue, members.Where(m => m.Value.IsQM).Select(m => m.Value.MemberGid), connDB, token2);
                            // isM false means the monitor could not be added as a member, so the
                            // caller is refused as a non-participant.
                            if (!info.isM)
                            {
                                result = Acknowledges.NoPermission("You are not a participant of this conversation anymore");
                                ok = false;
                                Log.LogInformation("TransferChatTo: You are not a participant of this conversation anymore");
                                return;
                            }
                            else
                            {
                                if (info.recipient != null)
                                {
                                    Log.LogInformation("new member added: {Recipient}", info.recipient);
                                    myId = info.recipient.IdRecipient.GetValueOrDefault();
                                    // The new monitor row joins members. This lets members[myId]
                                    // resolve when the transfer notice is built further down.
                                    members.Add(myId, info.recipient);
                                    // The monitor is transferring to themselves and had no earlier
                                    // row, so the freshly added row becomes the target row and no
                                    // insert takes place.
                                    if (idmember == 0 && replaceMe == recp.ExtNumber)
                                    {
                                        idmember = myId;
                                    }

                                    // The old handler to remove becomes the first member flagged
                                    // as QM, which can be the row just added. If no member is
                                    // flagged, FirstOrDefault gives key 0.
                                    toRemoveId = members.FirstOrDefault(m => m.Value.IsQM).Key;
                                }
                            }
                        }
                    }
                    else if (members[myId].IsQM)
                    {
                        toRemoveId = members.FirstOrDefault(m => m.Value.IsModerator == true).Key;
                    }

                    using NpgsqlTransaction tr = await connDB.BeginTransactionAsync(token2);

                    try
                    {
                        if (ok)
                        {
                            // The target is filled in before its name is written to the member row
                            // and used in the notice text.
                            FillRecipient(recp, replacer.DNHash);

                            // A non-zero idmember is a removed row found earlier, or the monitor's
                            // new row. That row is revived and flagged as transferred, and the
                            // stored name is refreshed.
                            if (idmember != 0)
                            {
                                using (var cmdMemberInsert = new NpgsqlCommand("update chat_conversation_member set is_removed=false, is_transferred=true, participant_name=:name where id=:id;", connDB, tr))
                                {
                                    cmdMemberInsert.Parameters.Add(new NpgsqlParameter<string>("name", recp.Name ?? ""));
                                    cmdMemberInsert.Parameters.Add(new NpgsqlParameter<int>("id", idmember));

                                    await cmdMemberInsert.PrepareAsync(token2);
                                    await DBUtils.ExecuteCommandAsync(cmdMemberInsert, token2);
                                }
                            }
                            else
                            {
                                // A target without a gid gets one. A local extension takes its
                                // directory object id. Other types, or a missing object, get a new
                                // GUID in "N" format, which is 32 hex digits with no hyphens.
                                if (string.IsNullOrEmpty(recp.MemberGid))
                                {
                                    recp.MemberGid = (recp.RecipientType == ChatRecipientType.CRT_Local)
                                        ? ObjectModel.InvokeOnDNType<string, DN>(recp.ExtNumber, dn => dn.GetPropertyValue("EXTGUID")) ?? Guid.NewGuid().ToString("N")
                                        : Guid.NewGuid().ToString("N");
                                }

                                // Inserts the target as a moderator flagged as transferred. The id
                                // from "returning id" becomes idmember and the target's
                                // IdRecipient.
                                using (var cmdMemberInsert = new NpgsqlCommand("insert into chat_conversation_member (fkid_conversation, participant_no, participant_pbx, participant_name, is_transferred, type, is_whisperer, moderator, member_gid) values (:idcnv, :ext, :pbx, :name, true, :type, :isqm,true,:gid) returning id;", connDB, tr))
                                {
                                    cmdMemberInsert.Parameters.Add(new NpgsqlParameter<int>("idcnv", idCnv));
                                    cmdMemberInsert.Parameters.Add(new NpgsqlParameter<string>("ext", recp.ExtNumber ?? ""));
                                    cmdMemberInsert.Parameters.Add(new NpgsqlParameter<string>("pbx", recp.BridgeNumber ?? ""));
                                    cmdMemberInsert.Parameters.Add(new NpgsqlParameter<string>("name", recp.Name ?? ""));
                                    cmdMemberInsert.Parameters.Add(new NpgsqlParameter<string>("gid", recp.MemberGid ?? ""));
                                    cmdMemberInsert.Parameters.Add(new NpgsqlParameter<int>("type", (int)recp.RecipientType));
                                    // The whisperer flag follows the queue's chat monitoring
                                    // setting. It is false whenever the lookup yields no Queue.
                                    cmdMemberInsert.Parameters.Add(new NpgsqlParameter<bool>("isqm", queue != null && QueueChatMonitoring.QueueIsMonitored(queue)));

                                    await cmdMemberInsert.PrepareAsync(token2);
                                    idmember = await DBUtils.ExecuteCommandAsync(cmdMemberInsert, token2);
                                }

                                recp.IdRecipient = idmember;
                                // Adding the target to members lets the message-sharing queries
                                // below resolve the target as a participant.
                                members.Add(idmember, recp);
                            }

                            // The caller's row, or the monitor row added above, is the sender of
                            // the transfer notice.
                            var from = members[myId];

                            // The notice text names both sides with their extensions, for example
                            // "Chat was transferred from X(101) to Y(102)". Param holds only the
                            // target part, "Y(102)", and the message gets a new gid.
                            var ntt = new ChatMessage() { IdConversation = idCnv, Message = $"Chat was transferred from {from.Name}({from.ExtNumber}) to {recp.Name}({recp.ExtNumber})", SenderNumber = from.ExtNumber, SenderBridgeNumber = from.BridgeNumber, SenderName = from.Name, MessageType = ChatMessageType.CMT_Transferred, Param = recp.Name + "(" + recp.ExtNumber + ")", MsgGid = Guid.NewGuid().ToString("N"), CnvGid=cnvGid };

                            // Only the sender is attached as a recipient reference here. The
                            // conversation send decides who else receives the notice.
                            ntt.Recipients.Add(new ChatRecipientRef() { IdRecipient = from.IdRecipient, IsSender = true, MemberGid = from.MemberGid });

                            // Stores and delivers the notice inside the transaction. The extra
                            // condition appended to the member filter restricts delivery to
                            // members whose type column is 0. The call returns the new message id,
                            // an acknowledgement and the clients it reaches.
                            var sentTo = await SendChatToConversation(connDB, tr, token2, ntt, queue, null, " and type=0");
                            var rid = sentTo.MessageId;
                            var ack = sentTo.Result;
                            var clients = sentTo.Clients;

                            if (ack.Success == true)
                            {
                                ntt.Id = rid;

                                // Party and gid are read again from the database so that the
                                // client notice carries current values, not the ones loaded at the
                                // start.
                                var info = await PartyFromConversationId(connDB, idCnv, token2);
                                ntt.PartyNew = info.party;
                                ntt.CnvGid = info.cnvGid;

                                if (clients != null)
                                {
                                    // Anonymous clients are removed from the notification set. The
                                    // keys are copied with ToArray first, because removing entries
                                    // while enumerating the dictionary would throw.
                                    foreach (var cid in clients.Where(c => c.Value.RecipientType == ChatRecipientType.CRT_Anonymous).Select(a => a.Key).ToArray())
                                    {
                                        clients.Remove(cid);
                                    }

                                    await ClientManager.SendChatNotifications(ntt, clients, null, true);

                                    if (queue != null)
                                    {
                                        // Queue monitors receive the notice on their own channel
                                        // as well.
                                        await QueueChatMonitoring.SendMessageEvent(queue, ntt);
                                    }
                                }
                            }

                            Log.LogInformation("Sharing messages to the new participant");

                            // Gives the target a visible, unread participant row for every message
                            // in the conversation, skipping messages that already have a row for
                            // this member. Without the skip, a revived member would get
                            // duplicates. The same command then marks the old handler's row
                            // removed. With toRemoveId 0 the update matches no row.
                            using (var cmdParticipantInsert = new NpgsqlCommand("insert into chat_participant (fkid_message, is_visible, is_sender, is_received, fkid_chat_conversation_member)\r\n" +
                                "select id_message, true, false, false, :newid from chat_message where fkid_chat_conversation=:idcnv and\r\n" +
                                "(select fkid_message from chat_participant cp2 where cp2.fkid_message=id_message and cp2.fkid_chat_conversation_member=:newid) is null;" +
                                "update chat_conversation_member set is_removed=true where id=:oldid and fkid_conversation=:idcnv;", connDB, tr))
                            {
                                cmdParticipantInsert.Parameters.Add(new NpgsqlParameter<int>("idcnv", idCnv));
                                cmdParticipantInsert.Parameters.Add(new NpgsqlParameter<int>("newid", idmember));
                                cmdParticipantInsert.Parameters.Add(new NpgsqlParameter<int>("oldid", toRemoveId));
                                await cmdParticipantInsert.PrepareAsync(token2);
                                await DBUtils.ExecuteCommandAsync(cmdParticipantInsert, token2);
                            }

                            string myName = "";
                            // myName stays empty unless the directory lookup for the caller's
                            // extension runs its callback.
                            ObjectModel.InvokeOnDNType<Extension>(replaceMe, dn => myName = ExtensionUtils.ExtensionUtilsExtensions.GetName(dn));

                            // A target with a bridge number belongs to a linked office. That
                            // office gets the transfer notice and then the pending office
                            // messages, and no local clients are notified.
                            if (!string.IsNullOrEmpty(recp.BridgeNumber))
                            {
                                // The party info is requested without an extension, hash or
                                // client, because the target has no local account.
                                chatTransferred = new NotificationChatTransferred()
                                {
                                    TransferredBy = new ChatRecipient() { IdRecipient = myId, MemberGid = myGid, BridgeNumber = "", ExtNumber = replaceMe, Name = myName, RecipientType = ChatRecipientType.CRT_Local, IsModerator = true },
                                    PartyInfo = await ChatPartyInfoById(connDB, token2, null, idCnv, 0, null, tr)
                                };
                                FillRecipient(chatTransferred.TransferredBy, 0);

                                Log.LogInformation("Sending {Data} to {BridgeNumber}", chatTransferred, recp.BridgeNumber);
                                await BridgeManager.ForwardToBridges(recp.BridgeNumber, chatTransferred);
                                var pbxCode = recp.BridgeNumber;

                                await BridgeManager.ForwardToBridges(pbxCode, await GetPbxMessages(recp.BridgeNumber));
                            }
                            else
                            {
                                ChatFilesManager.ChatFileRunTime cfrt = null;
                                ChatMessage lastMessage = null;
                                ChatRecipient crSender = null;

                                // A local target is notified on all of its logged-in sessions. The
                                // hash used for the party info comes from the first session, else
                                // from the directory entry, else 0.
                                var clis = ClientManager.FindLoggedInClient(recp.ExtNumber);
                                var me = clis.FirstOrDefault();
                                var mf = me?.DNHash ?? (ObjectModel.InvokeOnDNType<int?, DN>(recp.ExtNumber, dn => dn.GetHashCode()) ?? 0);
                                chatTransferred = new NotificationChatTransferred()
                                {
                                    TransferredBy = new ChatRecipient() { IdRecipient = myId, MemberGid = myGid, BridgeNumber = "", ExtNumber = replaceMe, Name = myName, RecipientType = ChatRecipientType.CRT_Local, IsModerator = true },
                                    PartyInfo = await ChatPartyInfoById(connDB, token2, recp.ExtNumber, idCnv, mf, me, tr)
                                };
                                FillRecipient(chatTransferred.TransferredBy, 0);
                                // Without party info the client notice cannot be built. Throwing
                                // here rolls back every database change made in this transfer.
                                if (chatTransferred.PartyInfo == null)
                                {
                                    throw new Exception($"Cannot get conversation {idCnv} for extension {recp.ExtNumber}");
                                }

                                // The notice is serialized once and the same bytes are reused for
                                // every session.
                                chatTransferredBytes = ClientManager.serializer.Serialize(chatTransferred);

                                // Message history is pushed only when the target has at least one
                                // logged-in session.
                                if (clis.Length > 0)
                                {
                                    clis.NotifyClientsAsync(chatTransferred, chatTransferredBytes);

                                    var allMsgs = new ResponseMyMessages();

                                    // Returns one row per pair of (message unread by the target,
                                    // any participant of that message), because the target's own
                                    // participant row is joined back to all participant rows of
                                    // the same message. For example, a message seen by three
                                    // members gives three rows.
                                    using (var cmdQuery = new NpgsqlCommand("select id_message, message, message_type, param, time_sent, public_file_name, internal_file_name, file_info, file_archived, cpprt.fkid_chat_conversation_member as id_member, cpprt.is_sender, cpprt.is_received, cpprt.delivery_status, cpprt.emoji, msg_gid\r\n" +
                                            "from chat_participant as cpme\r\n" +
                                            "inner join chat_message on (fkid_message=id_message)\r\n" +
                                            "inner join chat_participant as cpprt on (cpprt.fkid_message=id_message)\r\n" +
                                            "where cpme.is_visible and cpme.is_received=false and cpme.is_sender=false and cpme.fkid_chat_conversation_member=:newid", connDB, tr))
                                    {
                                        cmdQuery.Parameters.Add(new NpgsqlParameter<int>("newid", idmember));
                                        await cmdQuery.PrepareAsync(token2);
                                        // Groups the rows per message id. The first row of a
                                        // message builds the ChatMessage and later rows only add
                                        // recipient references.
                                        var map = new Dictionary<int, ChatMessage>();
                                        using (var dbreader = await cmdQuery.ExecuteReaderAsync(token2))
                                        {
                                            while (await dbreader.ReadAsync(token2))
                                            {
                                                int msgId = (int)dbreader["id_message"];

                                                if (!map.TryGetValue(msgId, out var mtm))
                                                {
                                                    mtm = new ChatMessage()
                                                    {
                                                        Id = msgId,
                                                        IdConversation = idCnv,
                                                        CnvGid = cnvGid,
                                                        Party = party, PartyNew = party,
                                                        Message = dbreader["message"] as string,
                                                        MessageType = (ChatMessageType)(int)dbreader["message_type"],
                                                        Param = dbreader["param"] as string,
                                                        MsgGid = dbreader["msg_gid"] as string,
                                                        IsNew = true,
                                                        Time = (MyPhone.Notifications.DateTime)System.DateTime.SpecifyKind((System.DateTime)dbreader["time_sent"], DateTimeKind.Utc),
                                                        Recipient = recp
                                                    };
                                                    // Null for internal conversations. For external ones
                                                    // it is true only when anonymous clients were found,
                                                    // because a null count compares as false.
                                                    mtm.IsAnonymousActive = isExternal ? anoClients?.Count > 0 : null;
                                                    // Attachment details are registered once per message
                                                    // from the current reader row. A message without a
                                                    // file leaves File null.
                                                    cfrt = ChatFilesManager.GetOrAddFile(mtm.Id.Value, mtm.PartyNew, mtm.IdConversation.Value, dbreader);
                                                    mtm.File = cfrt?.GetChatFileFor(null);

                                                    map.Add(msgId, mtm);
                                                    // After the loop this holds the last message group
                                                    // created while reading. It is used for the
                                                    // integration send below.
                                                    lastMessage = mtm;
                                                }

                                                int recpId = (int)dbreader["id_member"];
                                                // Participant rows for ids that are not in members
                                                // add nothing to the message.
                                                if (members.TryGetValue(recpId, out var reply))
                                                {
                                                    var rc = new ChatRecipientRef() { IdRecipient = recpId, IsRead = (bool)dbreader["is_received"], IsSender = (bool)dbreader["is_sender"], Delivery = (ChatDeliveryStatus)(int)dbreader["delivery_status"], Emoji = dbreader["emoji"] as string };
                                                    mtm.Recipients.Add(rc);
                                                    // The sender row supplies the message's sender
                                                    // fields, and crSender records who sent the newest
                                                    // group so far.
                                                    if (rc.IsSender == true)
                                                    {
                                                        crSender = reply;
                                                        (mtm.SenderNumber, mtm.SenderBridgeNumber, mtm.SenderName) = (reply.ExtNumber, reply.BridgeNumber, reply.Name);
                                                    }
                                                }
                                            }
                                        }
                                        allMsgs.Messages.AddRange(map.Values);
                                    }

                                    {
                                        // The whole history batch is serialized once and sent to
                                        // each session.
                                        var bytesAllMsgs = ClientManager.serializer.Serialize(allMsgs);
                                        foreach (var cli in clis)
                                        {
                                            ClientManager.NotifyClient(cli, allMsgs, bytesAllMsgs);
                                        }
                                    }
                                }

                                // No message was collected, either because no session was logged
                                // in or because nothing was unread. In that case only the
                                // conversation's newest message is read, so the integration send
                                // can still take place.
                                if (lastMessage == null)
                                {
                                    using (var cmdQuery = new NpgsqlCommand("select id_message, message, message_type, param, time_sent, public_file_name, internal_file_name, file_info, file_archived, cpprt.fkid_chat_conversation_member as id_member, cpprt.is_sender, cpprt.is_received, cpprt.delivery_status, cpprt.emoji, msg_gid\r\n" +
                                        "from chat_participant as cpme\r\n" +
                                        "inner join chat_message on (fkid_message=id_message)\r\n" +
                                        "inner join chat_participant as cpprt on (cpprt.fkid_message=id_message)\r\n" +
                                        "where cpme.is_visible and cpme.is_received=false and cpme.is_sender=false and cpme.fkid_chat_conversation_member=:newid and id_message = (select max(id_message) from chat_message m where m.fkid_chat_conversation=:idcnv)", connDB, tr))
                                    {
                                        cmdQuery.Parameters.Add(new NpgsqlParameter<int>("newid", idmember));
                                        cmdQuery.Parameters.Add(new NpgsqlParameter<int>("idcnv", idCnv));
                                        await cmdQuery.PrepareAsync(token2);
                                        using (var dbreader = await cmdQuery.ExecuteReaderAsync(token2))
                                        {
                                            while (await dbreader.ReadAsync(token2))
                                            {
                                                // Only the first row builds lastMessage. Every later
                                                // row for the same message only adds its recipient
                                                // reference and possibly the sender.
                                                if (lastMessage == null)
                                                {
                                                    lastMessage = new ChatMessage()
                                                    {
                                                        Id = (int)dbreader["id_message"],
                                                        IdConversation = idCnv,
                                                        Party = party, PartyNew = party,
                                                        Message = dbreader["message"] as string,
                                                        MessageType = (ChatMessageType)(int)dbreader["message_type"],
                                                        Param = dbreader["param"] as string,
                                                        MsgGid = dbreader["msg_gid"] as string,
                                                        IsNew = true,
                                                        Time = (MyPhone.Notifications.DateTime)System.DateTime.SpecifyKind((System.DateTime)dbreader["time_sent"], DateTimeKind.Utc),
                                                        Recipient = recp
                                                    };
                                                    lastMessage.IsAnonymousActive = isExternal ? anoClients?.Count > 0 : null;
                                                    lastMessage.CnvGid = cnvGid;
                                                    cfrt = ChatFilesManager.GetOrAddFile(lastMessage.Id.Value, lastMessage.PartyNew, lastMessage.IdConversation.Value, dbreader);
                                                    lastMessage.File = cfrt?.GetChatFileFor(null);
                                                }

                                                int recpId = (int)dbreader["id_member"];
                                                // As above, unknown member ids are skipped, and the
                                                // sender row fills crSender and the sender fields.
                                                if (members.TryGetValue(recpId, out var reply))
                                                {
                                                    var rc = new ChatRecipientRef() { IdRecipient = recpId, IsRead = (bool)dbreader["is_received"], IsSender = (bool)dbreader["is_sender"], Delivery = (ChatDeliveryStatus)(int)dbreader["delivery_status"], Emoji = dbreader["emoji"] as string };
                                                    lastMessage.Recipients.Add(rc);
                                                    if (rc.IsSender == true)
                                                    {
                                                        crSender = reply;
                                                        (lastMessage.SenderNumber, lastMessage.SenderBridgeNumber, lastMessage.SenderName) = (reply.ExtNumber, reply.BridgeNumber, reply.Name);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                // send last messages to chat member
#if !MYPHONESERVER // hand-over of the last message to outside chat integration servers: no part declares them
                                if (crSender != null)
                                {
                                    // The integration send needs a known sender plus the message
                                    // text, id and type. Without any one of them nothing is sent.
                                    if (lastMessage?.Message != null && lastMessage.Id.HasValue && (lastMessage.MessageType.HasValue))
                                    {
                                        // Runs in the background without being awaited, so the
                                        // transfer and its commit do not wait for the external
                                        // send.
                                        _ = Task.Run(() =>
                                        {
                                            int id = lastMessage.Id.Value;

                                            var msz = lastMessage;
                                            // For a link-type message a copy with type CMT_Text is
                                            // built, which leaves the cached lastMessage
                                            // unchanged.
                                            if (lastMessage.MessageType == ChatMessageType.CMT_YouTubeLink)
                                            {
                                                msz = new ChatMessage()
                                                {
                                                    Id = lastMessage.Id,
                                                    IdConversation = lastMessage.IdConversation,
                                                    Party = lastMessage.Party,
                                                    PartyNew = lastMessage.PartyNew,
                                                    Message = lastMessage.Message,
                                                    MessageType = ChatMessageType.CMT_Normal,
                                                    Param = lastMessage.Param,
                                                    MsgGid = lastMessage.MsgGid,
                                                    IsNew = lastMessage.IsNew,
                                                    Time = lastMessage.Time,
                                                    Recipient = lastMessage.Recipient,
                                                    Recipients = lastMessage.Recipients,
                                                    SenderBridgeNumber = lastMessage.SenderBridgeNumber,
                                                    SenderName = lastMessage.SenderName,
                                                    SenderNumber = lastMessage.SenderNumber,
                                                    IsAnonymousActive = lastMessage.IsAnonymousActive,
                                                    File = lastMessage.File,
                                                    CnvGid = lastMessage.CnvGid
                                                };
                                            }

                                            // Sends the message id as a string, an empty second
                                            // argument, the text, the sender's number and name,
                                            // every member's extension, name and bridge number,
                                            // and the party.
                                            _ = WeCallChatIntegrations.SendMessageToServers(id.ToString(), "", lastMessage.Message,
                                                msz.SenderNumber, msz.SenderName, members?.Values.Select(s => new { s.ExtNumber, s.Name, s.BridgeNumber }).ToArray(), lastMessage.PartyNew, null);

                                        });
                                    }
                                }
#endif
                            }
                        }
                        // Reached only when every step above succeeded. The new member row, the
                        // notice, the shared message rows and the removal of the old handler
                        // become visible together.
                        await tr.CommitAsync();
                    }
                    catch (Exception)
                    {
                        // Undoes every database change in this transfer and rethrows the
                        // exception, so the caller still sees the failure.
                        await tr.RollbackAsync();
                        throw;
                    }
                }
            }
        }
    }
#endregion
}
