/*
 * Imports conversations, members and messages reported by a linked bridge into the local chat
 * tables, and relays the resulting state changes. ParseBridgeParties and SyncConversationInfo
 * match each remote conversation to a local one by cnv_gid or by its normalized party string, then
 * create it or reconcile identifiers through CheckAndUpdate. SyncChatOnBridge walks the bridge's
 * messages: it updates delivery, read and emoji state for messages already stored, and inserts new
 * ones. It returns the conversation gids it could not resolve, so the caller can fetch those
 * conversations and sync them. SendChatPush builds and sends a mobile push for a single chat
 * message, dropping most errors after logging them.
 */
using LoggerNet;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using Npgsql;
using ProtoBuf;
using DateTime = System.DateTime;

namespace MyPhoneServer.Common;

internal static partial class ChatManager
{
   /// <summary>
   /// Does nothing when parties is null or empty. Each participant is tried first by cnv_gid and
   /// then by its converted party string, and only an unmatched one is inserted as a new
   /// conversation with its members.
   /// </summary>
   internal static async Task ParseBridgeParties(string BridgeNumber, ResponseMyChatParties? parties)
   {
      Log.LogTrace("Bridge {BridgeNumber}. ParseBridgeParties()", BridgeNumber);
      if (parties is not null && parties.Participants.Count > 0)
         await DBUtils.ExecuteActionAsync(async (connDB, token) =>
         {
            foreach (var cnv in parties.Participants)
            {
               // A non-zero id means a local conversation already carries this gid, so only its
               // identifiers are reconciled.
               var (idCnv, _) = await ConversationIdFromGidAsync(connDB, cnv.CnvGid, false, token);
               if (idCnv != 0)
               {
                  await CheckAndUpdate(connDB, cnv, idCnv, BridgeNumber, token);
                  continue;
               }

               // The fallback lookup uses the party string rebuilt relative to this bridge, which
               // can match a conversation stored before it got a cnv_gid.
               var pnew = ConvertParty(cnv.Party, BridgeNumber);
               (idCnv, _) = await ConversationIdFromPartyAsync(connDB, pnew, token);
               if (idCnv != 0)
               {
                  await CheckAndUpdate(connDB, cnv, idCnv, BridgeNumber, token);
                  continue;
               }

               // The conversation row and all its member rows are inserted in one transaction, so
               // a failure does not leave a conversation without members.
               using var tr = connDB.BeginTransaction();
               using (var dbCommand = new NpgsqlCommand("insert into chat_conversation (party, is_external, queue_no, public_name, cnv_gid) values (:party, :external, :queue, :publicname, :cnv_gid) returning id;", connDB, tr))
               {
                  dbCommand.Parameters.Add(new NpgsqlParameter<string>("party", pnew));
                  dbCommand.Parameters.Add(new NpgsqlParameter<bool>("external", cnv.IsExternal.GetValueOrDefault()));
                  dbCommand.Parameters.Add(new NpgsqlParameter<string>("publicname", cnv.PublicName ?? ""));
                  dbCommand.Parameters.Add(new NpgsqlParameter<string>("cnv_gid", cnv.CnvGid));
                  dbCommand.Parameters.Add(new NpgsqlParameter("queue", cnv.QueueNo));
                  // The returned id is needed as the foreign key for every member row below; a
                  // null result throws and leaves the transaction uncommitted.
                  idCnv = (int?)await dbCommand.ExecuteScalarAsync(token) ?? throw new InvalidOperationException();
                  Log.LogDebug("idCnv returned {Id}", idCnv);
               }

               // Prepared once and run once per recipient; the placeholder values added below only
               // fix each parameter's name and type before the loop assigns the real values.
               using (var dbCommand = new NpgsqlCommand("insert into chat_conversation_member (fkid_conversation, participant_no, participant_pbx, participant_name, participant_email,participant_phone,participant_ip,conversation_name,user_data,type,is_whisperer,moderator,member_gid) values (:idcnv, :ext, :pbx, :name, :email, :phone, :ip, :privatename, :user_data, :type, :whisperer,:moderator,:member_gid) returning id;", connDB, tr))
               {
                  dbCommand.Parameters.Add(new NpgsqlParameter<int>("idcnv", idCnv));
                  dbCommand.Parameters.Add(new NpgsqlParameter<string>("ext", ""));
                  dbCommand.Parameters.Add(new NpgsqlParameter<string>("pbx", ""));
                  dbCommand.Parameters.Add(new NpgsqlParameter<string>("name", ""));
                  dbCommand.Parameters.Add(new NpgsqlParameter<string>("email", ""));
                  dbCommand.Parameters.Add(new NpgsqlParameter<string>("phone", ""));
                  dbCommand.Parameters.Add(new NpgsqlParameter<string>("ip", ""));
                  dbCommand.Parameters.Add(new NpgsqlParameter<string>("privatename", ""));
                  dbCommand.Parameters.Add(new NpgsqlParameter<string>("user_data", ""));
                  dbCommand.Parameters.Add(new NpgsqlParameter<string>("member_gid", ""));
                  dbCommand.Parameters.Add(new NpgsqlParameter<int>("type", 0));
                  dbCommand.Parameters.Add(new NpgsqlParameter<bool>("whisperer", false));
                  dbCommand.Parameters.Add(new NpgsqlParameter<bool>("moderator", false));
                  await dbCommand.PrepareAsync(token);
                  foreach (var recp in cnv.Recipients)
                  {
                     dbCommand.Parameters["ext"].Value = recp.Recipient.ExtNumber ?? "";
                     dbCommand.Parameters["pbx"].Value = recp.Recipient.BridgeNumber ?? "";
                     dbCommand.Parameters["name"].Value = recp.Recipient.Name ?? "";
                     dbCommand.Parameters["email"].Value = recp.Recipient.Email ?? "";
                     dbCommand.Parameters["phone"].Value = recp.Recipient.PhoneNumber ?? "";
                     dbCommand.Parameters["ip"].Value = recp.Recipient.IpAddress ?? "";
                     // The private conversation name is always stored empty for imported members.
                     dbCommand.Parameters["privatename"].Value = "";
                     dbCommand.Parameters["user_data"].Value = recp.Recipient.UserData ?? "";
                     // A missing recipient type is stored as the enum default cast to int.
                     dbCommand.Parameters["type"].Value = (int)recp.Recipient.RecipientType.GetValueOrDefault();
                     dbCommand.Parameters["whisperer"].Value = recp.Recipient.IsQM;
                     dbCommand.Parameters["moderator"].Value = recp.Recipient.IsModerator;
                     dbCommand.Parameters["member_gid"].Value = recp.Recipient.MemberGid;
                     await dbCommand.ExecuteNonQueryAsync(token);
                  }
               }

               await tr.CommitAsync();
            }
         });
   }

