using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LoggerNet;
using MyPhone.Notifications;
using MyPhoneServer.Bridges;
using Npgsql;
using DateTime = System.DateTime;

namespace MyPhoneServer.Common;

static partial class ChatManager
{
    static async Task<(int idMessage, int idConversation, Dictionary<int, ChatRecipient> recp)> AddMessage(
        string grp,
        int idCnv,
        bool external,
        List<ChatRecipient> recipients,
        string cnvGid,
        string? queueNum,
        string senderExt,
        string senderPbx,
        ChatRecipient sender,
        int idsender,
        string message,
        ChatMessageType msgType,
        string msgGid,
        DateTime dtSent,
        ChatFilesManager.ChatFileRunTime? file,
        bool noPush)
    {
        var token = CancellationToken.None;
        await using var connDB = DBUtils.GetNewConnection();
        await using var tr = await connDB.BeginTransactionAsync(token);

        // check if the conversation is existing
        await using var dbCommand = new NpgsqlCommand("select id from chat_conversation where party=$1;", connDB, tr);
        dbCommand.Parameters.Add(new NpgsqlParameter { Value = grp });
        await dbCommand.PrepareAsync(token);
        var id = await DBUtils.ExecuteCommandAsync(dbCommand, token);
        idCnv = id;

        Dictionary<int, ChatRecipient> idToRecp = new();

        // if not, record the conversation creation and all the participants
        if (idCnv == 0)
        {
            external = external || recipients.Any(x => x.RecipientType is ChatRecipientType.CRT_ExternalQueue or ChatRecipientType.CRT_ExternalUser);

            await using var dbCmdInsertConv = new NpgsqlCommand("insert into chat_conversation (party, is_external, queue_no, cnv_gid) values (:party, :external, :queue, :cnv_gid) returning id;", connDB, tr);

            dbCmdInsertConv.Parameters.Add(new NpgsqlParameter<string>("party", grp));
            dbCmdInsertConv.Parameters.Add(new NpgsqlParameter<bool>("external", external));
            dbCmdInsertConv.Parameters.Add(new NpgsqlParameter<string>("cnv_gid", cnvGid));
            if (queueNum == null)
            {
                dbCmdInsertConv.Parameters.Add(new NpgsqlParameter("queue", DBNull.Value));
            }
            else
            {
                dbCmdInsertConv.Parameters.Add(new NpgsqlParameter<string>("queue", queueNum));
            }
            var id1 = await DBUtils.ExecuteCommandAsync(dbCmdInsertConv, token);
            idCnv = id1;

            if (external)
            {
                await using var dbInsertExternalPart = new NpgsqlCommand("insert into chat_results (fkid_conversation) values (:idcnv);", connDB, tr);
                dbInsertExternalPart.Parameters.Add(new NpgsqlParameter<int>("idcnv", idCnv));
                await DBUtils.ExecuteCommandAsync(dbInsertExternalPart, token);
            }

            // get the db id for the sender
            await using var dbCmdInsertRecepSender = new NpgsqlCommand("insert into chat_conversation_member (fkid_conversation, participant_no, group_no, participant_pbx, participant_name, participant_email,participant_phone,participant_ip,type,is_whisperer,moderator,member_gid,user_data) values (:idcnv, :ext, :grpno, :pbx, :name, :email, :phone, :ip, :type, :whisperer,:moderator,:member_gid,:user_data) returning id;", connDB, tr);

            dbCmdInsertRecepSender.Parameters.Add(new NpgsqlParameter<int>("idcnv", idCnv));
            dbCmdInsertRecepSender.Parameters.Add(new NpgsqlParameter<string>("ext", senderExt));
            dbCmdInsertRecepSender.Parameters.Add(new NpgsqlParameter<string>("pbx", senderPbx));
            dbCmdInsertRecepSender.Parameters.Add(new NpgsqlParameter<string>("name", sender.Name));
            dbCmdInsertRecepSender.Parameters.Add(new NpgsqlParameter<string>("email", sender.Email ?? ""));
            dbCmdInsertRecepSender.Parameters.Add(new NpgsqlParameter<string>("phone", sender.PhoneNumber ?? ""));
            dbCmdInsertRecepSender.Parameters.Add(new NpgsqlParameter<string>("ip", sender.IpAddress ?? ""));
            dbCmdInsertRecepSender.Parameters.Add(new NpgsqlParameter<int>("type", (int)(sender.RecipientType ?? 0)));
            dbCmdInsertRecepSender.Parameters.Add(new NpgsqlParameter<bool>("whisperer", sender.IsQM));
            dbCmdInsertRecepSender.Parameters.Add(new NpgsqlParameter<bool>("moderator", sender.IsModerator ?? false));
            dbCmdInsertRecepSender.Parameters.Add(new NpgsqlParameter<string>("member_gid", sender.MemberGid));
            dbCmdInsertRecepSender.Parameters.Add(new NpgsqlParameter<string>("user_data", sender.UserData));
            dbCmdInsertRecepSender.Parameters.Add(new NpgsqlParameter<string>("grpno", queueNum ?? ""));

            await dbCmdInsertRecepSender.PrepareAsync(token);
            id1 = await DBUtils.ExecuteCommandAsync(dbCmdInsertRecepSender, token);
            idsender = id1;
            id = id1;
            sender.IdRecipient = idsender;
            idToRecp[id] = sender;

            // and for all the recipients
            foreach (var recp in recipients)
            {
                dbCmdInsertRecepSender.Parameters["ext"].Value = recp.ExtNumber ?? "";
                dbCmdInsertRecepSender.Parameters["pbx"].Value = recp.BridgeNumber ?? "";
                dbCmdInsertRecepSender.Parameters["name"].Value = recp.Name ?? "";
                dbCmdInsertRecepSender.Parameters["email"].Value = "";
                dbCmdInsertRecepSender.Parameters["phone"].Value = "";
                dbCmdInsertRecepSender.Parameters["ip"].Value = "";
                dbCmdInsertRecepSender.Parameters["type"].Value = (int)(recp.RecipientType ?? 0);
                dbCmdInsertRecepSender.Parameters["whisperer"].Value = recp.IsQM;
                dbCmdInsertRecepSender.Parameters["moderator"].Value = recp.IsModerator ?? false;
                dbCmdInsertRecepSender.Parameters["member_gid"].Value = recp.MemberGid;
                dbCmdInsertRecepSender.Parameters["user_data"].Value = recp.UserData;

                id = await DBUtils.ExecuteCommandAsync(dbCmdInsertRecepSender, token);
                recp.IdRecipient = id;
                idToRecp[id] = recp;
            }
        }
        else
        {
            Dictionary<int, string> _toUpdate = new Dictionary<int, string>();

            int pCount = 0;
            // otherwise just check that the sender is still here

            await using (var dbCmdSelMembers = new NpgsqlCommand("select id, participant_no, participant_pbx, participant_name, participant_email, participant_phone, is_removed, user_data, type, moderator, member_gid from chat_conversation_member where fkid_conversation = $1;", connDB, tr))
            {
                dbCmdSelMembers.Parameters.Add(new NpgsqlParameter { Value = idCnv });
                await dbCmdSelMembers.PrepareAsync(token);
                await using var dr = await dbCmdSelMembers.ExecuteReaderAsync(token);
                while (await dr.ReadAsync(token))
                {
                    pCount++;
                    var id1 = (int)dr["id"];
                    var ext = dr["participant_no"] as string;
                    var pbx = dr["participant_pbx"] as string;
                    var name = dr["participant_name"] as string;
                    var email = dr["participant_email"] as string;
                    var phone = dr["participant_phone"] as string;
                    var removed = (bool)dr["is_removed"];
                    string? memberGid = dr["member_gid"] as string;
                    if (!removed)
                    {
                        // if the member is one of the recipients
                        var r = recipients.FirstOrDefault(x => x.ExtNumber == ext && (x.BridgeNumber ?? "") == pbx);
                        if (r != null)
                        {
                            r.IdRecipient = id1;
                            r.MemberGid = memberGid;
                            idToRecp[id1] = r;
                            // if the name changed
                            if (r.Name != name)
                            {
                                _toUpdate[id1] = r.Name;
                            }
                        }
                        else
                        {
                            var ud = dr["user_data"] as string;
                            var crp = new ChatRecipient()
                            {
                                IdRecipient = id1,
                                ExtNumber = ext,
                                BridgeNumber = pbx,
                                UserData = ud,
                                Email = email,
                                PhoneNumber = phone,
                                Name = name,
                                IsModerator = (bool)dr["moderator"],
                                MemberGid = memberGid
                            };
                            if (dr["type"] is var o and not DBNull)
                            {
                                crp.RecipientType = (ChatRecipientType)(int)o;
                            }

                            idToRecp[id1] = crp;
                        }

                        if (ext == senderExt && pbx == senderPbx)
                        {
                            // set the DB id for the sender
                            idsender = id1;
                            if (sender.Name != name)
                            {
                                _toUpdate[idsender] = sender.Name;
                            }
                        }
                    }
                }
            }

            // update participant names
            if (_toUpdate.Count > 0)
            {
                _ = Task.Run(async () =>
                {
                    await DBUtils.ExecuteActionAsync(async (c, token2) =>
                    {
                        await using var dbCmdUpdate = new NpgsqlCommand("update chat_conversation_member set participant_name=:name where id=:id;", c);
                        dbCmdUpdate.Parameters.Add(new NpgsqlParameter<int>("id", idsender));
                        dbCmdUpdate.Parameters.Add(new NpgsqlParameter<string>("name", ""));
                        await dbCmdUpdate.PrepareAsync(token);
                        foreach (var c1 in _toUpdate)
                        {
                            dbCmdUpdate.Parameters["id"].Value = c1.Key;
                            dbCmdUpdate.Parameters["name"].Value = c1.Value;
                            await DBUtils.ExecuteCommandAsync(dbCmdUpdate, token2);
                        }
                    });
                });
            }

            // the conversation participants were not recorded originally so record them
            if (pCount == 0)
            {
                await using (var dbCmdInsertMembers = new NpgsqlCommand("insert into chat_conversation_member (fkid_conversation, participant_no, group_no, participant_pbx, participant_name, participant_email,participant_phone,participant_ip,type,is_whisperer,moderator,member_gid,user_data) values (:idcnv, :ext, :grpno, :pbx, :name, :email, :phone, :ip, :type, :whisperer,:moderator,:member_gid,:user_data) returning id;", connDB, tr))
                {
                    dbCmdInsertMembers.Parameters.Add(new NpgsqlParameter<int>("idcnv", idCnv));
                    dbCmdInsertMembers.Parameters.Add(new NpgsqlParameter<string>("ext", senderExt));
                    dbCmdInsertMembers.Parameters.Add(new NpgsqlParameter<string>("pbx", senderPbx));
                    dbCmdInsertMembers.Parameters.Add(new NpgsqlParameter<string>("name", sender.Name));
                    dbCmdInsertMembers.Parameters.Add(new NpgsqlParameter<string>("email", sender.Email ?? ""));
                    dbCmdInsertMembers.Parameters.Add(new NpgsqlParameter<string>("phone", sender.PhoneNumber ?? ""));
                    dbCmdInsertMembers.Parameters.Add(new NpgsqlParameter<string>("ip", sender.IpAddress ?? ""));
                    dbCmdInsertMembers.Parameters.Add(new NpgsqlParameter<int>("type", (int)(sender.RecipientType ?? 0)));
                    dbCmdInsertMembers.Parameters.Add(new NpgsqlParameter<bool>("whisperer", sender.IsQM));
                    dbCmdInsertMembers.Parameters.Add(new NpgsqlParameter<bool>("moderator", sender.IsModerator ?? false));
                    dbCmdInsertMembers.Parameters.Add(new NpgsqlParameter<string>("grpno", queueNum ?? ""));
                    dbCmdInsertMembers.Parameters.Add(new NpgsqlParameter<string>("member_gid", sender.MemberGid));
                    dbCmdInsertMembers.Parameters.Add(new NpgsqlParameter<string>("user_data", sender.UserData));

                    await dbCmdInsertMembers.PrepareAsync(token);
                    id = await DBUtils.ExecuteCommandAsync(dbCmdInsertMembers, token);
                    idsender = id;
                    sender.IdRecipient = id;
                    idToRecp[id] = sender;

                    foreach (ChatRecipient recp in recipients)
                    {
                        dbCmdInsertMembers.Parameters["ext"].Value = recp.ExtNumber ?? "";
                        dbCmdInsertMembers.Parameters["pbx"].Value = recp.BridgeNumber ?? "";
                        dbCmdInsertMembers.Parameters["name"].Value = recp.Name ?? "";
                        dbCmdInsertMembers.Parameters["email"].Value = "";
                        dbCmdInsertMembers.Parameters["phone"].Value = "";
                        dbCmdInsertMembers.Parameters["ip"].Value = "";
                        dbCmdInsertMembers.Parameters["type"].Value = (int)(recp.RecipientType ?? 0);
                        dbCmdInsertMembers.Parameters["whisperer"].Value = recp.IsQM;
                        dbCmdInsertMembers.Parameters["moderator"].Value = recp.IsModerator ?? false;
                        dbCmdInsertMembers.Parameters["member_gid"].Value = recp.MemberGid;
                        dbCmdInsertMembers.Parameters["user_data"].Value = recp.UserData;

                        id = await DBUtils.ExecuteCommandAsync(dbCmdInsertMembers, token);
                        recp.IdRecipient = id;
                        idToRecp[id] = recp;
                    }
                }
            }
            else if (idsender == 0)
            {
                // if the sender is not one of the participants of the conversation (sender probably not receiving messages)
                await tr.RollbackAsync();
                return (0, 0, idToRecp);
            }
            else
            {
                await using (var dbCmd = new NpgsqlCommand("update chat_conversation_member set is_archived=false where fkid_conversation=:idcnv and is_removed=false and is_archived;", connDB, tr))
                {
                    dbCmd.Parameters.Add(new NpgsqlParameter<int>("idcnv", idCnv));
                    await DBUtils.ExecuteCommandAsync(dbCmd, token);
                }
            }
        }

        id = 0;
        // save the message
        await using (var dbCommand2 = new NpgsqlCommand("INSERT INTO chat_message (message, time_sent, public_file_name, internal_file_name, fkid_chat_conversation, message_type, msg_gid, group_no) VALUES (:message, :dtsent, :pubfile, :intfile, :idcnv, :messagetype, :msg_gid, :grpNo) RETURNING id_message;", connDB, tr))
        {
            dbCommand2.Parameters.Add(new NpgsqlParameter<int>("idcnv", idCnv));
            dbCommand2.Parameters.Add(new NpgsqlParameter<string>("message", message));
            dbCommand2.Parameters.Add(new NpgsqlParameter<int>("messagetype", (int)msgType));
            dbCommand2.Parameters.Add(new NpgsqlParameter<string>("msg_gid", msgGid));
            dbCommand2.Parameters.Add(new NpgsqlParameter<string>("grpNo", queueNum ?? ""));

            dbCommand2.Parameters.Add(new NpgsqlParameter<DateTime>("dtsent", dtSent.ToUniversalTime()));

            if (file?.PublicFileName != null)
            {
                dbCommand2.Parameters.Add(new NpgsqlParameter<string>("pubfile", file.PublicFileName));
            }
            else
            {
                dbCommand2.Parameters.Add(new NpgsqlParameter("pubfile", DBNull.Value));
            }

            if (file?.InternalFileName != null)
            {
                dbCommand2.Parameters.Add(new NpgsqlParameter<string>("intfile", file.InternalFileName));
            }
            else
            {
                dbCommand2.Parameters.Add(new NpgsqlParameter("intfile", DBNull.Value));
            }

            id = await DBUtils.ExecuteCommandAsync(dbCommand2, token);

            // sender: state SENT
            // recipients: state RECEIVED once delivered to the clients

            await using (var dbCmd = new NpgsqlCommand("INSERT INTO chat_participant (fkid_message, is_received, is_sender, time_received, fkid_chat_conversation_member) VALUES (:fkid, false, true, :dtsent, :idmember);", connDB, tr))
            {
                dbCmd.Parameters.Add(new NpgsqlParameter<int>("fkid", id));
                dbCmd.Parameters.Add(new NpgsqlParameter<DateTime>("dtsent", dtSent.ToUniversalTime()));
                dbCmd.Parameters.Add(new NpgsqlParameter<int>("idmember", idsender));
                await DBUtils.ExecuteCommandAsync(dbCmd, token);
            }

            await using (var dbCmd = new NpgsqlCommand("INSERT INTO chat_participant (fkid_message, is_received, is_sender, fkid_chat_conversation_member) VALUES (:fkid, false, false, :idmember);", connDB, tr))
            {
                dbCmd.Parameters.Add(new NpgsqlParameter<int>("fkid", id));
                dbCmd.Parameters.Add(new NpgsqlParameter<int>("idmember", idsender));
                await dbCmd.PrepareAsync(token);

                var crSender = idToRecp[idsender];
                foreach (var r in idToRecp)
                {
                    if (r.Key != idsender)
                    {
                        dbCmd.Parameters["idmember"].Value = r.Key;
                        await DBUtils.ExecuteCommandAsync(dbCmd, token);

                        if (r.Value.RecipientType == ChatRecipientType.CRT_Local && !noPush)
                        {
                            _ = Task.Run(async () =>
                            {
                                await SendChatPush(crSender, sender.Name, message, r.Value.ExtNumber!, idCnv, id, msgType, file);
                            });
                        }
                    }
                }
            }
        }

        await tr.CommitAsync();

        file?.SetMessageId(id, idCnv);

        // and return the conversation id 
        return (id, idCnv, idToRecp);
    }

