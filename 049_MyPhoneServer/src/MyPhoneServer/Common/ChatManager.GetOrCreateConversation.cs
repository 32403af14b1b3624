/*
 * Stores chat ratings, reads conversation details from the chat database and finds or creates
 * conversations for the calling client. SaveRating and the two PartyFromConversationId overloads
 * each run a single statement through DBUtils. GetOrCreateConversation first resolves the caller's
 * session into an owner and a party. It then either returns an existing conversation or creates
 * one through ConversationIdFromParty. For a new conversation it sets recipient availability,
 * syncs external participants with the CRM, and notifies bridges and queue monitors.
 * ChatPartyInfoByGid builds a full conversation record from a single joined query, one row per
 * member, and writes back any member_gid values that FillRecipient assigns.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Integration.Crm.Storing;
using LoggerNet;
using Microsoft.Extensions.Logging;
using Npgsql;
using MyPhone.Notifications;
using ProtoBuf;
using SOLLAVEX.Configuration;
using Group = SOLLAVEX.Configuration.Group;
using QueueAgent = SOLLAVEX.Configuration.QueueAgent;

namespace MyPhoneServer.Common;

internal static partial class ChatManager
{
    /// <summary>
    /// Writes the rating and comments into the chat_results row of the conversation. If no row
    /// exists for idCnv, the update matches nothing and no error is raised.
    /// </summary>
    internal static async Task SaveRating(int idCnv, ChatRating rating, CancellationToken token)
    {
        await DBUtils.ExecuteActionAsync(async (connDB, token) =>
        {
            string cmd = "update chat_results set rating=:rating, comments=:comments where fkid_conversation=:idcnv;";
            await using NpgsqlCommand dbCommand = new(cmd, connDB);
            /* Check for rating value*/
            dbCommand.Parameters.Add(new NpgsqlParameter<int>("idcnv", idCnv));
            // A missing rating and a null or empty comment are both stored as SQL NULL, so saving
            // a rating without a comment clears any earlier comment.
            if (rating.Rating != null) {
                dbCommand.Parameters.Add(new NpgsqlParameter<int>("rating", rating.Rating!.Value));
            } else {
                dbCommand.Parameters.Add(new NpgsqlParameter("rating", DBNull.Value));
            }
            if (!string.IsNullOrEmpty(rating.Comments)) {
                dbCommand.Parameters.Add(new NpgsqlParameter<string>("comments", rating.Comments));
            } else {
                dbCommand.Parameters.Add(new NpgsqlParameter("comments", DBNull.Value));
            }
            await dbCommand.PrepareAsync(token);            
            await DBUtils.ExecuteCommandAsync(dbCommand, token);
        }, token);
    }

    /// <summary>
    /// Opens a connection through DBUtils and delegates to the overload below.
    /// </summary>
    internal static Task<(string? party, string? cnvGid)> PartyFromConversationId(int idCnv)
    {
        return DBUtils.ExecuteActionAsync(async (connDB, token) =>
        {
            return await PartyFromConversationId(connDB, idCnv, token);
        });
    }

    /// <summary>
    /// Returns (null, null) when no conversation has this id; either value is also null when its
    /// column is NULL.
    /// </summary>
    internal static async Task<(string? party, string? cnvGid)> PartyFromConversationId(NpgsqlConnection connDB, int idCnv, CancellationToken token)
    {
        string? party = null;
        string? cnvgid = null;
        string cmd = "select party, cnv_gid from chat_conversation where id=$1;";
        await using NpgsqlCommand dbCommand = new(cmd, connDB);
        dbCommand.Parameters.Add(new NpgsqlParameter() { Value = idCnv });
        await dbCommand.PrepareAsync(token);
        await using NpgsqlDataReader reader = await dbCommand.ExecuteReaderAsync(token);
        if (await reader.ReadAsync(token)) {
            party = reader["party"] as string;
            cnvgid = reader["cnv_gid"] as string;
        }
        return (party, cnvgid);
    }

    /// <summary>
    /// Finds the conversation by id when one is given, or by party otherwise, creating it if
    /// needed, and returns either a ResponseConversationInfo or a failure acknowledge.
    /// </summary>
    internal static async Task<IExtensible> GetOrCreateConversation(RequestCreateConversation message, IClient client, ICrmProcessorFactory processorFactory, CancellationToken token)
    {
        try {
            string? owner = client.UserID;
            IMyPhoneSession session = client.Session;
            if (owner == null || session  == null)
            {
                return Acknowledges.OperationFailed();
            }
            switch (session.ClientType)
            {
                // Anonymous web visitors get an owner with "@webrtc" appended. If the session
                // already holds an open conversation id, that id is reused and the chat counter is
                // skipped.
                case ClientTypes.Anonymous: 
                    owner += "@webrtc";
                    // Check open chat
                    if (session["IdConversation"] is int idcnv) {
                        message.IdConversation = idcnv;
                    } else {
                        // Check messages count
                        int nofch = (int?)session["NumberOfChats"] ?? 0;
                        // The counter only grows when a new chat is requested. With NumberOfChats
                        // at 10, nofch becomes 11 and the request is refused, and the counter is
                        // not stored, so every later request is refused as well.
                        nofch++;
                        if (nofch > 10) {
                            Log.LogError("SendChatMessage: Number of chat messages sent from anonymous reaches limit: {SessionId}", session.SessionID4Log);
                            return Acknowledges.NoPermission("Your messages are queued until an agent is assigned to you. Please bear with us a little while longer");
                        }
                        session["NumberOfChats"] = nofch;

                        // Set destination
                        message.Party ??= (session["CHAT_TO_QUEUE"] ?? session["WRTC_DEFAULT_DESTINATION"]) as string;
                    }
                    break;
            }
            if (message.IdConversation != null)
            {
                Log.LogDebug("GetOrCreateConversation(Id={Id}, {UserId})", message.IdConversation.Value, client.UserID);
                var partyInfo = await ChatPartyInfoById(client.UserID, message.IdConversation.Value, client.DNHash, client, token);
                if (partyInfo != null)
                {
                    // An extension may open an existing conversation only if it monitors the
                    // conversation's queue, or if it is a local recipient with its own number who
                    // is not removed or is a whisperer.
                    if (session.ClientType == ClientTypes.Extension)
                    {
                        if (partyInfo.QueueNo == null || !QueueChatMonitoring.IsClientMonitoring(partyInfo.QueueNo, client))
                        {
                            if (partyInfo.Recipients.FirstOrDefault(x=>x.Recipient is { RecipientType: ChatRecipientType.CRT_Local, ExtNumber: not null } && x.Recipient.ExtNumber == owner && (x.IsRemoved == false || x.IsWhisperer == true)) == null)
                            {
                                return Acknowledges.InvalidValue("IdConversation", "Provided IdConversation is wrong");
                            }
                        }
                    }
                    return new ResponseConversationInfo { Conversation = partyInfo, IsNew = false };
                }
                return Acknowledges.InvalidValue("IdConversation", "Provided IdConversation is wrong");
            }
            // Gateway and anonymous parties are passed through unchanged, and every other client
            // type's party goes through NormalizeParty with the owner.
            string party = message.Party ?? "";
            switch (session.ClientType)
            {
                case ClientTypes.GatewayService:
                case ClientTypes.Anonymous:
                    break;
                default:
                    party = NormalizeParty(party, owner);
                    break;
            }
            Log.LogDebug("GetOrCreateConversation(party={Party}, {UserId})", party, client.UserID);

            (int idCnv, string cnvGid, var response, bool created) = await ConversationIdFromParty(client, party, message.PublicName, message.PrivateName, message.CnvGid, true, 
                userData: message.UserData);
            if (response.Success != true)
            {
                return response;
            }
            bool updated = false;
            // For an existing conversation, names are only updated when at least one is supplied,
            // and updated is true only if the result is a ResponseAcknowledge reporting success.
            if(!created)
            {
                if(message.PublicName != null || message.PrivateName != null)
                {
                    var resp = (await UpdateConversation(client, idCnv, false, message.PublicName, message.PrivateName, null, null, token)) as ResponseAcknowledge;
                    updated = resp?.Success == true;
                }
            }

            var rci = new ResponseConversationInfo();
            // The conversation is read back for the requesting user. When that read yields
            // nothing, the request is answered with NoPermission.
            rci.Conversation = await ChatPartyInfoById(client.UserID, idCnv, client.DNHash, client, token);
            rci.IsNew = created;
            if (rci.Conversation == null)
            {
                return Acknowledges.NoPermission("Cannot create new conversation with sms participant when previous one is not closed");
            }
            
            if (created)
            {
                // Need to set status of participants for incoming chat oonly
                bool filled;
                string? belongsTo = null;
                // Recipient status is only filled for new conversations from gateway services.
                // Queue conversations use the login state of each queue agent, and belongsTo
                // becomes the queue number.
                if (session.ClientType == ClientTypes.GatewayService)
                {
                    filled = false;
                    if (!string.IsNullOrEmpty(rci.Conversation.QueueNo))
                    {
                        ObjectModel.InvokeOnDNType<DN>(rci.Conversation.QueueNo!, dn =>
                        {
                            if (dn is Queue queue)
                            {
                                belongsTo = queue.Number;
                                foreach (QueueAgent agent in queue.QueueAgentsSet)
                                {
                                    var rcp = rci.Conversation.Recipients.FirstOrDefault(x =>
                                        x.Recipient is
                                        { RecipientType: ChatRecipientType.CRT_Local } && x.Recipient.ExtNumber == agent.DN.Number && x.IsRemoved != true);
                                    if (rcp != null) {
                                        rcp.Staus = ClientManager.LoggedIn(agent) ? ChatRecipientStatus.CRS_Available : ChatRecipientStatus.CRS_Offline;
                                    }
                                }
                                filled = true;
                            }
                        });
                    }
                    // Runs when there is no queue or the queue number is not a Queue.
                    if (!filled)
                    {
                        /* Define possible "online profiles" by trunk parameter */
                        var onlineProfs = (PhoneSystem.Root.GetParameterValue("C2C_ONLINE_PROFILES") ?? "Available,Custom 1").Split(',');
                        foreach (var r in rci.Conversation.Recipients.Where(x=>x.Recipient.RecipientType == ChatRecipientType.CRT_Local && x.IsRemoved != true))
                        {
                            ObjectModel.InvokeOnDNType<DN>(r.Recipient.ExtNumber!, dn =>
                            {
                                if (dn is Extension ext) {
                                    var prof = ext.IsOverrideActiveNow ? ext.CurrentProfileOverride : ext.CurrentProfile; 
                                    r.Staus = onlineProfs.Contains(prof?.Name??"") ? ChatRecipientStatus.CRS_Available : ChatRecipientStatus.CRS_Offline;
                                    // In this fallback belongsTo ends up as the number of the last
                                    // local extension processed.
                                    belongsTo = ext.Number;
                                }
                            });
                        }
                    }
                }

                var extrs = rci.Conversation.Recipients.Where(x => x.Recipient.RecipientType == ChatRecipientType.CRT_External);

                if (extrs != null && extrs.Any()) {
                    // If neither gateway branch set an owner, the CRM owner is the queue number,
                    // or else the first local recipient who is not removed.
                    belongsTo ??= !string.IsNullOrEmpty(rci.Conversation.QueueNo) ? rci.Conversation.QueueNo : rci.Conversation.Recipients.FirstOrDefault(x=>x.Recipient.RecipientType == ChatRecipientType.CRT_Local && x.IsRemoved != true)?.Recipient.ExtNumber;
                    if (CrmUtils.GetMyCrmProcessor(belongsTo, processorFactory) is {} proc)
                    {
                        foreach (var synced in await CrmUtils.SyncWithCrm(proc, extrs))
                        {
                            // Only synced recipients that have a database id get their user data
                            // and name written back to their member row.
                            if (synced.Recipient.IdRecipient != null) {
                                NpgsqlParameter[]? param = new NpgsqlParameter[]{
                                    new NpgsqlParameter<string>("userdata", synced.Recipient.UserData!),
                                    new NpgsqlParameter<string>("name", synced.Recipient.Name!),
                                    new NpgsqlParameter<int>("idrcp", synced.Recipient.IdRecipient.Value),
                                };
                                await DBUtils.ExecuteNonQueryAsync("update chat_conversation_member set user_data=:userdata, participant_name=:name where id=:idrcp;", token, param);
                            }
                        }
                    }
                }
            }
            if (created || updated)
            {
                // Bridge forwarding runs on background tasks. The response does not wait for them,
                // and their outcome does not affect it.
                foreach ( var prt in  rci.Conversation.Recipients.Where( x=> x.Recipient.RecipientType == ChatRecipientType.CRT_brivoliaBridge))
                {
                    // Send to bridges async
                    _ = Task.Run(() => Bridges.BridgeManager.ForwardToBridges(prt.Recipient.BridgeNumber!, rci));
                }
            }
            // Queue monitors hear only about newly created conversations, not about renames.
            if(created && !string.IsNullOrEmpty(rci.Conversation.QueueNo))
            {
                await QueueChatMonitoring.SendConversationChanged(rci.Conversation.QueueNo, rci);
            }
            return rci;
        } catch (OperationCanceledException) {
            throw;
        } catch (Exception exc) {
            Log.LogException(exc);
            return Acknowledges.ExceptionOccured(exc);
        }
    }

    /// <summary>
    /// Looks up each requested gid on one shared connection and adds the results in request order.
    /// </summary>
    internal static async Task<IExtensible> ProcessRequestGetConversations(RequestGetConversations req, int iddnrequestor, CancellationToken token)
    {
        ResponseGetConversations resp = new();
        await DBUtils.ExecuteActionAsync(async (connDB, token) => {
            foreach (string cnvGid in req.CnvGids) {
                ChatPartyInfo? partyInfo = await ChatPartyInfoByGid(connDB, cnvGid, iddnrequestor, token);
                if (partyInfo != null) {
                    resp.Conversations.Add(partyInfo);
                }
            }
        },token);
        return resp;
    }

    /// <summary>
    /// Returns null when no member rows exist for the gid. Otherwise the first row fills the
    /// conversation fields and every row, ordered by member id, adds one recipient.
    /// </summary>
    private static async Task<ChatPartyInfo?> ChatPartyInfoByGid(NpgsqlConnection connDB, string cnvGid, int iddnrequestor, CancellationToken token)
    {
        ChatPartyInfo? partyInfo = null;
        PhoneSystem root = PhoneSystem.Root;
        // Maps member id to a newly assigned member_gid for bridge members, which are written back
        // after the reader closes.
        var toUpdate = new Dictionary<int, string>();
        await using (NpgsqlCommand dbCommand = new("select chat_conversation.id, chat_conversation_member.id as id_member, party, is_external, queue_no, public_name, is_finished, close_reason, cnv_gid, member_gid,\r\n" +
                                                   "participant_no, participant_pbx, participant_name, participant_email, participant_phone, participant_ip, type, moderator, user_data, is_archived, conversation_name, taken_by_member_id, is_removed, is_whisperer\r\n" +
                                                   "from chat_conversation_member\r\n" +
                                                   "inner join chat_conversation on (chat_conversation.id=fkid_conversation)\r\n" +
                                                   "left outer join chat_results on (chat_results.fkid_conversation=chat_conversation_member.fkid_conversation)\r\n" +
                                                   "where chat_conversation.cnv_gid = $1 order by id_member;", connDB)) {
            dbCommand.Parameters.Add(new NpgsqlParameter { Value = cnvGid });
            await dbCommand.PrepareAsync(token);
            await DBUtils.ExecuteReaderAsync(dbCommand,
                async (x, t) => 
                {
                    // Stays 0 when taken_by_member_id is NULL; TakenBy is set on the member whose
                    // id equals this value.
                    int taken_id = 0;
                    while (await x.ReadAsync(t)) {
                        if (partyInfo == null) {
                            partyInfo = new ChatPartyInfo {
                                Party = x["party"] as string,
                                IdConversation = (int)x["id"],
                                IsExternal = (bool)x["is_external"],
                                PublicName = x["public_name"] as string,
                                CnvGid = x["cnv_gid"] as string
                            };
                            // A close reason is only read for external conversations whose
                            // is_finished is true; NULL counts as not finished.
                            if (partyInfo.IsExternal == true) {
                                var cr = x["is_finished"];
                                if ((cr != DBNull.Value) && ((bool)cr)) {
                                    partyInfo.CloseReason = (ExternalChatCloseReason)(int)x["close_reason"];
                                }
                            }
                            string? qn = x["queue_no"] as string;
                            if (!string.IsNullOrEmpty(qn))
                            {
                                partyInfo.QueueNo = qn;
                                DN? _dn = root.GetDNByNumber(qn);
                                // The display name is taken from the first type that matches:
                                // Queue, then RingGroup, then Group. It stays null when the number
                                // resolves to none of these.
                                partyInfo.QueueName = (_dn as Queue)?.Name ?? (_dn as RingGroup)?.Name ?? (_dn as Group)?.Name;
                            }
                            object? tak = x["taken_by_member_id"];
                            if(tak != DBNull.Value)
                            {
                                taken_id = (int)tak;
                            }
                        }
                        int idrcp = (int)x["id_member"];
                        bool isRemoved = (bool)x["is_removed"];
                        ChatRecipientEx rcp = new()
                        {
                            Recipient = new ChatRecipient
                            {
                                IdRecipient = idrcp,
                                ExtNumber = x["participant_no"] as string,
                                BridgeNumber = x["participant_pbx"] as string,
                                Name = x["participant_name"] as string,
                                Email = x["participant_email"] as string,
                                PhoneNumber = x["participant_phone"] as string,
                                IpAddress = x["participant_ip"] as string,
                                UserData = x["user_data"] as string,
                                RecipientType = (ChatRecipientType)(int)x["type"],
                                IsModerator = (bool)x["moderator"],
                                MemberGid = x["member_gid"] as string
                            },
                            IsRemoved = isRemoved,
                            IsWhisperer = (bool)x["is_whisperer"]
                        };
                        // Members of external conversations can never be deleted or add users. In
                        // internal ones, only moderators who are not removed can add users, and
                        // only local and bridge members can be deleted.
                        if (partyInfo.IsExternal == true)
                        {
                            rcp.CanBeDeleted = false;
                            rcp.CanAddUsers = false;
                        }
                        else
                        {
                            rcp.CanAddUsers = (rcp.Recipient.IsModerator == true) && (rcp.IsRemoved != true);
                            rcp.CanBeDeleted = rcp.Recipient.RecipientType is ChatRecipientType.CRT_Local or ChatRecipientType.CRT_brivoliaBridge;
                        }
                        bool isNewCnv = false;
                        // A bridge member that is not removed and has no member_gid is flagged. If
                        // FillRecipient then gives it a gid, that gid is queued for saving.
                        if ((rcp.Recipient.MemberGid == null) && (rcp.IsRemoved != true)  && (rcp.Recipient.RecipientType == ChatRecipientType.CRT_brivoliaBridge))
                        {//Outdated bridge
                            isNewCnv = true;
                        }
                        FillRecipient(rcp.Recipient, iddnrequestor);
                        if (isNewCnv && (rcp.Recipient.MemberGid != null))
                        {
                            toUpdate[rcp.Recipient.IdRecipient!.Value] = rcp.Recipient.MemberGid;
                        }
                        partyInfo.Recipients.Add(rcp);
                        if (idrcp == taken_id)
                        {
                            partyInfo.TakenBy = rcp.Recipient;
                        }
                    }
                }
                , token);
        }
        if (partyInfo == null) return null;
        if (toUpdate.Count > 0)
        {
            // One command is reused for all pending updates, and its two positional parameters are
            // reassigned for each entry.
            await using (NpgsqlCommand dbCommand = new("update chat_conversation_member set member_gid=$1 where id=$2;", connDB!)) {
                dbCommand.Parameters.Add(new NpgsqlParameter());
                dbCommand.Parameters.Add(new NpgsqlParameter());
                foreach (var k in toUpdate) {
                    dbCommand.Parameters[0].Value = k.Value;
                    dbCommand.Parameters[1].Value = k.Key;
                    await dbCommand.PrepareAsync(token);
                    await dbCommand.ExecuteNonQueryAsync(token);
                }
            }
        }
        if (partyInfo.IsExternal != true) {
            // In internal conversations with two or fewer members still present, none of them may
            // be deleted. For example, two active locals plus one removed member count as 2, so
            // both locals get CanBeDeleted false and the removed member keeps its value.
            if (partyInfo.Recipients.Count(x => !x.IsRemoved == true) <= 2) {
                foreach (var rcp in partyInfo.Recipients.Where(x => x.IsRemoved != true)) {
                    rcp.CanBeDeleted = false;
                }
            }
        }
        return partyInfo;
    }
}