   private static async Task CheckAndUpdate(NpgsqlConnection connDB, ChatPartyInfo fromBridge, int myIdCnv, string bridgeNumber, CancellationToken token)
   {
      // The transaction only wraps the read of the local party info and is committed straight
      // away.
      using var tr = connDB.BeginTransaction();
      var myparty = await ChatPartyInfoById(connDB, token, null, myIdCnv, tr: tr);
      await tr.CommitAsync(token);
      // A conversation that cannot be loaded is left untouched.
      if (myparty is null)
         return;

      // check cnv_gid
      if (myparty.CnvGid != fromBridge.CnvGid)
      {
         // The batch runs on a connection from the shared data source rather than on connDB, and
         // it holds the cnv_gid update followed by any member_gid updates.
         using var batch = InjectionVariables.DataSource.CreateBatch();
         var cmd = batch.CreateBatchCommand();
         Log.LogInformation("Updating cnv_gid for {Id}", myIdCnv);
         cmd.CommandText = "update chat_conversation set cnv_gid=$1 where id=$2";
         cmd.Parameters.Add(new NpgsqlParameter { Value = fromBridge.CnvGid! });
         cmd.Parameters.Add(new NpgsqlParameter { Value = myIdCnv });
         batch.BatchCommands.Add(cmd);

         //update member gids
         foreach (var prt in myparty.Recipients)
         {
            // A member whose bridge is this bridge appears local on the remote side, so an empty
            // bridge number is used to match it against the bridge's recipient list.
            var pbx = prt.Recipient.BridgeNumber;
            if (pbx == bridgeNumber)
               pbx = "";
            else
               pbx = (pbx + "@" + bridgeNumber).TrimStart('@');

            // A local member is paired with the bridge's recipient that has the same bridge number
            // and extension; unmatched members keep their current member_gid.
            var other = fromBridge.Recipients.FirstOrDefault(x => x.Recipient.BridgeNumber == pbx && x.Recipient.ExtNumber == prt.Recipient.ExtNumber);
            if (other != null)
            {
               // Only members with a known row id can be updated, because the update is keyed by
               // id.
               if (prt.Recipient.IdRecipient.HasValue)
               {
                  Log.LogInformation("Updating member_gid for {Id}", prt.Recipient.IdRecipient);
                  var cmd2 = batch.CreateBatchCommand();
                  cmd2.CommandText = "update chat_conversation_member set member_gid=$1 where id=$2";
                  cmd2.Parameters.Add(new NpgsqlParameter { Value = other!.Recipient.MemberGid! });
                  cmd2.Parameters.Add(new NpgsqlParameter { Value = prt.Recipient.IdRecipient.Value });
                  batch.BatchCommands.Add(cmd2);
               }
            }
         }

         // The batch runs only when cnv_gid differed, so member gids are never rewritten on their
         // own.
         await batch.ExecuteNonQueryAsync(token);
      }
   }

