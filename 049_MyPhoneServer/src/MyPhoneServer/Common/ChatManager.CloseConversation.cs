/*
 * Looks up, closes and refreshes chat conversations stored in PostgreSQL, then pushes protobuf
 * notifications to logged-in clients, the gateway service and queue monitors. Most methods run
 * their queries inside DBUtils.ExecuteActionAsync lambdas and copy the results into captured
 * locals. Messages and notifications go out only after that database work has finished. Every
 * close goes through the id-based CloseExternalConversation, which the member-gid overload and
 * OnQueueDeleted both call, and which can enlist a queue monitor through AddQmAsParticipant before
 * marking the conversation finished. A channel queues extensions to remove: PutRemovingExt writes
 * to it, and StartRemoveExtAsync drains it until StopRemoveExtAsync completes the writer or the
 * token is cancelled.
 */
using LoggerNet;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using Npgsql;
using ProtoBuf;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using SOLLAVEX.Configuration;

namespace MyPhoneServer.Common
{
  internal static partial class ChatManager
  {
    /// <summary>
    /// Finds an unfinished conversation that has a non-removed member of the given type whose
    /// number and pbx match party, which is split as "number@pbx". Only the first row read is used.
    /// It returns (0, null) both when nothing matches and on any failure.
    /// </summary>
    internal static async Task<(int, string?)> ConversationIdForProvider(NpgsqlConnection connDB, string party, int clientType, bool endwith)
    {
      string sql = endwith
        ? @"select chat_conversation.id, cnv_gid
from chat_conversation
inner join chat_conversation_member on (fkid_conversation = chat_conversation.id and not is_removed and type = $3)
inner join chat_results on (chat_results.fkid_conversation = chat_conversation.id)
where not is_finished and chat_conversation_member.participant_no~$1 and chat_conversation_member.participant_pbx=$2;"
        : @"select chat_conversation.id, cnv_gid
from chat_conversation
inner join chat_conversation_member on (fkid_conversation = chat_conversation.id and not is_removed and type = $3)
inner join chat_results on (chat_results.fkid_conversation = chat_conversation.id)
where not is_finished and chat_conversation_member.participant_no=$1 and chat_conversation_member.participant_pbx=$2;";

      CancellationToken token = CancellationToken.None;

      try
      {
        // A party with no '@' yields a single element, so tmpArr[1] throws; the catch below turns
        // that into the (0, null) result.
        var tmpArr = party.Split('@', StringSplitOptions.RemoveEmptyEntries);
        // With endwith, the number becomes a regex anchored at its end for the ~ operator. For
        // example "1234@pbx1" gives "1234$", which matches a stored participant_no such as
        // "+441234" as well as "1234".
        string tmp0 = endwith ? Regex.Escape(tmpArr[0]) + "$" : tmpArr[0];
        using NpgsqlCommand dbCommand = new(sql, connDB);
        // The parameters are positional, so they must be added in the order $1 number, $2 pbx, $3
        // member type.
        dbCommand.Parameters.Add(new NpgsqlParameter { Value = tmp0 });
        dbCommand.Parameters.Add(new NpgsqlParameter { Value = tmpArr[1] });
        dbCommand.Parameters.Add(new NpgsqlParameter { Value = clientType });
        await dbCommand.PrepareAsync(token);
        using NpgsqlDataReader reader = await dbCommand.ExecuteReaderAsync(token);

        if (await reader.ReadAsync(token))
        {
          object id = reader["id"];
          if (id == DBNull.Value)
          {
            Log.LogDebug("ConversationIdForProvider returns id=0, gid=null");
            return (0, null);
          }

          string? gid = reader["cnv_gid"] as string;

          Log.LogDebug("ConversationIdForProvider returns id={Id}, gid={Gid}", (int)id, gid);
          return ((int)id, gid);
        }
      }
      catch (Exception e)
      {
        Log.LogException(e, "ConversationIdForProvider");
      }

      Log.LogDebug("ConversationIdForProvider returns id=0, gid=null");
      return (0, null);
    }