    internal static (uint totalUnread, uint countPartyUnread, uint totalParties) GetUnreadMessagesCount(string toNumber, int idCnv)
    {
        var unreadMessages = new Lazy<object>(() => GetUnreadMessagesCount(toNumber, CancellationToken.None).Result);

        uint totalUnread = (uint)((unreadMessages.Value as ResponseUnreadMessagesCount)?.Items.Sum(x => x.Count) ?? 0);
        uint totalParties = (uint)((unreadMessages.Value as ResponseUnreadMessagesCount)?.Items.Count ?? 0);
        uint countPartyUnread = (uint)((unreadMessages.Value as ResponseUnreadMessagesCount)?.Items.FirstOrDefault(x => x.IdConversation == idCnv)?.Count ?? 0);

        return (totalUnread, countPartyUnread, totalParties);
    }

#if !MYPHONESERVER // second copy: the synchronous one in ChatManager.DeliveryAndHistory.cs is built (ClientManager.MyInfoAndCallRequests.cs calls it without awaiting)
    /// <summary>
    /// SetMyMessagesAsDelivered
    /// </summary>
    public static async Task SetMyMessagesAsDelivered(string ext)
    {
        try
        {
            Log.LogDebug("SetMyMessagesAsDelivered({Value})", ext);

            // prepare the messages that shuld be sent to clients
            Dictionary<string, Dictionary<int, NotificationChatMessageStatus>> toSend = new Dictionary<string, Dictionary<int, NotificationChatMessageStatus>>();
            await DBUtils.ExecuteActionAsync(async (connDB, token) =>
            {
                await using var dbCmd = new NpgsqlCommand("update chat_participant p set is_received=true, time_received=:dttim from chat_conversation_member cp where p.fkid_chat_conversation_member=cp.id and p.is_received=false and p.is_sender=false and cp.participant_no=:ext returning fkid_message, cp.is_external, fkid_chat_conversation, cp.participant_pbx, p.time_received;", connDB);
                dbCmd.Parameters.Add(new NpgsqlParameter<DateTime>("dttim", DateTime.UtcNow));
                dbCmd.Parameters.Add(new NpgsqlParameter<string>("ext", ext));
                await using var dr = await dbCmd.ExecuteReaderAsync(token);
                while (await dr.ReadAsync(token))
                {
                    var id = (int)dr["fkid_message"];
                    var isExternal = (bool)dr["is_external"];
                    var idCnv = (int)dr["fkid_chat_conversation"];
                    var pbx = dr["participant_pbx"] as string;

                    if (!isExternal)
                    {
                        //last sending status of the message must be delivered = 3.  ChatMessageStatus type = 1  (sending = 0, sent = 1, failed = 2, delivered = 3, received = 4, read = 5)
                        var dtTime = (int)(((DateTime)dr["time_received"]).ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds;
                        var chatMsgStatus = new NotificationChatMessageStatus(idCnv, id, (int)ChatMessageStatus.Delivered, dtTime);

                        if (!toSend.ContainsKey(ext + "@" + pbx))
                        {
                            toSend[ext + "@" + pbx] = new Dictionary<int, NotificationChatMessageStatus>();
                        }

                        toSend[ext + "@" + pbx][idCnv] = chatMsgStatus;
                    }
                    else
                    {
                        LogDebug("External id_cnv {Id}                   try     1", idCnv);
                        Task.Run(async () =>
                        {
                            LogDebug("External id_cnv {Id}                   began   2", idCnv);
                            try
                            {
                                await ChatManagerExternal.PushToExternalServer(id, idCnv, ext, token);
                            }
                            catch (Exception ex)
                            {
                                Log.LogException(ex, "SetMyMessagesAsDelivered ({ext})", 2600);
                            }
                            finally
                            {
                                LogDebug("External id_cnv {Id}                   finished2", idCnv);
                            }
                        }, default);

                    }
                }
            });

            // send the messages to the clients
            foreach (var k in toSend)
            {
                // method that returns extension and bridge number - bridge number is an empty string if the extension is local
                string[] strArrayNumber = k.Key.Split('@');
                string strExt = strArrayNumber[0];
                string strBridgeNumber = strArrayNumber.Length > 1 ? strArrayNumber.LastOrDefault() : "";
                //if not empty BridgeNumber,forward to the Bridge, otherwise send standard to the local clients

                if (string.IsNullOrEmpty(strBridgeNumber))
                {
                    var cntLoggedInClient = ClientManager.FindLoggedInClient(strExt);
                    if (cntLoggedInClient.Length != 0)
                    {
                        foreach (var kv in k.Value)
                        {
                            cntLoggedInClient.NotifyClientsAsync(kv.Value);
                        }
                    }
                }
                else
                {
                    foreach (var kv in k.Value)
                    {
                        await BridgeManager.ForwardToBridges(strBridgeNumber, kv.Value);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.LogException(ex, "SetMyMessagesAsDelivered");
        }
    }
#endif
}