   /// <summary>
   /// Returns the set of cnv_gids for messages whose conversation is not known locally; those
   /// messages are skipped in this pass.
   /// </summary>
   internal static async Task<HashSet<string>> SyncChatOnBridge(string BridgeNumber, ResponseMyMessages? mm)
   {
      Log.LogTrace("Bridge {BridgeNumber}. SyncChatOnBridge()", BridgeNumber);
      HashSet<string> cnvToSync = [];
      if (mm?.Messages.Count > 0)
      {
         Log.LogTrace("Bridge {BridgeNumber}. SyncChatOnBridge.Messages.Count={Count}", BridgeNumber, mm.Messages.Count);
         await DBUtils.ExecuteActionAsync(async (connDB, token) =>
         {
            foreach (var msg in mm.Messages)
            {
               // Messages without a gid cannot be matched or stored and are ignored.
               if (string.IsNullOrEmpty(msg.MsgGid))
                  continue;
               var partyNew = ConvertParty(msg.PartyNew, BridgeNumber);
               // The conversation must already exist locally under this cnv_gid; conversations are
               // never created from a message.
               var pinfo = await ChatPartyInfoByGid(connDB, msg.CnvGid!, 0, token);
               if (pinfo is null)
               {
                  cnvToSync.Add(msg.CnvGid!);
                  continue;
               }
               int idCnv = pinfo.IdConversation!.Value;

               using var dbCommand = new NpgsqlCommand("select id_message from chat_message where msg_gid=:msg_gid;", connDB);
               dbCommand.Parameters.Add(new NpgsqlParameter<string>("msg_gid", msg.MsgGid));
               // A non-null id_message means the message is already stored, so only per-recipient
               // states are synced and the message is not inserted again.
               if (await dbCommand.ExecuteScalarAsync(token) is var cnt && cnt != null && cnt != DBNull.Value)
               {
                  //update deliveries
                  int idMessage = (int)cnt;
                  foreach (var recp in msg.Recipients)
                  {
                     // Recipients without delivery info are skipped, and so are those that are
                     // neither delivered nor read, because there is nothing new to record.
                     if (recp.Delivery == null || (recp.Delivery == ChatDeliveryStatus.CDS_NotDelivered && recp.IsRead != true))
                        continue;
                     // Looked up before the update so that members belonging to this bridge can be
                     // kept out of the sender notification.
                     var participant = pinfo.Recipients.FirstOrDefault(x => x.Recipient.MemberGid == recp.MemberGid && x.IsRemoved == false); //check old local recipient. need it later
                     // The WHERE clause writes only when emoji, delivery or read state differs,
                     // and returns the member id only in that case. For example, a recipient
                     // already marked delivered and read with the same emoji updates no row, the
                     // scalar is null, and no notification is sent.
                     var sqlToExec = "update chat_participant set emoji=:emoji, delivery_status=:delivery, is_received=:read, time_received=:dtreceived where (emoji<>:emoji or delivery_status<>:delivery or is_received<>:read) and fkid_message=:msgid and fkid_chat_conversation_member=(select id from chat_conversation_member where member_gid=:mem_gid and fkid_conversation=:idcnv) returning fkid_chat_conversation_member;";
                     using (var dbCommand2 = new NpgsqlCommand(sqlToExec, connDB))
                     {
                        dbCommand2.Parameters.Add(new NpgsqlParameter<int>("msgid", idMessage));
                        dbCommand2.Parameters.Add(new NpgsqlParameter<string>("mem_gid", recp.MemberGid!));
                        dbCommand2.Parameters.Add(new NpgsqlParameter<int>("delivery", (int)recp.Delivery.Value));
                        dbCommand2.Parameters.Add(new NpgsqlParameter<bool>("read", recp.IsRead.GetValueOrDefault()));
                        dbCommand2.Parameters.Add(new NpgsqlParameter<string>("emoji", recp.Emoji!));
                        dbCommand2.Parameters.Add(new NpgsqlParameter<DateTime>("dtreceived", DateTime.UtcNow));
                        dbCommand2.Parameters.Add(new NpgsqlParameter<int>("idcnv", idCnv));
                        // The update has already run at this point; for a participant stored under
                        // this bridge number, only the sender notification is skipped.
                        if (await dbCommand2.ExecuteScalarAsync(token) is var idmem && participant?.Recipient.BridgeNumber == BridgeNumber)
                           continue;
                        // A null result means nothing changed or no member matched the gid in this
                        // conversation.
                        if (idmem == null) continue;
                        recp.IdRecipient = (int)idmem;

                        //notify sender!
                        var senderGid = msg.Recipients.FirstOrDefault(x => x.IsSender == true)?.MemberGid ?? "";
                        var stat = new NotificationChatMessageStatus
                        {
                           CnvGid = msg.CnvGid,
                           IdConversation = idCnv,
                           RecipientStatus = recp,
                           SenderGid = senderGid,
                        };
                        stat.MsgGid.Add(msg.MsgGid);
                        stat.IdMessage.Add(idMessage);
                        // A sender on this bridge is notified with an empty bridge number;
                        // otherwise the bridge number routes the notice through this bridge.
                        if (BridgeNumber == msg.SenderBridgeNumber)
                        {
                           await ClientManager.NotifySenderAboutDelivery(senderGid, msg.SenderNumber, "", stat);
                        }
                        else
                        {
                           await ClientManager.NotifySenderAboutDelivery(senderGid, msg.SenderNumber, BridgeNumber, stat);
                        }
                     }
                  }

                  // Existing messages stop here, so the insert path below only handles new gids.
                  continue;
               }

               //process new messages
               ChatFilesManager.ChatFileRunTime? cfrt = null;
               // The attachment is synced before the message is stored so that the message insert
               // can reference it.
               if (msg.File != null)
                  cfrt = await ChatFilesManager.SyncFileFromBridge(BridgeNumber, msg.File, partyNew);
               if (cfrt != null)
                  cfrt.IdConversation = idCnv;

               //create new chatmessage
               var senderNumber = msg.SenderNumber;
               var sendBridge = msg.SenderBridgeNumber;
               // Rewrites the sender relative to this server. With this bridge B1: an empty sender
               // bridge becomes B1; a sender bridge of B1 becomes empty, meaning a local sender; a
               // sender 101 on bridge B2 becomes 101@B2 reached through B1.
               if (string.IsNullOrEmpty(sendBridge))
                  sendBridge = BridgeNumber;
               else if (sendBridge == BridgeNumber)
                  sendBridge = ""; //no need for bridge number
               else
               {
                  senderNumber += "@" + sendBridge;
                  sendBridge = BridgeNumber;
               }

               ChatMessage cmm = new()
               {
                  IdConversation = idCnv,
                  Message = msg.Message,
                  EditedAt = msg.EditedAt,
                  SenderNumber = senderNumber,
                  SenderBridgeNumber = sendBridge,
                  SenderName = msg.SenderName,
                  Time = msg.Time,
                  PartyNew = partyNew,
                  MessageType = msg.MessageType ?? ChatMessageType.CMT_Normal,
                  Param = msg.Param,
                  MsgGid = msg.MsgGid,
                  CnvGid = msg.CnvGid,
               };
               // Only the sender's recipient entry is attached to the new message.
               cmm.Recipients.Add(msg.Recipients.FirstOrDefault(x => x.IsSender.GetValueOrDefault()));

               //insert to db
               var (idMsg, resp, cnvToSend, _) = await SendChatToConversation(connDB, null, token, cmm, null, cfrt);
               // Notifications go out only after a successful insert that yields a conversation.
               if (resp.Success == true && cnvToSend != null)
               {
                  //send notification to other conversation members. there might be personal/forward recipient inserted already. skip them
                  cmm.Id = idMsg;
                  cmm.Recipients.Clear();
                  await ClientManager.SendChatNotifications(cmm, cnvToSend, cfrt, true, [BridgeNumber]);
               }
            }
         });
      }
      else
      {
         // An empty or null message list still returns an empty set.
         Log.LogInformation("Bridge received no messages");
      }

      Log.LogInformation("{Count} coversations should be synchronized", cnvToSync.Count);
      return cnvToSync;
   }