    /// <summary>
    /// Closes every unfinished, not yet taken conversation of the deleted queue that has a member
    /// of type 2, using the NotAvailable reason.
    /// </summary>
    internal static async Task OnQueueDeleted(string num)
    {
      // The join with members can return one conversation several times, so the set keeps each id
      // once.
      HashSet<int> cnvs = new();
      await DBUtils.ExecuteActionAsync(async (connDB, token) =>
      {
        try
        {
          using NpgsqlCommand dbCommand = new(
@"select chat_conversation.id from chat_results
join chat_conversation on chat_conversation.id=chat_results.fkid_conversation
join chat_conversation_member on chat_conversation_member.fkid_conversation =chat_results.fkid_conversation
where not is_finished and queue_no = $1 and type = 2 and taken_by_member_id is null;",
connDB);
          dbCommand.Parameters.Add(new NpgsqlParameter { Value = num });

          await dbCommand.PrepareAsync(token);
          using NpgsqlDataReader reader = await dbCommand.ExecuteReaderAsync(token);
          while (await reader.ReadAsync(token))
          {
            int idCnv = (int)reader["id"];
            cnvs.Add(idCnv);
          }
        }
        catch (Exception e)
        {
          Log.LogException(e, "OnQueueDeleted");
        }
      });

      // Closing happens after the query's database action has returned, and each close runs its
      // own action. If the query fails part-way, only the ids already read are closed.
      foreach (int idCnv in cnvs)
      {
        await CloseExternalConversation(idCnv, ExternalChatCloseReason.ECCR_NotAvailable, "Queue has been deleted",
          ChatMessageType.CMT_Closed, default);
      }
    }

