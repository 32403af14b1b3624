/*
 * Removes a deleted extension from every open conversation it belongs to. RemoveFromAllChats first
 * reads, in one query, each live local membership of the extension along with the chat's finished
 * flag and its count of remaining members, then handles each conversation in turn. An external
 * chat that the extension holds alone is closed. For other chats with more members left, a
 * participant-removed message goes out to logged-in clients, the queue monitor and linked bridges,
 * and the membership row is marked removed while the conversation's party string is rebuilt. Any
 * exception ends the whole pass and is only logged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Unicode;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using GenericUtilsNet;
using LoggerNet;
using SOLLAVEX.Configuration;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using MyPhoneServer.Bridges;
using Npgsql;
using NpgsqlTypes;
using System.Threading.Channels;
using System.Xml.Linq;

#pragma warning disable CA1416

namespace MyPhoneServer.Common;

static partial class ChatManager
{
    private static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.ChatManager");
    private static readonly SemaphoreSlim                _userDataSync     = new(1);

    private static readonly HashSet<int>                 _takenConversions = [];

    /// <summary>
    /// Unbounded queue of extensions to remove; SingleReader set to false lets more than one
    /// consumer read from it.
    /// </summary>
    private static readonly Channel<RemovingExt> _channelForRemove = Channel.CreateUnbounded<RemovingExt>(new() {SingleReader = false});

    internal static readonly ChatCreateProcessor ChatCreateProcessor = new();

        
    /// <summary>
    /// Number and display name of an extension queued for removal.
    /// </summary>
    internal record RemovingExt(string extNumber, string extName);

    /// <summary>
    /// Delete extension from all chats
    /// </summary>
    internal static async Task RemoveFromAllChats(string extNumber, string extName)
    {
        // An exception from the query or from any single conversation is logged below and skips
        // every conversation not yet handled; the caller never sees it.
        try
        {
            // One tuple per membership row. IsFinished is null when the chat has no result row or
            // a null flag, and false otherwise.
            var cnvList = new List<(int IdMember, int IdCnv, string CnvGId, string Queue, long ParticipantCount, bool? IsFinished)> ();
            await DBUtils.ExecuteActionAsync(async (NpgsqlConnection connDB, CancellationToken token) =>
            {
                // notclosed picks the extension's non-removed memberships of type 0 together with
                // the conversation's is_finished flag. localmemcnt counts non-removed members of
                // type 0 or 1 per conversation. Only chats whose flag is null or false are kept,
                // each with its member count; for example, a chat holding 101, 102 and the deleted
                // 105 gives memcnt 3.
                using var dbCommand = new NpgsqlCommand("with notclosed as \r\n" +
                                                  "(select chat_conversation_member.id, fkid_conversation, cnv_gid,\r\n" +
                                                    " (select is_finished from chat_results where chat_conversation_member.fkid_conversation=chat_results.fkid_conversation) as finstate,\r\n" +
                                                    " queue_no\r\n" +
                                                  "from chat_conversation_member\r\n" +
                                                  "join chat_conversation on chat_conversation.id = fkid_conversation\r\n" +
                                                  "where participant_no = $1 and is_removed=false and type=0),\r\n" +
                                                  "localmemcnt as\r\n" +
                                                  "(select fkid_conversation, count(id) as memcnt\r\n" +
                                                  "from chat_conversation_member \r\n" +
                                                  " where is_removed=false and (type=0 OR type=1)\r\n" +
                                                  " group by fkid_conversation\r\n" +
                                                  ")\r\n" +
                                                  "select notclosed.*, localmemcnt.memcnt\r\n" +
                                                  "from notclosed\r\n" +
                                                  "join localmemcnt on notclosed.fkid_conversation=localmemcnt.fkid_conversation\r\n" +
                                                  "where finstate is null or finstate = false;", connDB);
                // Binds $1 positionally to the extension number.
                dbCommand.Parameters.Add(new NpgsqlParameter<string>
                {
                    Value = extNumber
                });
                await dbCommand.PrepareAsync(token);
                using var reader = await dbCommand.ExecuteReaderAsync(token);
                // All rows are buffered into cnvList inside the callback. The per-conversation
                // work, which sends messages and runs its own queries, therefore starts only after
                // this reader is done.
                while (await reader.ReadAsync(token))
                {
                    var id = (int)reader["id"];
                    var pcid = (int)reader["fkid_conversation"];
                    var pcnt = (long)reader["memcnt"];
                    var queue = reader["queue_no"] as string;
                    var cnvgid = reader["cnv_gid"] as string;
                    // Any non-null flag here can only be false, because the query filtered out
                    // true.
                    var isfinstate = reader["finstate"] != DBNull.Value
                        ? (bool?)false
                        : default;
                    cnvList.Add((id, pcid, cnvgid, queue, pcnt, isfinstate));
                }
            });
            foreach (var (idMember, idCnv, cnvGid, queue, participantCount, isFinished) in cnvList)
            {
                // Both sets stay empty unless the notification path below succeeds, and while they
                // are empty the bridge and client refresh at the end does nothing.
                var updateLocalExts = new HashSet<string>();
                var removedBridges  = new HashSet<string>();

                // A chat with a false finished flag and a single counted member is an external
                // chat handled by this extension alone, so it is closed rather than edited. A
                // false flag with more members is handled by the second branch.
                if (isFinished is false && participantCount == 1)
                    await CloseExternalConversation(idCnv, ExternalChatCloseReason.ECCR_NotAvailable, "Agent has been deleted", ChatMessageType.CMT_Closed);
                else if (isFinished != true)
                {
                    // With only the deleted member left, no message is sent, but the membership is
                    // still marked removed below.
                    if (participantCount > 1)
                    {
                        var chatMessage = new ChatMessage
                        {
                            IdConversation     = idCnv,
                            CnvGid             = cnvGid,
                            Message            = $"Extension {extNumber} has been deleted from the system",
                            SenderNumber       = extNumber,
                            SenderBridgeNumber = "",
                            SenderName         = "",
                            MessageType        = ChatMessageType.CMT_ParticipantRemoved,

                            Param = $"{extName} {extNumber}",
                            MsgGid = Guid.NewGuid().ToString("N")
                        };
                        // The deleted member is listed as the sending recipient of the removal
                        // notice.
                        chatMessage.Recipients.Add(new()
                        {
                            IdRecipient = idMember, 
                            IsSender    = true
                        });
                        var (idMsg, resp, recps, _) = await SendChatToConversation(chatMessage, queue);
                        if (resp.Success == true && recps != null)
                        {
                            chatMessage.Id = idMsg;
                            // PartyNew joins the sorted recipients with ':', writing local ones as
                            // the number and others as number@bridge; for example, 102, 101 and
                            // 300 on bridge 7 give 101:102:300@7.
                            var prtNew = string.Join(':', recps.Select(x => x.Value.RecipientType == ChatRecipientType.CRT_Local ? x.Value.ExtNumber : $"{x.Value.ExtNumber}@{x.Value.BridgeNumber}").OrderBy(x => x));
                            chatMessage.PartyNew = prtNew;
                            if (recps != null)
                            {
                                // Collects every bridge that has a recipient in the chat; each of
                                // these gets the refreshed conversation info later.
                                removedBridges = recps
                                    .Where(x => x.Value.RecipientType == ChatRecipientType.CRT_brivoliaBridge)
                                    .Select(x => x.Value.BridgeNumber)
                                    .ToHashSet();

                                // Anonymous and external recipients are dropped from the
                                // dictionary before it is used for client notifications and for
                                // the local refresh list.
                                foreach (var key in recps.Where(x => x.Value.RecipientType is ChatRecipientType.CRT_Anonymous or ChatRecipientType.CRT_External).Select(x => x.Key).ToArray())
                                    recps.Remove(key);

                                await ClientManager.SendChatNotifications(chatMessage, recps);

                                // Queue chats also inform that queue's monitors.
                                if (queue != null)
                                    await QueueChatMonitoring.SendMessageEvent(queue, chatMessage);

                                // Local recipients other than the deleted member get the updated
                                // conversation info at the end, if they are still present or are
                                // flagged IsQM even when removed.
                                updateLocalExts = recps
                                    .Where(x => x.Value.IdRecipient != idMember && x.Value.RecipientType == ChatRecipientType.CRT_Local && (!x.Value.IsRemoved || x.Value.IsQM))
                                    .Select(x => x.Value.ExtNumber)
                                    .ToHashSet();
                            }
                        }
                    }
                    // Runs whether or not a message was sent. The first command flags the
                    // membership. The second rebuilds party from the remaining members, ordered by
                    // number then site, and writes it only if it differs; for example, 101:102:105
                    // becomes 101:102 after 105 is removed.
                    await DBUtils.ExecuteActionAsync(async (NpgsqlConnection connDB, CancellationToken token) =>
                    {
                        using var batch = new NpgsqlBatch(connDB)
                        {
                            BatchCommands =
                            {
                                new NpgsqlBatchCommand("update chat_conversation_member set is_removed=true where id=$1;"),
                                new NpgsqlBatchCommand("with real as\r\n" +
                                                        "(select party,\r\n" +
                                                        "STRING_AGG(\r\n" +
                                                        "\tcase when chat_conversation_member.participant_pbx = '' then chat_conversation_member.participant_no\r\n" +
                                                        "\telse chat_conversation_member.participant_no || '@' || chat_conversation_member.participant_pbx end, \r\n" +
                                                        "\t':' ORDER BY chat_conversation_member.participant_no, chat_conversation_member.participant_pbx ASC) as real_party\r\n" +
                                                        "from chat_conversation\r\n" +
                                                        "join chat_conversation_member on (fkid_conversation = chat_conversation.id and not is_removed)\r\n" +
                                                        "where chat_conversation.id = $1\r\n" +
                                                        "group by chat_conversation.id)\r\n" +
                                                        "update chat_conversation set party = real_party \r\n" +
                                                        "from real where chat_conversation.id=$1 and real.party <> real_party;")
                            }
                        };
                        // Each batch command has its own $1: the member row id for the first and
                        // the conversation id for the second.
                        batch.BatchCommands[0].Parameters.Add(new()
                        {
                            Value = idMember
                        });
                        batch.BatchCommands[1].Parameters.Add(new()
                        {
                            Value = idCnv
                        });
                        await batch.ExecuteNonQueryAsync(token);
                    });
                }
                if (removedBridges.Count > 0)
                {
                    // The info is fetched once with no extension and a zero hash, and shared by
                    // all bridges.
                    var newRes = await ChatPartyInfoById(null, idCnv, 0);
                    if (newRes != null)
                    {
                        Log.LogDebug("Notify {Bridges} that conversation {Id} is changed to: {Info}", string.Join(',', removedBridges), idCnv, newRes);
                        // The archived flag and private name are cleared before the info is
                        // forwarded to the bridges.
                        newRes.IsArchived = null;
                        newRes.PrivateName = null;
                        var notif2 = new ResponseConversationInfo()
                        {
                            Conversation = newRes, IsNew=false
                        };
                        removedBridges.AsyncParallelForEach(x => new ValueTask(BridgeManager.ForwardToBridges(x, notif2)));
                    }
                }
                foreach (var updExt in updateLocalExts)
                {
                    // Only extensions with a logged-in client are refreshed. The info is built for
                    // that extension using the first client's DNHash and sent to all of its
                    // clients.
                    var cls = ClientManager.FindLoggedInClient(updExt);
                    if (cls.Length == 0) continue;
                    var newRes = await ChatPartyInfoById(updExt, idCnv, cls.First().DNHash);
                    if (newRes != null)
                    {
                        newRes.IsArchived  = null;
                        newRes.PrivateName = null;
                        var cc = new ResponseConversationInfo()
                        {
                            Conversation = newRes, IsNew=false
                        };
                        cls.NotifyClientsAsync(cc);
                    }
                }
            }
        }
        catch (Exception ce)
        {
            Log.LogException(ce);
        }
    }

}