   /// <summary>
   /// Rebuilds the bridge's member list from this server's point of view, finds or creates the
   /// matching conversation, and returns either the creation response or the result of updating it.
   /// </summary>
   internal static async Task<IExtensible?> SyncConversationInfo(ChatPartyInfo cinfo, string bridge)
   {
      int idCnv = 0;
      bool created = false;

      List<ChatRecipientEx> myList = [];
      foreach (var recp in cinfo.Recipients)
      {
         // Members on this bridge become local recipients with no bridge number. Every other
         // member becomes a bridge recipient on this bridge, and its own bridge, if any, is
         // appended to the extension: 300 on B2 becomes 300@B2 behind this bridge.
         if (recp.Recipient.BridgeNumber == bridge)
            myList.Add(new ChatRecipientEx
            {
               CanAddUsers = recp.CanAddUsers,
               CanBeDeleted = recp.CanBeDeleted,
               IsRemoved = recp.IsRemoved,
               IsWhisperer = recp.IsWhisperer,
               Recipient = new ChatRecipient
               {
                  BridgeNumber = "",
                  RecipientType = ChatRecipientType.CRT_Local,
                  Email = recp.Recipient.Email,
                  IpAddress = recp.Recipient.IpAddress,
                  IsModerator = recp.Recipient.IsModerator,
                  ExtNumber = recp.Recipient.ExtNumber,
                  MemberGid = recp.Recipient.MemberGid,
                  Name = recp.Recipient.Name,
                  PhoneNumber = recp.Recipient.PhoneNumber,
                  UserData = recp.Recipient.UserData,
               },
            });
         else
            myList.Add(new ChatRecipientEx
            {
               CanAddUsers = recp.CanAddUsers,
               CanBeDeleted = recp.CanBeDeleted,
               IsRemoved = recp.IsRemoved,
               IsWhisperer = recp.IsWhisperer,
               Recipient = new ChatRecipient
               {
                  BridgeNumber = bridge,
                  RecipientType = ChatRecipientType.CRT_brivoliaBridge,
                  Email = recp.Recipient.Email,
                  IpAddress = recp.Recipient.IpAddress,
                  IsModerator = recp.Recipient.IsModerator,
                  ExtNumber = string.IsNullOrEmpty(recp.Recipient.BridgeNumber) ? recp.Recipient.ExtNumber! : recp.Recipient.ExtNumber + "@" + recp.Recipient.BridgeNumber,
                  MemberGid = recp.Recipient.MemberGid,
                  Name = recp.Recipient.Name,
                  PhoneNumber = recp.Recipient.PhoneNumber,
                  UserData = recp.Recipient.UserData,
               },
            });
      }

      Log.LogInformation("SyncConversationInfo from {Value}", bridge);
      // The party key joins the sorted "ext" or "ext@bridge" entries of active members and
      // whisperers with ':'. For example, local 100 and remote 200 via B1 give "100:200@B1", so
      // the same membership yields the same key whatever order the members arrive in.
      var partyNew = string.Join(':', myList.Where(x => x.IsRemoved!.GetValueOrDefault() == false || x.IsWhisperer!.GetValueOrDefault()).Select(x => string.IsNullOrEmpty(x.Recipient.BridgeNumber) ? x.Recipient.ExtNumber : x.Recipient.ExtNumber + "@" + x.Recipient.BridgeNumber).OrderBy(x => x));
      ResponseAcknowledge? resp = null;

      string? cnvGid = null;
      await DBUtils.ExecuteActionAsync(async (connDB, token) =>
      {
         (idCnv, cnvGid, resp, created) = await ConversationIdFromPartyTask(connDB, null, partyNew, cinfo.PublicName, "", cinfo.CnvGid, true, null, myList, true, token);
         // A newly created conversation already carries the bridge's data, so no reconciliation is
         // done.
         if (created) //if created need to refresh
            return;

         // A null cnv_gid from the lookup means the existing conversation needs its gids
         // reconciled with the bridge.
         if (cnvGid is null) //means we need to update cnv_gid
            await CheckAndUpdate(connDB, cinfo, idCnv, bridge, token);
      });
      // Returns the creation response directly when a conversation was just created.
      if (created && resp != null) //no need to update. just pass this response
         return resp;

      // Otherwise the existing conversation is updated with the bridge's public name and the
      // rebuilt member list.
      return await UpdateConversation(null, idCnv, default, cinfo.PublicName, "", myList, null, default);
   }