    /// <summary>
    /// Finds the non-removed type 3 member with this gid and closes its conversation as a blocked
    /// anonymous chat. The second element is that member's participant_no, and it is returned even
    /// when nothing was closed.
    /// </summary>
    internal static async Task<( bool, string? )> CloseExternalConversation(string memberGid, ExternalChatCloseReason reason, IClient? client, CancellationToken token)
    {
      string? participant_ip = null;
      int idCnv = 0;
      int cur_reason = 0;
      bool cur_finished = false;
      string? queueNo = null;
      bool OK = false;

      bool result = await DBUtils.ExecuteActionAsync(async (connDB, token) =>
      {
        using (var dbCommand = new NpgsqlCommand(
@"select member_gid,chat_conversation_member.participant_no as participant_ip, is_finished, queue_no, chat_conversation.id, close_reason from chat_conversation
inner join chat_results on (chat_results.fkid_conversation=id)
inner join chat_conversation_member on (chat_conversation_member.fkid_conversation=id and is_removed=false)
where type = 3 and member_gid=$1;", connDB))
        {
          dbCommand.Parameters.Add(new NpgsqlParameter { Value = memberGid });
          await dbCommand.PrepareAsync(token);
          using var reader = await dbCommand.ExecuteReaderAsync(token);

          // If no row matches, OK stays false and cur_finished stays false, so the method returns
          // (false, null) without trying to close.
          if (await reader.ReadAsync(token))
          {
            participant_ip = reader["participant_ip"] as string;
            queueNo = reader["queue_no"] as string;
            idCnv = (int)reader["id"];
            cur_finished = (bool)reader["is_finished"];
            cur_reason = (int)reader["close_reason"];
            OK = true;
          }
        }

        // Same reason already recorded means the conversation was already closed this way; a
        // different reason lets the close go ahead and overwrite it.
        if (cur_finished && cur_reason == (int)reason)
        {
          Log.LogInformation("Conversation {Id} is already closed", idCnv);
          return false;
        }

        return OK;
      }, token);

      if (result)
      {
        // The id-based overload repeats the already-closed check itself, so that check still holds
        // if the state changed between the two database actions.
        result = await CloseExternalConversation(idCnv, reason, "Chat session closed - Blocked anonymous user",
          ChatMessageType.CMT_Blocked, token, client);
      }

      return (result, participant_ip);
    }

    /// <summary>
    /// Reads the conversation state, collects its members, checks the caller's right to close,
    /// marks chat_results finished, and only then sends the close message, notifications and
    /// disconnects. Returns false if the conversation was already closed with this reason, if the
    /// caller is refused, or on any database error.
    /// </summary>
    internal static async Task<bool> CloseExternalConversation(int idCnv, ExternalChatCloseReason reason,
      string? closeMessage, ChatMessageType msgType, CancellationToken token = default, IClient? client = null)
    {
      HashSet<string> toNotify = new();
      bool notifyGateway = false;
      List<IClient>? anoClients = null;
      string? queueNumber = null;
      // If no chat_results row is found these defaults remain, so the close is skipped only when
      // (int)reason equals 0.
      bool cur_finished = true;
      int cur_reason = 0;
      int? idGateway = null;
      bool result = await DBUtils.ExecuteActionAsync(async (connDB, token) =>
      {
        try
        {
          using (var dbCommand = new NpgsqlCommand(
"select is_finished, queue_no, close_reason from chat_conversation\r\ninner join chat_results on (chat_results.fkid_conversation=id)\r\nwhere id=$1;", connDB))
          {
            dbCommand.Parameters.Add(new NpgsqlParameter { Value = idCnv });
            await dbCommand.PrepareAsync(token);
            using var reader = await dbCommand.ExecuteReaderAsync(token);

            if (await reader.ReadAsync(token))
            {
              queueNumber = reader["queue_no"] as string;
              cur_finished = (bool)reader["is_finished"];
              cur_reason = (int)reader["close_reason"];
            }
          }

          if (cur_finished && cur_reason == (int)reason)
          {
            Log.LogInformation("Conversation {Id} is already closed", idCnv);
            return false;
          }

          // Removed members are skipped unless they are whisperers, which keeps in the queue
          // monitors that AddQmAsParticipant inserts with is_removed and is_whisperer both true.
          using (var dbCommand = new NpgsqlCommand("select id, participant_no, participant_pbx, type from chat_conversation_member where fkid_conversation=$1 and (is_removed=false or is_whisperer);", connDB))
          {
            dbCommand.Parameters.Add(new NpgsqlParameter { Value = idCnv });

            await dbCommand.PrepareAsync(token);
            using var reader = await dbCommand.ExecuteReaderAsync(token);

            while (await reader.ReadAsync(token))
            {
              string? participant_no = reader["participant_no"] as string;
              object participant_pbx = reader["participant_pbx"];
              int idMember = (int)reader["id"];
              ChatRecipientType mtype = (ChatRecipientType)(int)reader["type"];
              if (mtype == ChatRecipientType.CRT_Local)
              {
                if (participant_no != null)
                  toNotify.Add(participant_no);
              }
              else if (mtype == ChatRecipientType.CRT_Anonymous)
              {
                // participant_no of an anonymous member is used as a token to find that visitor's
                // live clients, which later receive the close message and are disconnected.
                anoClients = ClientManager.GetClientsByToken(participant_no, idCnv);
              }
              else if (mtype == ChatRecipientType.CRT_External)
              {
                // The external member's id is kept and passed to SendChatToConversation as the
                // gateway id.
                idGateway = idMember;
                notifyGateway = true;
              }
            }
          }

          // An extension user may close only if they are a local member, or if they monitor the
          // conversation's queue. A monitor who is not yet a member is added through
          // AddQmAsParticipant before the update.
          if (client?.Session is IMyPhoneSession sess
            && sess.ClientType == ClientTypes.Extension
            && client.UserID != null)
          {
            if (!toNotify.Contains(client.UserID))
            {
              if (queueNumber == null || !QueueChatMonitoring.IsClientMonitoring(queueNumber, client))
                return false;
            }

            var (ok, _) = await AddQmAsParticipant(idCnv, client, queueNumber, toNotify, connDB, token);
            if (!ok)
              return false;
          }

          // The finishing update comes last, so every earlier return false leaves the conversation
          // open and sends nothing.
          using (var dbCommand = new NpgsqlCommand("update chat_results set is_finished=true, close_reason=$2, closed_at=now() where fkid_conversation=$1;", connDB))
          {
            dbCommand.Parameters.Add(new NpgsqlParameter { Value = idCnv });
            dbCommand.Parameters.Add(new NpgsqlParameter { Value = (int)reason });
            await dbCommand.PrepareAsync(token);
            await DBUtils.ExecuteCommandAsync(dbCommand, token);
          }
        }
        catch (Exception e)
        {
          Log.LogException(e, "CloseExternalConversation");
          return false;
        }

        return true;
      }, token);
      
      // All notifications depend on the database work having succeeded.
      if (result)
      {
        if (closeMessage is not null)
        {
          // When a client is given, the close message is posted once through it. Otherwise each
          // anonymous client posts it.
          if (client != null)
          {
            await SendChatToConversation(closeMessage, null, idCnv, client,
              false, msgType, null, null, token, idSender: idGateway);
          }
          else if (anoClients != null)
          {
            foreach (IClient cln in anoClients)
            {
              await SendChatToConversation(closeMessage, null, idCnv, cln, false, msgType, null, null, token);
            }
          }
        }

        AnonymousSessionClosed confl = new()
        {
          IdConversation = idCnv,
          CloseReason = reason
        };
        // The payload is serialized once and reused for the local members, the gateway and queue
        // monitors.
        byte[] dataAux = ClientManager.serializer.Serialize(confl);

        // This notification is not awaited, so sending continues in the background.
        ClientManager.FindLoggedInClientsOf(toNotify).NotifyClientsAsync(confl, dataAux);
        if (notifyGateway)
          ClientManager.NotifyClient(ClientManager._gatewayService, confl, dataAux);

        if (anoClients != null)
        {
          foreach (IClient cln in anoClients)
          {
            // Each anonymous session is tagged with the reason and a CLOSED flag before its client
            // is disconnected. Clients without a session are left connected.
            var sess = cln.Session;
            if (sess != null)
            {
              sess["CloseReason"] = reason;
              sess["CLOSED"] = true;
              cln.Disconnect();
            }
          }
        }

        if (!String.IsNullOrEmpty(queueNumber))
        {
          QueueChatMonitoring.SendCoversationClosed(queueNumber, confl);
        }

        // Only a close by a client with the IsHandled reason also records the finished state
        // through UpdateConversation.
        if (client != null && reason == ExternalChatCloseReason.ECCR_IsHandled)
          await UpdateConversation(client, idCnv, isArchived: true, null, null, null, null, token);

        PhoneSystem.Root.NotifyParameterUpdate("CHAT_CONVERSATION_CLOSED", null);
      }

      return result;
    }
    
    /// <summary>
    /// Returns (false, null) when the client has no user id or does not monitor the queue. Returns
    /// (true, null) when there is no queue or the client is already a local member, because nothing
    /// needs adding. Otherwise it inserts the client as a removed, whispering moderator, refreshes
    /// every logged-in local member's view and the queue monitors' view, and returns the new
    /// recipient.
    /// </summary>
    internal static async Task<(bool isM, ChatRecipient? recipient)> AddQmAsParticipant(int idCnv, IClient client,
      string? queueNumber, IEnumerable<string> toNotify, NpgsqlConnection connDB, CancellationToken token)
    {
      if (client.UserID == null)
        return (false, null);

      if (!String.IsNullOrEmpty(queueNumber) && !toNotify.Contains(client.UserID))
      {
        bool _isQM = QueueChatMonitoring.IsClientMonitoring(queueNumber, client);
        if (!_isQM)
          return (false, null);

        // If the extension is not found, the name stays empty and the row is still inserted.
        string senderName = "";
        int idmember = 0;
        ObjectModel.InvokeOnDNType<Extension>(client.UserID, ext =>
        {
          if (ext is not null)
            senderName = ClientManager.GetExtName(ext);
        });

        Guid g = Guid.NewGuid();
        // The "N" format gives 32 hex digits with no hyphens.
        string gid = g.ToString("N");
        using (var dbCommand = new NpgsqlCommand(
@"insert into chat_conversation_member (fkid_conversation, participant_no, group_no, participant_pbx, participant_name, participant_email,participant_phone,participant_ip,conversation_name,is_removed,is_whisperer,type,moderator,member_gid) values (:idcnv, :ext, :grpno, '', :name, '', '', '', '',true,true,0,true,:gid) returning id;", connDB))
        {
          dbCommand.Parameters.Add(new NpgsqlParameter<int>("idcnv", idCnv));
          dbCommand.Parameters.Add(new NpgsqlParameter<string>("ext", client.UserID));
          dbCommand.Parameters.Add(new NpgsqlParameter<string>("grpno", queueNumber));
          dbCommand.Parameters.Add(new NpgsqlParameter<string>("name", senderName));
          dbCommand.Parameters.Add(new NpgsqlParameter<string>("gid", gid));
          var o = await dbCommand.ExecuteScalarAsync(token);
          // A null scalar leaves the recipient id at 0.
          idmember = (int)(o ?? 0);
        }

        // Each local member's view is built once, using the DNHash of their first logged-in
        // client, and sent to all of that member's clients.
        foreach (string otherParty in toNotify)
        {
          var cls = ClientManager.FindLoggedInClient(otherParty);
          if (cls.Length > 0)
          {
            IClient? cli = cls.FirstOrDefault();
            var otherPartyInfo = await ChatPartyInfoById(connDB, token, otherParty, idCnv, cli?.DNHash ?? 0, cli);
          
            if (otherPartyInfo != null)
            {
              ResponseConversationInfo nt = new()
              {
                Conversation = otherPartyInfo,
                IsNew = false
              };
              byte[] dataAux = ClientManager.serializer.Serialize(nt);
              cls.NotifyClientsAsync(nt, dataAux);
            }
          }
        }

        var partyInfo = await ChatPartyInfoById(connDB, token, client.UserID, idCnv, 0, client);
        if (partyInfo != null)
        {
          ResponseConversationInfo nt0 = new()
          {
            Conversation = partyInfo,
            IsNew = false
          };
          // queueNumber is non-empty here because of the check that guards this branch.
          await QueueChatMonitoring.SendConversationChanged(queueNumber, nt0);
        }

        ChatRecipient recp = new()
        {
          MemberGid = gid,
          BridgeNumber = "",
          IdRecipient = idmember,
          Name = senderName,
          ExtNumber = client.UserID,
          RecipientType = ChatRecipientType.CRT_Local,
          IsQM = true,
          IsRemoved = true,
          IsModerator = true
        };

        return (true, recp);
      }

      return (true, null);
    }

    /// <summary>
    /// The "not is_answered" filter makes repeated calls no-ops after the first. This does not pass
    /// a cancellation token.
    /// </summary>
    internal static Task SetExternalAnswered(int idCnv)
    {
      return DBUtils.ExecuteActionAsync(async (connDB, token) =>
      {
        using NpgsqlCommand dbCommand = new("update chat_results set is_answered=true where fkid_conversation=$1 and not is_answered", connDB);
        dbCommand.Parameters.Add(new NpgsqlParameter { Value = idCnv });
        await dbCommand.PrepareAsync(token);
        await DBUtils.ExecuteCommandAsync(dbCommand, token);
      });
    }

    /// <summary>
    /// Pushes fresh conversation info to every logged-in local member, and to queue monitors when
    /// the queue is monitored. The caller must be a local member or a monitor of the conversation's
    /// queue. The result stays NoPermission unless every step completes, including when any
    /// database error occurs.
    /// </summary>
    internal static async Task<IExtensible> RefreshConversation(IClient client, int idCnv, CancellationToken token)
    {
      ResponseAcknowledge resp = Acknowledges.NoPermission(null);
      if (client.UserID == null)
        return resp;

      await DBUtils.ExecuteActionAsync(async (connDB, token) =>
      {
        HashSet<string> lst = new();

        bool allowed = false;
        using (var dbCommand = new NpgsqlCommand("select participant_no from chat_conversation_member where fkid_conversation=$1 and is_removed=false and type=0;", connDB))
        {
          dbCommand.Parameters.Add(new NpgsqlParameter { Value = idCnv });

          await dbCommand.PrepareAsync(token);
          using var dr = await dbCommand.ExecuteReaderAsync(token);

          while (await dr.ReadAsync(token))
          {
            // A null number is stored as "" so that the set and the comparison never see null.
            string participant_no = dr["participant_no"] as string ?? "";
            lst.Add(participant_no);
            if (participant_no == client.UserID)
            {
              allowed = true;
            }
          }
        }

        string? qNo;
        using (var dbCommand = new NpgsqlCommand("select queue_no from chat_conversation where id=$1", connDB))
        {
          dbCommand.Parameters.Add(new NpgsqlParameter { Value = idCnv });

          await dbCommand.PrepareAsync(token);
          var o = await dbCommand.ExecuteScalarAsync(token);
          qNo = o as string;
        }

        if (!allowed)
        {
          if (String.IsNullOrEmpty(qNo) || !QueueChatMonitoring.IsClientMonitoring(qNo, client))
            return;
        }

        foreach (string party in lst)
        {
          var cls = ClientManager.FindLoggedInClient(party);
          if (cls.Length > 0)
          {
            IClient cln = cls.First();
            var cnv = await ChatPartyInfoById(connDB, token, party, idCnv, cln.DNHash, cln);
            // Missing info for any member ends the refresh here: later members get nothing and the
            // reply stays NoPermission.
            if (cnv == null)
              return;
            ResponseConversationInfo nt = new()
            {
              Conversation = cnv,
              IsNew = false
            };
            byte[] dataAux = ClientManager.serializer.Serialize(nt);
            cls.NotifyClientsAsync(nt, dataAux);
          }
        }

        if (qNo != null && QueueChatMonitoring.QueueIsMonitored(qNo))
        {
          // Monitors receive the view as seen by the requesting client.
          var cnv = await ChatPartyInfoById(connDB, token, client.UserID, idCnv, client.DNHash, client);
          if (cnv == null)
            return;

          ResponseConversationInfo nt = new()
          {
            Conversation = cnv,
            IsNew = false
          };
          await QueueChatMonitoring.SendConversationChanged(qNo, nt);
        }
        
        resp = Acknowledges.Success(null);
      }, token);

      return resp;
    }

    /// <summary>
    /// True only when the conversation has no message at all. If the database action fails, the
    /// result stays false.
    /// </summary>
    internal static async Task<bool> IsEmptyConversation(int idCnv)
    {
      bool empty = false;
      await DBUtils.ExecuteActionAsync(async (c, t) =>
      {
        using NpgsqlCommand dbCommand = new("select id_message from chat_message where fkid_chat_conversation = $1 limit 1", c);
        dbCommand.Parameters.Add(new NpgsqlParameter { Value = idCnv });
        await dbCommand.PrepareAsync(t);
        if (await dbCommand.ExecuteScalarAsync(t) is null)
          empty = true;
      });
      return empty;
    }

    internal static bool PutRemovingExt(RemovingExt data)
    {
      // Returns false once StopRemoveExtAsync has completed the writer.
      return _channelForRemove.Writer.TryWrite(data);
    }

    internal static void StopRemoveExtAsync()
    {
      // Completing the writer lets the reader loop finish the items already queued and then exit.
      _channelForRemove.Writer.Complete();
    }

    internal static async Task StartRemoveExtAsync(CancellationToken stoppingToken)
    {
      Log.LogInformation("Removing task started");
      try
      {
        // WaitToReadAsync returns false once the writer is complete and the queue is empty.
        // Cancellation throws instead, and the outer empty catch absorbs that exception.
        while (await _channelForRemove.Reader.WaitToReadAsync(stoppingToken))
        {
          while (_channelForRemove.Reader.TryRead(out RemovingExt? data))
          {
            try
            {
              // Items are processed one at a time; a failure is logged and the loop moves on to
              // the next queued extension.
              await RemoveFromAllChats(data.extNumber, data.extName);
            }
            catch (Exception e)
            {
              Log.LogError(e, "Unknown error");
            }
          }
        }
      }
      catch { }
      Log.LogInformation("Removing task exited");
    }
  }
}