   private static async Task SendChatPush(ChatRecipient sender, string fromName, string message, string toNumber, int idCnv, int idMsg, ChatMessageType cmt, ChatFilesManager.ChatFileRunTime? file)
   {
      // A taken message is removed right away, so no push is sent for it.
      if (cmt == ChatMessageType.CMT_Taken)
      {
         return; //no need to sent push on message taken, because message will be removed imidiately
      }

      // A message with no text and no file is not pushed.
      if (string.IsNullOrEmpty(message) && file is null)
      {
         return; //status messages which are not forwarded are not sent
      }

      // Pushes stop once the license expiry date has passed; with no expiry date set, they
      // continue.
      if (License.ExpiryDate is { } TailDate && TailDate < DateTimeOffset.Now)
      {
         return;
      }

      try
      {
         Log.LogTrace("Sending chat PUSH from {Sender} to {ToNumber}", sender, toNumber);

         // A target number with no DN gets no push.
         using var dnTo = SOLLAVEX.Configuration.PhoneSystem.Root.GetDNByNumber(toNumber);
         if (dnTo == null)
            return;

         // When the sender matches a contact visible to the target DN, the contact's display name
         // replaces fromName.
         var contactSender = ContactByRecipient(sender, dnTo.ID);
         if (contactSender != null)
            fromName = contactSender.GetDisplayName(ClientManager.PhonebookLastFirst);

         // The default sender address is ext@bridge. Anonymous senders use their email, and
         // external or bridge-less senders use their email, then an empty value when only an
         // uncontacted name is known, then the bare extension.
         var msgFrom = sender.ExtNumber + "@" + sender.BridgeNumber;
         if (sender.RecipientType.GetValueOrDefault() == ChatRecipientType.CRT_Anonymous)
         {
            msgFrom = sender.Email!;
            if (string.IsNullOrEmpty(fromName))
               fromName = "anonymous";
         }
         else if (sender.RecipientType.GetValueOrDefault() == ChatRecipientType.CRT_External || string.IsNullOrEmpty(sender.BridgeNumber))
         {
            if (!string.IsNullOrEmpty(sender.Email))
               msgFrom = sender.Email;
            else if (!string.IsNullOrEmpty(fromName) && contactSender == null)
               msgFrom = "";
            else
               msgFrom = sender.ExtNumber!;
         }

         // The lazy values are handed to the push message builder together with the conversation
         // id, message id and message type.
         var unreadMessages = new Lazy<object>(() => toNumber);

         _BRIVOLIA.Push.ChatPushMessage pmsg = new(unreadMessages, new(() => (uint)idCnv), new(() => (uint)idMsg), new(() => (uint)cmt))
         {
            ExtNumber = toNumber,
            Message = message,
            FromNumber = msgFrom,
            FromName = fromName ?? "unknown",
            IdCnv = idCnv,
            ImageUrl = contactSender?.ContactImage,
            IdMessage = cmt == ChatMessageType.CMT_Normal ? idMsg : 0,
            PhonebookLastFirst = ClientManager.PhonebookLastFirst,
            ChatMessageType = (int)cmt,
         };

         // in case we've got a preview and it's not completed yet, wait for it to complete, otherwise send as usual
         if (file is not null)
         {
            // This blocks the calling thread until the file's preview processing signals, so that
            // the preview link is set only once the preview exists.
            file.WaitForPreview.WaitOne();
            // The preview URL is the file link with ".preview" appended, and it is set only when
            // the file has a preview.
            pmsg.PreviewUrl = file.HasPreview ? file.GetChatFileFor(null).FileLink + ".preview" : null;
            pmsg.FileType = (int)file.FileType;
            pmsg.FileSize = file.Size;
            pmsg.DurationMs = file.DurationMs;
         }

         await InjectionVariables.PushTransport.SendChatPush(pmsg);
      }
      catch (Exception ex) { Log.LogException(ex); }
   }
}
