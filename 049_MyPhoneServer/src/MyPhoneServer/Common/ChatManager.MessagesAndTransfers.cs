/*
 * Reads a user's chat messages from PostgreSQL, edits conversation settings and membership, and
 * moves website-visitor chats between agents, queues and group queues, then pushes protobuf
 * notifications to logged-in clients, the gateway service and queue monitors. Each operation does
 * its database work inside a DBUtils.ExecuteActionAsync callback, running a chain of Npgsql
 * commands on the one connection it is handed. Both message queries feed ReadMyMessages, which
 * maps columns by position, so their select lists must stay identical. A takeover runs
 * AutoTakeOver, then AgentTakesOverChat, then DoDbTakeOver, guarded by the shared
 * _takenConversions set. The chat_conversation.recipients text is a semicolon-separated list that
 * several methods patch with SQL replace, so the entry formats they build must match the stored
 * text exactly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GenericUtilsNet;
using Integration.Crm.Storing;
using LoggerNet;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using Newtonsoft.Json.Linq;
using Npgsql;
using NpgsqlTypes;
using ProtoBuf;
using SOLLAVEX.Configuration;
using Action = System.Action;
using DateTime = MyPhone.Notifications.DateTime;

namespace MyPhoneServer.Common
{
    internal static partial class ChatManager
    {
        /// <summary>
        /// Returns every message the member given by myCombined ("number@bridge") can see,
        /// optionally narrowed to one party, to messages after dtStartFrom, or to messages the
        /// caller neither received nor sent. Each optional filter is spliced in as a SQL fragment,
        /// and its named parameter is added only when that fragment is present. The two must stay
        /// in step, because a fragment without its parameter, or a parameter without its fragment,
        /// breaks the command. Database errors are not caught here and reach the caller.
        /// </summary>
        internal static async Task<List<ChatMessage>> GetMyMessages(string myCombined, string partyNumber, string partyPbx, bool onlyNew, DateTime dtStartFrom, CancellationToken token)
        {
            // The new-messages test looks at the caller's own participant row (alias cpme). A
            // message counts as new only when that row has both is_received and is_sender false,
            // so anything the caller sent is never reported as new.
            var onlyNewFilter = onlyNew ? "and (cpme.is_received=false and cpme.is_sender=false)" : string.Empty;
            var dtFilter = string.Empty;
            // dtStartFrom is the notification DateTime type from the using alias, not
            // System.DateTime, and null means no lower bound. The comparison is strict, so a
            // message stamped exactly at dtStartFrom is left out.
            if (dtStartFrom is not null)
                dtFilter = "and time_sent > :dtstart";
            var partyFilter = string.Empty;
            if (!string.IsNullOrEmpty(partyNumber))
            {
                // The pbx is joined on with "@" before normalizing, so partyNumber "102" with
                // partyPbx "b1" becomes "102@b1". An empty pbx leaves the number bare.
                if (!string.IsNullOrEmpty(partyPbx))
                    partyNumber += "@" + partyPbx;

                // NormalizeParty also receives the caller's combined id. Its result is what gets
                // compared for equality with chat_conversation.party, so it has to produce the
                // stored form of the party.
                partyNumber = NormalizeParty(partyNumber, myCombined);
                partyFilter = "and chat_conversation.party = :partyNumber";
            }
            var result = new List<ChatMessage>();
            // RemoveEmptyEntries means "100@b1" gives myNum "100" and myBridge "b1", while "100"
            // gives an empty bridge. An empty myCombined yields no parts, and parts[0] then throws
            // before any query runs.
            var parts = myCombined.Split('@', StringSplitOptions.RemoveEmptyEntries);
            var myNum = parts[0];
            var myBridge = parts.Length > 1 ? parts[1] : string.Empty;
            // The watcher is disposed only after the awaited database action has finished, so it
            // spans the whole query and read.
            using (new MyPhoneWatcher(Log, "GetMyMessages(ext={0}, partyNumber={1}, partyPbx={2}, onlyNew={3})", myCombined, partyNumber, partyPbx, onlyNew))
                await DBUtils.ExecuteActionAsync(async (connDB, token) =>
                {
                    // The caller's visible, non-removed participant row (cpme/me) selects which
                    // messages qualify. The second join (cpprt/prt) then emits one row for every
                    // participant of each message, so a message with three participants yields
                    // three rows and three ChatMessage objects, ordered by id_message. is_active
                    // is true for internal conversations, and for external ones whose chat_results
                    // row is not finished.
                    using var dbCommand = new NpgsqlCommand(
$@"
select chat_conversation.id as id_conversation, id_message, time_sent, chat_conversation.party, cnv_gid, message, edited_at, message_type, param, public_file_name, internal_file_name, file_info, msg_gid, replyon_id, replyon_msg_gid, forward_id, file_archived,
(chat_conversation.is_external=false or (select not is_finished from chat_results where fkid_conversation=chat_conversation.id)) as is_active,
prt.id as participant_id, prt.participant_no, prt.participant_pbx, prt.participant_name, prt.is_removed, prt.type, prt.moderator, prt.member_gid, cpprt.is_sender, cpprt.is_received, cpprt.delivery_status, cpprt.emoji
from chat_message
inner join chat_conversation on chat_conversation.id = chat_message.fkid_chat_conversation
inner join chat_participant as cpme on (cpme.fkid_message=id_message and cpme.is_visible)
inner join chat_conversation_member as me on (me.id=cpme.fkid_chat_conversation_member and not me.is_removed)
inner join chat_participant cpprt on (cpprt.fkid_message=id_message)
inner join chat_conversation_member prt on (prt.id=cpprt.fkid_chat_conversation_member)
where me.participant_no=:myNum and me.participant_pbx=:myBridge {partyFilter} {dtFilter} {onlyNewFilter}
order by id_message;", connDB);
                    // Membership is matched on both number and pbx by exact equality. An id
                    // without a bridge therefore matches only member rows whose participant_pbx is
                    // an empty string, not rows where it is null.
                    dbCommand.Parameters.Add(new NpgsqlParameter<string>("myNum", myNum));
                    dbCommand.Parameters.Add(new NpgsqlParameter<string>("myBridge", myBridge ?? string.Empty));
                    // partyNumber is bound only when the party fragment was added, and it carries
                    // the normalized value built above.
                    if (partyFilter != string.Empty)
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("partyNumber", partyNumber ?? string.Empty));
                    if (dtStartFrom is not null)
                        dbCommand.Parameters.Add(new NpgsqlParameter<System.DateTime>("dtstart", (System.DateTime)dtStartFrom));
                    // ReadMyMessages appends to result and gets myCombined as its extra argument,
                    // which it places inside each message's FileUri path.
                    await DBUtils.ExecuteReaderAsync(dbCommand, ReadMyMessages, result, myCombined, token);

                }, token);

            return result;
        }
        /// <summary>
        /// Loads specific messages by id for one extension. Unlike GetMyMessages, it matches the
        /// caller on participant_no alone, with type 0 and no pbx, and it reports every message as
        /// inactive. Any failure other than cancellation is logged and turned into an
        /// acknowledgement instead of being thrown.
        /// </summary>
        internal static async Task<IExtensible> GetMessagesByIds(string extNum, RequestGetMessages message, CancellationToken token)
        {
            try
            {
                // An empty id list is rejected with RequiredFieldIsEmpty before any database work.
                if (message.Ids.Count == 0)
                    return Acknowledges.RequiredFieldIsEmpty("At least 1 message id should be provided", nameof(message.Ids));

                var resp = new ResponseMyMessages();
                using (new MyPhoneWatcher(Log, "GetMessagesByIds(ext={0}, ({1}))", extNum, string.Join(",", message.Ids)))
                    await DBUtils.ExecuteActionAsync(async (connDB, token) =>
                    {
                        // The select list repeats GetMyMessages column for column, with is_active
                        // fixed to false, because ReadMyMessages reads by ordinal. Adding or
                        // reordering a column in one query means changing the other and the reader
                        // as well.
                        using var dbCommand = new NpgsqlCommand(
@$"select chat_conversation.id as id_conversation, id_message, time_sent, chat_conversation.party, cnv_gid, message, edited_at, message_type, param,
public_file_name, internal_file_name, file_info, msg_gid, replyon_id, replyon_msg_gid, forward_id, file_archived,
false as is_active,
prt.id as participant_id, prt.participant_no, prt.participant_pbx, prt.participant_name, prt.is_removed, prt.type, prt.moderator, prt.member_gid, cpprt.is_sender, cpprt.is_received, cpprt.delivery_status, cpprt.emoji
from chat_message
inner join chat_conversation on chat_conversation.id=chat_message.fkid_chat_conversation
inner join chat_participant as cpme on (cpme.fkid_message=id_message and cpme.is_visible)
inner join chat_conversation_member as me on (me.id=cpme.fkid_chat_conversation_member and not me.is_removed)
inner join chat_participant cpprt on (cpprt.fkid_message=id_message)
inner join chat_conversation_member prt on (prt.id=cpprt.fkid_chat_conversation_member)
where me.participant_no=:ext and me.type=0 and id_message=ANY(:msgids)", connDB);
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("ext", extNum));
                        // The ids go as one integer array matched with = ANY, so any count costs a
                        // single round trip. Repeated ids in the request do not repeat rows,
                        // because ANY is only a membership test.
                        dbCommand.Parameters.Add(new NpgsqlParameter("msgids", NpgsqlDbType.Array | NpgsqlDbType.Integer));
                        dbCommand.Parameters["msgids"].Value = message.Ids.ToArray();

                        // The reader appends straight into resp.Messages, and extNum becomes the
                        // caller segment of each file URI.
                        await DBUtils.ExecuteReaderAsync(dbCommand, ReadMyMessages, resp.Messages, extNum, token);

                    }, token);

                return resp;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller sees an aborted request rather than an
                // error acknowledgement.
                throw;
            }
            catch (Exception e)
            {
                Log.LogException(e);
                // Any other exception is logged and returned as an ExceptionOccured
                // acknowledgement named after this method.
                return Acknowledges.ExceptionOccured(e, nameof(GetMessagesByIds));
            }
        }


#if !MYPHONESERVER // second copy, of another message revision: rows are read by ReadMyMessages in ChatManager.ReadMyMessages.cs
        /// <summary>
        /// Maps each joined row to a ChatMessage by column position: 0-17 are message and
        /// conversation columns, 18-25 the participant member (id, number, pbx, name, removed,
        /// type, moderator, gid), and 26-29 that participant's is_sender, is_received,
        /// delivery_status and emoji. prms is the caller id placed into FileUri.
        /// </summary>
        static async Task ReadMyMessages(DbDataReader dr, List<ChatMessage> result, object prms, CancellationToken token)
        {
            while (await dr.ReadAsync(token))
            {
                // The sender name is participant_name (column 21) with its bracketed part removed
                // by ChatNotifier.DeleteBracketedPartFromString, which also receives
                // participant_no (column 19). Both columns are read without null checks, so a null
                // in either throws and aborts the read.
                var prettyName = ChatNotifier.DeleteBracketedPartFromString(dr.GetString(21), dr.GetString(19));

                result.Add(new ChatMessage
                {
                    IdConversation = dr.GetInt32(0),
                    IdMessage = dr.GetInt32(1),
                    ArchivedFilename = dr.IsDBNull(16) ? null : dr.GetString(16),
                    Time = dr.GetDateTime(2),
                    Message = dr.IsDBNull(5) ? null : dr.GetString(5),
                    Type = (ChatMessageType)(dr.IsDBNull(7) ? 0 : dr.GetInt32(7)),
                    MessageParam = dr.IsDBNull(8) ? "" : dr.GetString(8),
                    FileUri = $"{(ChatNotifier.cloudAddress.StartsWith("http") ? string.Empty : "http://")}{ChatNotifier.cloudAddress}chatfile/{prms}/{(dr.IsDBNull(10) ? string.Empty : dr.GetString(10))}/{(dr.IsDBNull(9) ? string.Empty : dr.GetString(9))}",
                    IsSentByMe = dr.GetBoolean(26),
                    IsActive = dr.GetBoolean(17),
                    FileInfo = dr.IsDBNull(11) ? null : dr.GetString(11),
                    IdEdited = dr.IsDBNull(6) ? null : dr.GetDateTime(6),
                    CnvGid = dr.IsDBNull(4) ? null : dr.GetGuid(4),
                    MsgGid = dr.IsDBNull(12) ? null : dr.GetGuid(12),
                    ReplyOn = dr.IsDBNull(13) ? null : dr.GetInt32(13),
                    ReplyOnMsgGid = dr.IsDBNull(14) ? null : dr.GetGuid(14),
                    Forwarded = dr.IsDBNull(15) ? null : dr.GetInt32(15),

                    Sender = new ChatRecipient
                    {
                        IdRecipient = dr.GetInt32(18),
                        ExtNumber = dr.GetString(19),
                        BridgeNumber = dr.GetString(20),
                        Name = prettyName,
                        IsRemoved = dr.GetBoolean(22),
                        RecipientType = (ChatRecipientType)dr.GetInt32(23),
                        IsModerator = dr.GetBoolean(24),
                        MemberGid = dr.IsDBNull(25) ? null : dr.GetGuid(25),
                    },
                    DeliveryStat = dr.GetBoolean(26) ? ChatMessageStat.CM_IsSender : dr.IsDBNull(28) ? ChatMessageStat.CM_NotSent : (ChatMessageStat)dr.GetInt32(28),
                    Emoji = dr.IsDBNull(29) ? null : dr.GetString(29),
                });

            }
        }
#endif
        /// <summary>
        /// Applies moderator-only settings (archive flag and private name on the caller's own
        /// member row, public name on the conversation) and then reconciles the member list against
        /// participants. It diffs by member id into removals, additions and updates, then rewrites
        /// the stored recipients list and party. client must be non-null, because client.UserID
        /// keys every query.
        /// </summary>
        internal static async Task<IExtensible> UpdateConversation(IClient client, int idCnv, bool? isArchived,
            string publicName, string privateName, List<ChatRecipientEx> participants,
            ICrmProcessorFactory crmProcessorFactory, CancellationToken token)
        {
            // A request with no setting and an empty or null participant list has nothing to
            // change and is rejected before any database work.
            if (isArchived == null && privateName == null && publicName == null && !(participants?.Count > 0))
                return Acknowledges.RequiredFieldIsEmpty("Required fields are empty", $"{nameof(publicName)},{nameof(privateName)},{nameof(participants)}");

            try
            {
                Log.LogInformation(
                    "UpdateConversation() idCnv={Id}, isArchived={IsArchived}, publicName={PublicName}, privateName={PrivateName}, participants={Count}",
                    idCnv, isArchived, publicName, privateName, participants?.Count);

                var clientType = client?.Session?.ClientType;
                var sets = new List<string>();
                var notifyAdded = new List<ChatRecipient>();

                // sets collects the SET clauses for the caller's member row. Archive state and the
                // private name are per member, so each participant can archive or rename a
                // conversation for themselves only.
                if (isArchived != null)
                    sets.Add("is_archived=:archived");
                if (privateName != null)
                    sets.Add("conversation_name=:privatename");

                var mainquery = "";
                // The public name is stored on chat_conversation itself, so it changes the
                // conversation for everyone, unlike the private name.
                if (publicName != null)
                    mainquery = "update chat_conversation set public_name=:publicname where id=:idc;";

                string requestor = null;
                bool moderator = false;

                var currentList = new List<ChatRecipientEx>();

                List<ChatRecipient> newList = null;
                var justQuery = string.Join(", ", sets);
                string cnvGid = null;
                string newparty = null;
                string queue = null;
                // The member update is scoped to the caller's own row: this conversation,
                // participant_no equal to the caller's UserID, and type 0.
                var query = "update chat_conversation_member set " + justQuery + " where fkid_conversation=:idc and participant_no=:ext and type=0;";

                // All reads and writes run inside one callback on one connection, and the
                // acknowledgement it returns becomes resp.
#if !MYPHONESERVER // database step of another revision (recipients text, customer and device ids): it runs in UpdateConversationCore (ChatManager.UpdateConversation.cs)
                var resp = await DBUtils.ExecuteActionAsync(async (connDB, token) =>
                {
                    var roleModerator = 0;
                    var isExternal = false;
                    // One query returns the caller's moderator value plus the conversation's
                    // party, queue, cnv_gid and is_external through scalar subqueries. If the
                    // caller has no type-0 row in this conversation, no row comes back,
                    // roleModerator stays 0 and requestor stays null.
                    using (var dbCommand = new NpgsqlCommand("select moderator, participant_no, ( select party from chat_conversation where id=:idc), ( select queue from chat_conversation where id=:idc), ( select cnv_gid from chat_conversation where id=:idc), ( select is_external from chat_conversation where id=:idc) from chat_conversation_member where fkid_conversation=:idc and participant_no=:ext and type=0;", connDB))
                    {
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("idc", idCnv));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("ext", client.UserID));
                        await DBUtils.ExecuteReaderAsync(dbCommand, (dr, _, _, _) =>
                        {
                            while (dr.Read())
                            {
                                // Should several rows match, the values from the last row read are
                                // the ones kept.
                                roleModerator = dr.GetInt32(0);
                                requestor = dr.GetString(1);
                                newparty = dr.GetString(2);
                                queue = dr.IsDBNull(3) ? null : dr.GetString(3);
                                cnvGid = dr.IsDBNull(4) ? null : dr.GetGuid(4).ToString();
                                isExternal = !dr.IsDBNull(5) && dr.GetBoolean(5);

                            }
                            return Task.CompletedTask;
                        }, null, null, token);
                    }

                    // check if requestor is moderator
                    moderator = false;
                    // Any positive moderator value counts as moderator. Zero, or no row at all,
                    // does not.
                    if (roleModerator > 0)
                        moderator = true;

                    // if update came only from participants, skip the moderator-only changes
                    if (isArchived != null || privateName != null || publicName != null)
                    {
                        // A non-moderator who asks for any setting change gets NotAModerator, and
                        // nothing is applied, not even the participant changes in the same
                        // request.
                        if (!moderator)
                        {
                            return Acknowledges.NotAModerator();
                        }

                        // do the query
                        using (var dbCommand = new NpgsqlCommand(query, connDB))
                        {
                            if (isArchived != null)
                                dbCommand.Parameters.Add(new NpgsqlParameter<bool>("archived", (bool)isArchived));
                            if (privateName != null)
                                dbCommand.Parameters.Add(new NpgsqlParameter<string>("privatename", privateName));
                            dbCommand.Parameters.Add(new NpgsqlParameter<int>("idc", idCnv));
                            dbCommand.Parameters.Add(new NpgsqlParameter<string>("ext", client.UserID));

                            // This writes the archive flag and private name to the caller's row
                            // only.
                            await dbCommand.ExecuteNonQueryAsync(token);
                        }

                        if (publicName != null)
                        {
                            using (var dbCommand = new NpgsqlCommand(mainquery, connDB))
                            {
                                dbCommand.Parameters.Add(new NpgsqlParameter<int>("idc", idCnv));
                                dbCommand.Parameters.Add(new NpgsqlParameter<string>("publicname",
                                    publicName ?? string.Empty));
                                // The public name is written by a separate statement because it
                                // targets chat_conversation, not the member row.
                                await dbCommand.ExecuteNonQueryAsync(token);
                            }
                        }
                    }

                    // A request carrying only settings ends here with Success, and the member list
                    // is left untouched.
                    if (participants == null || participants.Count <= 0)
                        return Acknowledges.Success();

                    // get list of existing
                    using var dbCmdLst = new NpgsqlCommand(
                        @"select id, device_id, participant_no, participant_pbx, participant_name, is_removed, fkid_customer, member_gid, type from chat_conversation_member where fkid_conversation=(select id from chat_conversation where id=:idc limit 1);", connDB);

                    // Loads every member row of the conversation, removed ones included, so a
                    // previously removed member can be matched by id and brought back.
                    dbCmdLst.Parameters.Add(new NpgsqlParameter<int>("idc", idCnv));
                    await DBUtils.ExecuteReaderAsync(dbCmdLst, async (dr, _, _, token) =>
                    {
                        while (await dr.ReadAsync(token))
                        {
                            // A null type is read as the enum's zero value, and any other value is
                            // cast from the stored integer.
                            var type = dr.IsDBNull(8) ? 0 : (ChatRecipientType)dr.GetInt32(8);
                            // A member of type CRT_Local that has a non-zero fkid_customer is
                            // reported as CRT_Customer, so customer-linked rows compare and render
                            // as customers.
                            var recp = new ChatRecipient
                            {
                                IdRecipient = dr.IsDBNull(0) ? null : dr.GetInt32(0),
                                IdDevice = dr.IsDBNull(1) ? null : dr.GetString(1),
                                ExtNumber = dr.IsDBNull(2) ? null : dr.GetString(2),
                                BridgeNumber = dr.IsDBNull(3) ? null : dr.GetString(3),
                                Name = dr.IsDBNull(4) ? null : dr.GetString(4),
                                RecipientType = type == ChatRecipientType.CRT_Local && !(dr.IsDBNull(6) || dr.GetInt32(6) == 0) ? ChatRecipientType.CRT_Customer : type,
                                MemberGid = dr.IsDBNull(7) ? null : dr.GetGuid(7)
                            };

                            // CanBeDeleted is false for the requestor's own row. The comparison
                            // upper-cases both sides, so "Ab" and "AB" count as the same number.
                            currentList.Add(new ChatRecipientEx
                            {
                                Recipient = recp,
                                IsRemoved = dr.GetBoolean(5),
                                CanBeDeleted = recp.ExtNumber?.ToUpper() != requestor.ToUpper()
                            });
                        }
                    }, token: token);

                    // newList holds the submitted recipients, and it feeds both the update set and
                    // the rewritten recipients text.
                    newList = participants.Select(x => x.Recipient).ToList();

                    // compare new list and current list for additions and deletions. After that parse new list to detect changes within existing records
                    var adds = participants.Where(x => !currentList.Exists(cur => x.Recipient.IdRecipient == cur.Recipient.IdRecipient)).Select(x => x.Recipient).ToList();
                    // The diff is keyed on IdRecipient. For example, with current ids {1,2,3} and
                    // submitted ids {2,3,4}, adds are [4], dels are [1] and upds are [2,3].
                    // Submitted recipients whose id is not yet in the database count as additions.
                    var dels = currentList.Where(x => !participants.Exists(prt => x.Recipient.IdRecipient == prt.Recipient.IdRecipient)).ToList();
                    var upds = newList.Where(x => currentList.Exists(cur => x.IdRecipient == cur.Recipient.IdRecipient)).ToList();

                    // Removal marks the type-0 rows for the deleted numbers as removed and then
                    // edits the recipients text. The second statement appends a ';' to a non-empty
                    // list that has none, so the third statement, which only runs when a ';' is
                    // present, can apply the replace to a single-entry list too.
                    if (dels.Count > 0)
                    {
                        using var dbCommand = new NpgsqlCommand(@"update chat_conversation_member set is_removed=true where fkid_conversation=:idc and participant_no=ANY(:parts) and type=0;update chat_conversation set recipients=recipients||';' where length(recipients)>0 and id=:idc and position(';' in recipients)=0;update chat_conversation set recipients=replace(recipients, :old, :new) where id=:idc and position(';' in recipients)>0;", connDB);
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("idc", idCnv));
                        dbCommand.Parameters.Add(new NpgsqlParameter("parts", NpgsqlDbType.Array | NpgsqlDbType.Varchar));
                        // Rows are removed by participant_no and only for type 0, not by member
                        // id. A deleted non-local recipient therefore keeps its row, though its
                        // text entry is still replaced.
                        dbCommand.Parameters["parts"].Value = dels.Select(x => x.Recipient.ExtNumber).ToArray();
                        dbCommand.Parameters.Add(new NpgsqlParameter("old", NpgsqlDbType.Varchar));
                        // Each deleted recipient becomes "id=kind:address": kind is ext when a
                        // bridge is set and wrtc otherwise, and the address keeps a ':'-containing
                        // number as it is. For example, id 7 with ext "101" and bridge "b1" gives
                        // "7=ext:101@b1", and ext "x:9" gives "7=ext:x:9". A recipient without a
                        // number becomes sms, email or wrtc, depending on which of PhoneNumber and
                        // Email is set. Entries are joined with ';'.
                        var sbOld = new StringBuilder();
                        foreach (var r in dels.Select(x => x.Recipient))
                        {
                            if (sbOld.Length > 0)
                                sbOld.Append(";");

                            sbOld.Append(
                                $"{r.IdRecipient}={(r.ExtNumber == null
                                   ? (r.PhoneNumber == null ? (r.Email == null ? "wrtc" : "email") : "sms")
                                   : $"{(r.BridgeNumber != null ? "ext" : "wrtc")}:{(r.ExtNumber.Contains(":") ? r.ExtNumber : r.ExtNumber + (r.BridgeNumber != null ? "@" + r.BridgeNumber : ""))}")}");
                        }

                        dbCommand.Parameters["old"].Value = sbOld.ToString();
                        dbCommand.Parameters.Add(new NpgsqlParameter("new", NpgsqlDbType.Varchar));
                        // sbNew renders the full submitted list in the same format, so the replace
                        // swaps the joined deleted entries for the whole new list. It changes
                        // nothing unless that joined old text appears verbatim in recipients.
                        var sbNew = new StringBuilder();
                        foreach (var r in newList)
                        {
                            if (sbNew.Length > 0)
                                sbNew.Append(";");
                            sbNew.Append(
                                $"{r.IdRecipient}={(r.ExtNumber == null
                                   ? (r.PhoneNumber == null ? (r.Email == null ? "wrtc" : "email") : "sms")
                                   : $"{(r.BridgeNumber != null ? "ext" : "wrtc")}:{(r.ExtNumber.Contains(":") ? r.ExtNumber : r.ExtNumber + (r.BridgeNumber != null ? "@" + r.BridgeNumber : ""))}")}");
                        }

                        dbCommand.Parameters["new"].Value = sbNew.ToString();

                        await dbCommand.ExecuteNonQueryAsync(token);
                    }

                    // When the requestor removed themselves, the call stops with Success, and the
                    // updates and list rebuild below are skipped.
                    if (dels.Any(x => x.Recipient.ExtNumber == requestor))
                        // requestor just left the conversation
                        return Acknowledges.Success();

                    // remove deleted from total list
                    currentList = currentList.Except(dels).Concat(adds.Select(x => new ChatRecipientEx
                    {
                        Recipient = x,
                        CanBeDeleted = x.ExtNumber?.ToUpper() != requestor.ToUpper(),
                        IsRemoved = false
                    })).ToList();

                    // Add updates
                    if (upds.Count > 0)
                    {
                        // One statement pair is prepared once and executed for each updated
                        // recipient with rebound values. It rewrites the member row and swaps that
                        // member's "m{id}=ext:..." entry inside recipients.
                        using var dbCommand = new NpgsqlCommand(@"
update chat_conversation_member set is_removed=:isrm,participant_no=:num, participant_pbx=:pbx, participant_name=:partname where fkid_conversation=:idc and id=:idm;
update chat_conversation set recipients=replace(recipients, :old, :new) where id=:idc;", connDB);
                        dbCommand.Parameters.Add(new NpgsqlParameter<bool>("isrm", false));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("num", string.Empty));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("pbx", string.Empty));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("partname", string.Empty));
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("idc", idCnv));
                        dbCommand.Parameters.Add(new NpgsqlParameter("idm", NpgsqlDbType.Integer));
                        dbCommand.Parameters.Add(new NpgsqlParameter("old", NpgsqlDbType.Varchar));
                        dbCommand.Parameters.Add(new NpgsqlParameter("new", NpgsqlDbType.Varchar));
                        // All parameters are added with their types before PrepareAsync, so the
                        // loop reuses the server-side prepared statement and only the values
                        // change.
                        await dbCommand.PrepareAsync(token);

                        foreach (var u in upds)
                        {
                            // Every id in upds exists in the current list, and deleted ids were
                            // never submitted, so First always finds a match after the removals
                            // are dropped.
                            var cur = currentList.First(x => x.Recipient.IdRecipient == u.IdRecipient);
                            dbCommand.Parameters["idm"].Value = (object)cur.Recipient.IdRecipient ?? DBNull.Value;
                            // A removal request is honored only for members currently of type
                            // CRT_Local, and a null IsRemoved counts as not removed.
                            dbCommand.Parameters["isrm"].Value = u.IsRemoved == true && cur.Recipient.RecipientType == ChatRecipientType.CRT_Local;
                            // The number is stored without its "@bridge" suffix, so "101@b1" with
                            // bridge "b1" becomes "101". A missing number or bridge is stored as
                            // "*".
                            dbCommand.Parameters["num"].Value = u.ExtNumber != null ? u.ExtNumber.Replace("@" + u.BridgeNumber, string.Empty) : "*";
                            dbCommand.Parameters["pbx"].Value = u.BridgeNumber ?? "*";
                            // Brackets are stripped from the name and the address is appended in
                            // brackets, so Name "Ann [x]" with ext "101" becomes "Ann x[101]".
                            // Without a name it is just "[101]", and without any address it ends
                            // in "[*]".
                            dbCommand.Parameters["partname"].Value = (u.Name != null ? u.Name.Replace("[", string.Empty).Replace("]", string.Empty) : string.Empty) + "[" + (u.ExtNumber ?? u.PhoneNumber ?? u.Email ?? "*") + "]";
                            var stmUpdaters = new System.IO.StringWriter();
                            stmUpdaters.Write("m" + u.IdRecipient + "=ext:" + (u.ExtNumber == null ? u.PhoneNumber ?? u.Email : u.ExtNumber + "@" + u.BridgeNumber));
                            // The old and new entries use the "m{id}=ext:{address}" form, where
                            // the address is number@bridge, or else the phone or email. The
                            // replace takes effect only where recipients holds that exact text for
                            // the old address.
                            dbCommand.Parameters["old"].Value = "m" + u.IdRecipient + "=ext:" + (cur.Recipient.ExtNumber == null ? cur.Recipient.PhoneNumber ?? cur.Recipient.Email : cur.Recipient.ExtNumber + "@" + cur.Recipient.BridgeNumber);
                            dbCommand.Parameters["new"].Value = stmUpdaters.ToString();

                            await dbCommand.ExecuteNonQueryAsync(token);
                        }
                    }

                    // Make list of current
                    var curpart = string.Join(";", currentList.Where(x => // filter out removed parties
                                !x.IsRemoved.Value ||
                                x.Recipient.RecipientType == ChatRecipientType.CRT_Local ||
                                x.Recipient.RecipientType == ChatRecipientType.CRT_Local_Pending ||
                                x.Recipient.RecipientType == ChatRecipientType.CRT_Room)
                            .Select(x => // normalize every party
                                $"{x.Recipient.IdRecipient}={x.Recipient.ChatName.Replace(";", ",")}"));

                    // get PBX and remove prefix
                    var pbxInfo = requestor.Split('@');
                    // A requestor without '@' gets an empty pbx, so "100" becomes ["100", ""].
                    if (pbxInfo.Length < 2)
                        pbxInfo = new[] { requestor, "" };

                    // normalize external party
                    if (isExternal)
                    {
                        // For an external conversation, the party keeps its text before '=' and
                        // takes the requestor as "=:num@pbx". For example, "abc=:200@x" with
                        // requestor "100@b1" becomes "abc=:100@b1", and requestor "100" gives
                        // "abc=:100@".
                        var toks = newparty.Split('=');
                        newparty = toks[0] + "=:" + pbxInfo[0] + "@" + pbxInfo[1];
                    }

                    // update name
                    using (var dbCommand = new NpgsqlCommand(@"update chat_conversation set party=:party, recipients=:list where id=:id", connDB))
                    {
                        // recipients is overwritten with curpart, which holds one "id=ChatName"
                        // entry per member, with ';' in names turned into ','. Removed members are
                        // dropped unless their type is Local, Local_Pending or Room. party
                        // receives newparty, which internal conversations read back unchanged.
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("list", curpart));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("party", newparty));
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("id", idCnv));

                        await dbCommand.ExecuteNonQueryAsync(token);
                    }
                    return Acknowledges.Success();
                }, token);
#else
                var resp = await DBUtils.ExecuteActionAsync((connDB, token) => UpdateConversationCore(connDB,
                    new RequestConversationChange { IdConversation = idCnv, IsArchived = isArchived, PublicName = publicName, PrivateName = privateName, Participants = participants ?? [], Client = client, CrmProcessorFactory = crmProcessorFactory },
                    clientType, mainquery, sets.Count > 0 ? query : "", token), token);
#endif

                // A null result from the database action is reported as OperationFailed.
                return resp ?? Acknowledges.OperationFailed();
            }
            catch (Exception e)
            {
                Log.LogException(e);
                // Exceptions are logged and returned as an ExceptionOccured acknowledgement, so
                // callers receive a response rather than an exception.
                return Acknowledges.ExceptionOccured(e, nameof(UpdateConversation));
            }
        }

#if !MYPHONESERVER // second copy: the one in ChatManager.LiveChatUser.cs is built (its retry caller, AbstractClient.UserInfoUpdated, waits for the conversation it looks up)
        /// <summary>
        /// Registers a website visitor as a member of the current chat and links them to a pending
        /// external conversation. The visitor's identity comes from session keys: a
        /// CLIENT_LIVECHAT_ID value wins outright, and the landed URI, email, external number and
        /// name are read only when it is absent or blank. It returns false only when the client has
        /// no UserID; otherwise it returns true after the statements run.
        /// </summary>
        public static async Task<bool> UpdateLiveChatUser(AbstractClient client)
        {
            if (client.UserID == null)
                return false;

            // An id containing ':' is rewritten to "local:" plus its second segment, so "wrtc:abc"
            // becomes "local:abc" and "a:b:c" becomes "local:b".
            var userId = client.UserID.Contains(":") ? "local:" + client.UserID.Split(':')[1] : client.UserID;

            var forceBySessionId = client.Session.ContainsKey("CLIENT_LIVECHAT_ID");
            string potentialSessionId = null;
            if (forceBySessionId)
                potentialSessionId = client.Session["CLIENT_LIVECHAT_ID"].ToString();
            var forceByLandedUri = client.Session.ContainsKey("CLIENT_LANDED_URI");
            string potentialLandedUri = null;
            // The landed URI is used only when no session id is present, and "&amp;" is turned
            // back into "&" first. That way the same URI hashes to the same value whichever way it
            // was encoded.
            if (forceByLandedUri && string.IsNullOrWhiteSpace(potentialSessionId))
                potentialLandedUri = client.Session["CLIENT_LANDED_URI"].ToString().Replace("&amp;", "&");

            var forceByEmail = client.Session.ContainsKey("CLIENT_EMAIL");
            string potentialEmail = null;
            if (forceByEmail && string.IsNullOrWhiteSpace(potentialSessionId))
                potentialEmail = client.Session["CLIENT_EMAIL"].ToString();

            var forceByExternalNo = client.Session.ContainsKey("CLIENT_EXTERNAL_NO");
            string potentialExternalNo = null;
            if (forceByExternalNo && string.IsNullOrWhiteSpace(potentialSessionId))
                potentialExternalNo = client.Session["CLIENT_EXTERNAL_NO"].ToString();

            var forceByName = client.Session.ContainsKey("CLIENT_NAME");
            string potentialName = null;
            if (forceByName && string.IsNullOrWhiteSpace(potentialSessionId))
                potentialName = client.Session["CLIENT_NAME"].ToString();

            // The user behind the client's DNHash selects the configured CRM processor, which may
            // return an existing contact for this chat.
            var userExtension = UsersMethods.Instance.GetUser(client.DNHash);
            var crm = ContactCommon.GetConfiguredCallDataProcessor(userExtension);
            Contact contact = null;

            if (crm != null)
            {
                // The value of the additional toast field whose VarValue is "chatId" is the lookup
                // key. An empty value yields (true, null, null), so contact stays null.
                var strParam = crm.Config.AdditionalToast.Fields.Find(x => x.VarValue == "chatId").Value;
                var cntParam = string.IsNullOrEmpty(strParam) ? (true, null, null) : crm.GetContactByParam(strParam);
                if (cntParam.success)
                    contact = cntParam.msg;
            }

            using (new MyPhoneWatcher(Log, $"UpdateLiveChatUser(client={client}, userId={userId}, name={client.FirstName} {client.LastName}, email={client.Email}, uri={client.ContactURI}, sessionId={potentialSessionId})"))
                return await DBUtils.ExecuteActionAsync(async (connDB, token) =>
                {
                    // The default statement inserts a type-2 member with "*" placeholders for
                    // email, URI and device. The not-exists guard on an identical active row makes
                    // a repeated call add no duplicate. With a session id, the statement instead
                    // updates the existing type-2 row that has that participant_no and reactivates
                    // it.
                    var q = @"insert into chat_conversation_member(fkid_customer, participant_no, participant_name, participant_email, participant_wrtc_uri, type, device_info)
select :fkid, :pno, :pname, :pemail, :pcontacturi, 2, :dev
where not exists(select * from chat_conversation_member where
fkid_conversation=:fkidc and fkid_customer=:fkid and participant_no=:pno 
and type=2 and participant_name=:pname and participant_email=:pemail and participant_wrtc_uri=:pcontacturi and device_info=:dev and is_removed=false);";

                    if (forceBySessionId)
                        q = "update chat_conversation_member set fkid_customer=:fkid, participant_name=:pname, participant_email=:pemail, participant_wrtc_uri=:pcontacturi, is_removed=false, updated_at=now() where fkid_conversation=:fkidc and participant_no=:pno and type=2;";

                    using var dbCommand = new NpgsqlCommand(q, connDB);
                    // fkidc comes from client.CurrentChat, so the client must already have a
                    // current chat.
                    dbCommand.Parameters.Add(new NpgsqlParameter<int>("fkidc", client.CurrentChat.IdConversation));
                    dbCommand.Parameters.Add(new NpgsqlParameter<string>("pemail", "*"));
                    dbCommand.Parameters.Add(new NpgsqlParameter<string>("pcontacturi", "*"));
                    dbCommand.Parameters.Add(new NpgsqlParameter<string>("dev", "*"));
                    // With a session id or landed URI, the member number is the session id, or
                    // else ToSHA256 of the landed URI. The name is the external number, which may
                    // be null, and the customer link is the CRM contact id or 0.
                    if (forceBySessionId || forceByLandedUri)
                    {
                        var chatId = potentialSessionId;
                        if (string.IsNullOrWhiteSpace(potentialSessionId))
                            chatId = ToSHA256(potentialLandedUri);

                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("pno", chatId));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("pname", potentialExternalNo));
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("fkid", contact?.Id ?? 0));
                    }
                    else if (forceByEmail)
                    {
                        // With an email, the phonebook is searched by that address, and the first
                        // contact found supplies the member number, name and customer id.
                        var dbCommand2 = new NpgsqlCommand(@"
select id, phone_primary_external, phone_mobile, phone_mobile_personal, phone_business, phone_business_2, phone_pager, phone_home from phonebook where email=:email;", connDB);
                        dbCommand2.Parameters.Add(new NpgsqlParameter<string>("email", potentialEmail));
                        var contacts = new List<Contact>();
                        await DBUtils.ExecuteReaderAsync(dbCommand2, DBUtils.GetContacts, contacts);
                        contact = contacts.FirstOrDefault();

                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("pno", contact?.Phone ?? userId));
                        // Without a matching contact, the number falls back to userId and the name
                        // to the part of UserID after its first ':', or to UserID itself without one.
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("pname", contact?.Name ?? (client.UserID.Contains(":") ? client.UserID.Split(':')[1] : client.UserID)));
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("fkid", contact?.Id ?? 0));
                    }
                    else
                    {
                        // Without any identifying session key, the visitor is stored under userId
                        // with first and last name and no customer link.
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("pno", userId));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("pname", client.FirstName + " " + client.LastName));
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("fkid", 0));
                    }

                    // The participant row for the new member points at the conversation's latest
                    // message and is marked received. Its visibility depends on the conversation:
                    // for a queued one it is visible when any active member of type :rt exists,
                    // and otherwise it is visible unless the count of active type-0 members is 1
                    // or 2. The member is then appended to recipients as ";m:<number>@local", but
                    // only when that text is not already present.
                    var qEx = @"insert into chat_participant(fkid_chat_conversation_member, fkid_message, is_received, is_sender, is_visible)
select :id, (select id from chat_message where fkid_chat_conversation=:fkid order by time_sent desc limit 1), true, false,
case when (select queue is not null from chat_conversation where id=:fkid limit 1) then (select not count(m.id)=0 from chat_conversation_member as m where m.fkid_conversation=:fkid and type=:rt and m.is_removed=false)
when (select queue is null from chat_conversation where id=:fkid) then (select count(*) not in (1,2) from chat_conversation_member where fkid_conversation=:fkid and type=0 and is_removed=false) end
where not exists(Select * from chat_participant where fkid_chat_conversation_member=:id and fkid_message in (SELECT id from chat_message where fkid_chat_conversation=:fkid));
update chat_conversation set recipients=concat(recipients, ';m:'||(select participant_no||'@local' from chat_conversation_member where id=:id)) where id=:fkid and position((select participant_no||'@local' from chat_conversation_member where id=:id) in recipients)=0;";

                    if (forceBySessionId)
                        qEx = @"with newid as( select id from chat_conversation_member where fkid_conversation=:fkid and type=2)
insert into chat_participant(fkid_chat_conversation_member, fkid_message, is_received, is_sender, is_visible)
select newid.id, (select id from chat_message where fkid_chat_conversation=:fkid order by time_sent desc limit 1), true, false,
case when (select queue is not null from chat_conversation where id=:fkid limit 1) then (select not count(m.id)=0 from chat_conversation_member as m where m.fkid_conversation=:fkid and type=:rt and m.is_removed=false)
when (select queue is null from chat_conversation where id=:fkid) then (select count(*) not in (1,2) from chat_conversation_member where fkid_conversation=:fkid and type=0 and is_removed=false) end from newid
where not exists(Select * from chat_participant where fkid_chat_conversation_member=:id and fkid_message in (SELECT id from chat_message where fkid_chat_conversation=:fkid));
update chat_conversation set recipients=concat(recipients, ';m:'||(select participant_no||'@local' from chat_conversation_member where id=:id)) where id=:fkid and position((select participant_no||'@local' from chat_conversation_member where id=:id) in recipients)=0;";

                    // Creates the external conversation for the visitor unless a not-yet-started
                    // conversation exists with the same stored party. The stored party is
                    // "pnum=:UserID", and RETURNING yields the new id only when a row was actually
                    // inserted.
                    using var dbCommand1 = new NpgsqlCommand(@"insert into chat_conversation(party, is_external, chat_start_time, public_name, account_id, is_public, fk_last_message,recipients)
select concat(:pnum, '=:', :ext), true, :crtime, :pname, :fkacc, false, (select id from chat_message order by id desc limit 1),'0=wrtc'
where not exists(select * from chat_conversation where party=concat(:pnum, '=:', :ext) and chat_started = false) returning id;", connDB);
                    // The public name is ":{phone or first last}@{CLIENT_EXTERNAL_LOGIN}", so
                    // phone "555" and login "site" give ":555@site".
                    var party = $":{(client.Session.ContainsKey("CLIENT_PHONE_NUMBER") ? client.Session["CLIENT_PHONE_NUMBER"] : client.FirstName + " " + client.LastName)}@{client.Session["CLIENT_EXTERNAL_LOGIN"]}";
                    // The session id, when present, is the conversation key. Otherwise userId is.
                    dbCommand1.Parameters.Add(new NpgsqlParameter<string>("pnum", potentialSessionId ?? userId));
                    dbCommand1.Parameters.Add(new NpgsqlParameter<string>("pname", party));
                    dbCommand1.Parameters.Add(new NpgsqlParameter<string>("ext", client.UserID));
                    dbCommand1.Parameters.Add(new NpgsqlParameter<System.DateTime>("crtime", System.DateTime.UtcNow));
                    dbCommand1.Parameters.Add(new NpgsqlParameter<int>("fkacc", 0));

                    // A successful insert yields the boxed new id, and a guarded, skipped insert
                    // yields null.
                    var result = await dbCommand1.ExecuteScalarAsync(token) as int?;

                    if (result == null)
                    {
                        // When no row was inserted, the existing unstarted conversation's id is
                        // looked up instead. Its public name is refreshed and a ";m:...@local"
                        // entry is appended to its recipients.
                        var dbCommand4 = new NpgsqlCommand("select id from chat_conversation where party=concat(:pnum, '=:', :ext) and chat_started = false;", connDB);
                        dbCommand4.Parameters.Add(new NpgsqlParameter<string>("pnum", potentialSessionId ?? userId));
                        dbCommand4.Parameters.Add(new NpgsqlParameter<string>("ext", client.UserID));
                        result = await dbCommand4.ExecuteScalarAsync(token) as int?;

                        await DBUtils.ExecuteActionAsync("update chat_conversation set public_name=:party, recipients=concat(recipients, ';m:'||(select participant_no||'@local'from chat_conversation_member where id=:id)) where id=:cid;", token, new NpgsqlParameter<int>("id", client.CurrentChat.IdConversation), new NpgsqlParameter<string>("party", party), new NpgsqlParameter<int?>("cid", result));

                    }
                    else
                    {
                        dbCommand1.CommandText = "update chat_conversation_member set fkid_customer=:fkid, participant_name=:pname, participant_email=:pemail, participant_wrtc_uri=:pcontacturi, is_removed=false, updated_at=now() where fkid_conversation=:fkidc and participant_no=:pno and type=2;";
                        // In the newly inserted case, fkidc is bound to the id just returned, with
                        // the same "*" placeholders the member statements use.
                        dbCommand1.Parameters.Add(new NpgsqlParameter<int>("fkidc", result.Value));
                        dbCommand1.Parameters.Add(new NpgsqlParameter<string>("pemail", "*"));
                        dbCommand1.Parameters.Add(new NpgsqlParameter<string>("pcontacturi", "*"));
                        dbCommand1.Parameters.Add(new NpgsqlParameter<string>("dev", "*"));
                    }

                    // The member statement is chosen by whether a session id was given: q without
                    // one, and the session-id variant with one.
                    dbCommand1.CommandText = !forceBySessionId ? q : qEx;
                    dbCommand1.Parameters.Add(new NpgsqlParameter<int>("id", client.CurrentChat.IdConversation));
                    // rt is the integer value of CRT_Local, used by the visibility test in the
                    // participant insert.
                    dbCommand1.Parameters.Add(new NpgsqlParameter<int>("rt", (int)ChatRecipientType.CRT_Local));
                    dbCommand1.Parameters.Add(new NpgsqlParameter<int>("fkid", client.CurrentChat.IdConversation));
                    await (!forceBySessionId ? dbCommand : dbCommand1).ExecuteNonQueryAsync(token);

                    // The action runs with CancellationToken.None, so a caller's cancellation
                    // cannot interrupt it halfway through.
                    return true;
                }, CancellationToken.None);
        }
#endif

        /// <summary>
        /// Takes over a conversation only when its stored taken_by_member_id compares equal to 0.
        /// Any other value, including an existing taker, returns without doing anything.
        /// </summary>
        internal static async Task AutoTakeOver(IClient client, int idCnv, CancellationToken token)
        {
            if ((await DBUtils.ExecuteScalarWithParamsAsync("select taken_by_member_id from chat_conversation where id=:id;", [new NpgsqlParameter<int>("id", idCnv)], token) as int? ?? 0) != 0) // already taken
                return;

            await AgentTakesOverChat(client, idCnv, token);
        }

        /// <summary>
        /// Makes the calling agent the owner of a queued visitor chat. It reserves idCnv in the
        /// shared _takenConversions set, reads queue and customer data, builds the recipient list
        /// as the caller sees it, and makes sure the caller has a type-2 member row. DoDbTakeOver
        /// then records the owner and notifies the parties. Any exception releases the reservation
        /// and is returned as an ExceptionOccured acknowledgement.
        /// </summary>
        internal static async Task<IExtensible> AgentTakesOverChat(IClient client, int idCnv,
            CancellationToken token)
        {
            var resp = Acknowledges.NoPermission();
            // A client without a UserID is refused before any reservation or database work.
            if (client.UserID == null)
                return resp;

            IEnumerable<IClient> anoClients = null;

            int idAgent = 0;
            var me = new List<ChatRecipient>();
            bool isWhisperer = false,
                 isRemoved = false,
                 sendMessages = false;
            string qNo = "", cnvGid = null;
            var idCustomer = (int?)null;
            try
            {
                Log.LogInformation("AgentTakesOverChat({UserId}, {Id})", client.UserID, idCnv);

                // The lock makes the check-and-add atomic, so only the first caller for a given
                // idCnv proceeds and every later caller gets OperationFailed. The id is removed
                // again only on the exception path, so after a successful takeover it stays
                // reserved in this process.
                lock (_takenConversions)
                {
                    if (_takenConversions.Contains(idCnv))
                        return Acknowledges.OperationFailed("This chat was taken already");

                    _takenConversions.Add(idCnv);
                }

#if !MYPHONESERVER // database step of another revision (users, chat_queue, switchboard tables): it runs in AgentTakeOverContext (ChatManager.AgentTakeOver.cs)
                await DBUtils.ExecuteActionAsync(async (connDB, token) =>
                {
                    // The agent id is found through the queue's agent_id. A null result, meaning
                    // no queue or no agent, gives 0, which sends DoDbTakeOver down its branch
                    // without an agent.
                    using (var x = new NpgsqlCommand("select id, timezone from users where id=(select agent_id from chat_queue where queue_number=(select queue from chat_conversation where id=:id))", connDB))
                    {
                        x.Parameters.Add(new NpgsqlParameter<int>("id", idCnv));
                        x.Connection = connDB;
                        idAgent = (int)(await x.ExecuteScalarAsync(token) ?? 0);
                    }

                    // Reads the queue number, cnv_gid and the customer linked through the first
                    // type-2 member. Customer id is 0 when there is none.
                    using var dbCommand = new NpgsqlCommand(@"select queue, is_external, party,(select id from chat_customer where id = (select fkid_customer from chat_conversation_member where fkid_conversation=:id and type=2 limit 1))::int, cnv_gid from chat_conversation where id=:id;", connDB);
                    dbCommand.Parameters.Add(new NpgsqlParameter<int>("id", idCnv));
                    dbCommand.Connection = connDB;

                    await DBUtils.ExecuteReaderAsync(dbCommand, async (dr, _, _, token) =>
                    {
                        while (await dr.ReadAsync(token))
                        {
                            cnvGid = dr.IsDBNull(4) ? null : dr.GetGuid(4).ToString();
                            qNo = dr.IsDBNull(0) ? null : dr.GetString(0);

                            idCustomer = dr.IsDBNull(3) ? 0 : dr.GetInt32(3);
                        }
                    }, token: token);

                    // Queue settings are loaded only when an agent was found. anoClients becomes
                    // the logged-in extensions listed under id_alias, or under id_login when the
                    // alias is null.
                    if (idAgent > 0)
                    {
                        using var x = new NpgsqlCommand(
                            "select whisper_on, id_alias distr, id_login ownr, is_removed, 1 as sendwhosp, (select extensions_no from switchboard where id = (select switchboard_id from queue where queue_number=(select queue from chat_conversation where id=:id))) as cnt from chat_queue where queue_number=(select queue from chat_conversation where id=:id);", connDB);
                        x.Parameters.Add(new NpgsqlParameter<int>("id", idCnv));
                        await DBUtils.ExecuteReaderAsync(x, async (dr, _, _, token) =>
                        {
                            while (await dr.ReadAsync(token))
                            {
                                isWhisperer = dr.IsDBNull(0) ? false : dr.GetBoolean(0);
                                anoClients = ClientManager.GetLoggedInExtensionList(dr.IsDBNull(1) ? dr.GetString(2) : dr.GetString(1));
                                isRemoved = dr.IsDBNull(3) ? false : dr.GetBoolean(3);
                                sendMessages = dr.IsDBNull(4) ? false : dr.GetBoolean(4);
                            }
                        }, token: token);
                    }

                    // The first half of the union returns the other active members of type 2 or 4.
                    // The second half returns the caller's own row, with the queue name as
                    // participant_name and type 1. Each row becomes one ChatRecipient in me.
                    using (var x = new NpgsqlCommand(@"select participant_no, participant_pbx, participant_name, type, (select '[' || (case when (select uuid from agent_groups where id=participant_no::int) is null then 0
when ((select uuid from agent_groups where id=participant_no::int)) and participant_no in (select cast (t.jsonb ->> 'fkidAgent' as text) as Values from switchboard sw, json_array_elements(sw.tag::json) t) then 1 else 2 end) || ']') from chat_conversation_member where fkid_conversation=:id and participant_no<>:my and type In (2, 4) and is_removed=false
union select participant_no, participant_pbx, (select queue_name from queue where queue_number=(select queue from chat_conversation where id=:id)) as participant_name, 1 as type, (select '[' || (case when participant_no in (select cast (t.jsonb ->> 'fkidAgent' as text) as Values from switchboard sw, json_array_elements(sw.tag::json) t) then 1 else 2 end) || ']') from chat_conversation_member where fkid_conversation=:id and participant_no=:my and is_removed=false;", connDB))
                    {
                        x.Connection = connDB;
                        x.Parameters.Add(new NpgsqlParameter<int>("id", idCnv));
                        x.Parameters.Add(new NpgsqlParameter<string>("my", client.UserID));
                        await DBUtils.ExecuteReaderAsync(x, async (dr, _, _, token) =>
                        {
                            while (await dr.ReadAsync(token))
                            {
                                var nameChoice = dr.GetString(2);
                                // CanConnect is false when the queue is removed or the row type is
                                // not 0. Otherwise it is true for the caller's own row, when
                                // whisper is on, or according to the fifth column and
                                // sendMessages. For example, a non-caller row whose fifth column
                                // is 2, with sendMessages true, passes through the last clause
                                // because 2 differs from 0.
                                bool oper = !isRemoved && dr.GetInt32(3) == 0 && (
                                    dr.GetString(0) == client.UserID ||
                                    isWhisperer ||
                                    dr.GetInt32(4) != 2 || // external calls
                                    !sendMessages && dr.GetInt32(4) != 1 || // queue is control for outbound
                                    sendMessages && dr.GetInt32(4) != 0); // queue is configured for outbound
                                var result = new ChatRecipient
                                {
                                    ExtNumber = dr.GetString(0),
                                    BridgeNumber = dr.GetString(1),
                                    Name = nameChoice,
                                    RecipientType = (ChatRecipientType)dr.GetInt32(3),
                                    CanConnect = oper
                                };
                                // On the caller's own row, a "*" name is replaced by the client's
                                // first and last name, and the client's email is attached.
                                if (result.ExtNumber == client.UserID)
                                {
                                    result.Name = nameChoice == "*"
                                        ? client.FirstName + " " + client.LastName
                                        : nameChoice;
                                    result.Email = client.Email;
                                }

                                me.Add(result);
                            }
                        }, token: token);
                    }

                    // When only one recipient row came back, the caller gets a new type-2 member
                    // row unless an active one with participant_no equal to UserID exists.
                    // taken_by_member_id is then set to it and its id is appended to
                    // taken_by_history as "id;". When other rows exist, the caller's existing
                    // type-2 row is reactivated and its name and email refreshed instead.
                    if (me.Count == 1)
                    {
                        using var dbCommand = new NpgsqlCommand(
                          @"insert into chat_conversation_member(fkid_conversation, participant_no, participant_pbx, participant_name, type)
select :id, :uuid, '', :upname||'[', 2 where not exists(select * from chat_conversation_member where not is_removed and type=2 and participant_no=:uuid and fkid_conversation=:id);
update chat_conversation set taken_by_member_id=(select id from chat_conversation_member where participant_no=:uuid and fkid_conversation=:id and type=2 and is_removed=false), taken_by_history=taken_by_history||cast((select id from chat_conversation_member where participant_no=:uuid and fkid_conversation=:id and type=2) as varchar)||';'
where id=:id and not exists(select * from chat_conversation where id=:id and taken_by_member_id=(select id from chat_conversation_member where type=2 and participant_no=:uuid and fkid_conversation=:id and is_removed=false));", connDB);

                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("id", idCnv));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("uuid", client.UserID));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("upname", client.FirstName + " " + client.LastName));
                        
                        await dbCommand.ExecuteNonQueryAsync(token);
                    }
                    else // update records with missing information
                    {
                        using var dbCommand = new NpgsqlCommand(
                            "update chat_conversation_member set is_removed=false, participant_name=:pname, participant_email=:pemail, participant_wrtc_uri=:pcontacturi where fkid_conversation=:id and type=2 and participant_no=:uuid;", connDB);
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("id", idCnv));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("uuid", client.UserID));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("pname", client.FirstName + " " + client.LastName));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("pemail", client.Email));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("pcontacturi", ""));

                        await dbCommand.ExecuteNonQueryAsync(token);
                    }

                    // The first recipient read is passed on as the agent, together with the
                    // queue's logged-in clients and the queue number.
                    await DoDbTakeOver(connDB, idCnv, idAgent, me.FirstOrDefault(), anoClients, qNo, token);
                }, token);
                resp = Acknowledges.Success();
#else
                var scope = new AgentTakeOverContext { client = client, idCnv = idCnv, resp = resp };
                await DBUtils.ExecuteActionAsync(scope.TakeOverAgentConversation, token);
                resp = scope.resp;
#endif

                Log.LogInformation("AgentTakesOverChat: finished with result {Response}", resp);
                
                return resp;
            }
            catch (Exception e)
            {
                // Releasing the reservation on failure lets a later takeover of the same
                // conversation try again.
                lock (_takenConversions)
                    _takenConversions.Remove(idCnv);

                Log.LogException(e);
                return Acknowledges.ExceptionOccured(e, nameof(AgentTakesOverChat));
            }
        }

        /// <summary>
        /// Points a visitor's session at a new agent by setting WRTC_DEFAULT_DESTINATION. When the
        /// session also holds a customer email, it sets WRTC_DEFAULT_DISPLAY_NAME from the contact
        /// found for that email. A null client, session or user leaves everything unchanged.
        /// </summary>
        static void ChangeWrtcDestination(IClient anoClient, string user, int dnhash)
        {
            var session = anoClient?.Session;
            if (session == null || user == null) return;

            session["WRTC_DEFAULT_DESTINATION"] = user;

            // The "as string" casts turn non-string session values into null, which counts as no
            // email or name.
            string customerEmail = session["CLIENT_EMAIL"] as string;
            string customerName = session["CLIENT_NAME"] as string;

            if (!string.IsNullOrWhiteSpace(customerEmail))
            {
                var wrtc = new ChatRecipient
                {
                    Email = customerEmail,
                    RecipientType = ChatRecipientType.CRT_Anonymous
                };
                // A dnhash of 0 is resolved from the DN of user, and becomes 0 again when no DN
                // matches.
                if (dnhash == 0)
                {
                    dnhash = ObjectModel.InvokeOnDNType<int, DN>(user, x => x?.ID ?? 0);
                }

                var contact = ContactByRecipient(wrtc, dnhash);
                if (contact != null)
                {
                    // The display name follows ClientManager.PhonebookLastFirst for the order of
                    // first and last name.
                    session["WRTC_DEFAULT_DISPLAY_NAME"] = contact.GetDisplayName(ClientManager.PhonebookLastFirst);
                }
            }
        }
        /// <summary>
        /// Convenience overload that takes the destination user and DNHash from the agent's client.
        /// </summary>
        static void ChangeWrtcDestination(IClient anoClient, IClient extClient)
        {
            ChangeWrtcDestination(anoClient, extClient.UserID, extClient.DNHash);
        }

#if !MYPHONESERVER // second copy, of another revision (chat_queue, customer and device ids): a transfer runs in TransferChatScope (ChatManager.TransferChat.cs), entered from ChatManager.Entry.cs
        /// <summary>
        /// Moves a conversation into the group queue derived from the target's number and records a
        /// transfer message. It builds the transfer notification from fresh party info and finds
        /// the target's logged-in clients. For an external conversation, the member collected as
        /// toRemove is sent a removal notice unless the replacer stays. A queue whose chat_on is
        /// false or null yields InvalidQueue.
        /// </summary>
        internal static async Task<IExtensible> TransferChatToGroup(IClient replacer, int idCnv, ChatRecipient target, CancellationToken token)
        {
            var replaceMe = replacer.UserID;
            var isExternal = false;
            string party = null;
            string queue = null;
            string cnvGid = null;
            var ok = true;
            bool meMonitoring = false;
            var toAdd = new List<ChatRecipient>();
            IEnumerable<IClient> anoClients = null;
            int idCustomer = 0;
            ChatRecipient toRemove = null;
            bool meStillHere = false;
            var result = Acknowledges.Success();
            var members = new Dictionary<int, ChatRecipient>();

            await DBUtils.ExecuteActionAsync(async (connDB, token) =>
            {
                {
                    // One batch updates the queue first and then reads, in order: the conversation
                    // row, the queue's chat_on, the active type-0 and type-2 members ordered by
                    // type, and the active members of all other types. The queue update is skipped
                    // when chat_on is found false or null.
                    using var dbCommand = new NpgsqlCommand($@"update chat_conversation set queue=:queue, queue_hg=:queue_hg where id=:id and not exists(select * from chat_queue where queue_number=:queue and chat_on is not true);
select is_external, party, queue, cnv_gid from chat_conversation where id=:id;
select chat_on from chat_queue where queue_number=:queue;
select participant_no, participant_pbx, type, participant_name from chat_conversation_member where fkid_conversation=:id and type in (0,2) and is_removed=false order by type;
select id, fkid_customer, participant_no, participant_pbx, participant_email, participant_wrtc_uri, type, participant_name, device_info, member_gid from chat_conversation_member where fkid_conversation=:id and type not in(0,2) and is_removed=false", connDB);
                    dbCommand.Parameters.Add(new NpgsqlParameter<int>("id", idCnv));
                    // The group queue name is the target number up to '@' plus "_g", so "7@b1"
                    // becomes "7_g", and queue_hg is cleared to null.
                    dbCommand.Parameters.Add(new NpgsqlParameter<string>("queue", target.ExtNumber.Split('@')[0] + "_g"));
                    dbCommand.Parameters.Add(new NpgsqlParameter<int?>("queue_hg", null));

                    await DBUtils.ExecuteReaderAsync(dbCommand, async (dr, _, _, token) =>
                    {
                        if (await dr.ReadAsync(token))
                        {
                            isExternal = dr.GetBoolean(0);
                            party = dr.GetString(1);
                            queue = dr.IsDBNull(2) ? null : dr.GetString(2);
                            cnvGid = dr.IsDBNull(3) ? null : dr.GetGuid(3).ToString();
                        }

                        // Only a chat_on row that exists and is null or false rejects the
                        // transfer. When the queue has no row at all, reading carries on.
                        if (await dr.NextResultAsync(token) && await dr.ReadAsync(token))
                            if (dr.IsDBNull(0) || !dr.GetBoolean(0))
                            {
                                result = Acknowledges.InvalidQueue();
                                ok = false;
                                return;
                            }

                        if (!await dr.NextResultAsync(token))
                            return;

                        while (await dr.ReadAsync(token))
                        {
                            var recipient = new ChatRecipient
                            {
                                ExtNumber = dr.GetString(0),
                                BridgeNumber = dr.GetString(1),
                                RecipientType = (ChatRecipientType)dr.GetInt32(2),
                                Name = dr.GetString(3),
                                IsMonitoring = false,
                                IsModerator = true,
                                CanConnect = (ChatRecipientType)dr.GetInt16(2) == ChatRecipientType.CRT_Local
                            };
                            // In an external conversation, each type-0 or type-2 row overwrites
                            // toRemove, so the last row read, with type 2 sorted after 0, is the
                            // one removed. In an internal conversation, every row is collected
                            // into toAdd.
                            if (isExternal)
                                toRemove = recipient;
                            else
                                toAdd.Add(recipient);
                        }

                        if (!await dr.NextResultAsync(token))
                            return;

                        // Members of other types are keyed by member id. device_info is read
                        // without a null check, so a null there throws.
                        while (await dr.ReadAsync(token))
                        {
                            var id = dr.GetInt32(0);
                            var rectype = (ChatRecipientType)dr.GetInt16(6);
                            members[id] = new ChatRecipient
                            {
                                IdRecipient = id,
                                IdCustomer = dr.GetInt32(1),
                                ExtNumber = dr.IsDBNull(2) ? "" : dr.GetString(2),
                                BridgeNumber = dr.IsDBNull(3) ? "" : dr.GetString(3),
                                Email = dr.IsDBNull(4) ? "" : dr.GetString(4),
                                IpAddress = dr.IsDBNull(5) ? "" : dr.GetString(5),
                                RecipientType = rectype,
                                Name = dr.IsDBNull(7) ? "" : dr.GetString(7),
                                IsRemoved = false,
                                IsMonitoring = false,
                                IdDevice = dr.GetString(8),
                                MemberGid = dr.IsDBNull(9) ? null : dr.GetGuid(9)
                            };
                        }
                    }, token: token);
                }
                // After an invalid queue, nothing else is written and result carries InvalidQueue
                // back out.
                if (!ok) return;
                {
                    // A type-100 message is logged under the replacer's type-0 member, plus a
                    // hidden participant row. That row is tied to the highest message id in the
                    // table, so it depends on no other message insert slipping in between.
                    using var dbCommand = new NpgsqlCommand($@"insert into chat_message(fkid_chat_conversation, device, time_sent, message_type, message, fkid_chat_conversation_member) values (:id, :my, now(), 100, 'Transfered To External By', (select id from chat_conversation_member where fkid_conversation=:id and participant_no=:my and type=0));
insert into chat_participant(fkid_chat_conversation_member, fkid_message, is_received, is_sender, is_visible) values((select id from chat_conversation_member where fkid_conversation=:id and participant_no=:my and type=0), (select id from chat_message order by id desc limit 1), true, false, false);", connDB);
                    dbCommand.Parameters.Add(new NpgsqlParameter<int>("id", idCnv));
                    dbCommand.Parameters.Add(new NpgsqlParameter<string>("my", replacer.UserID));

                    await dbCommand.ExecuteNonQueryAsync(token);
                }

                // The notification carries the conversation as the replacer sees it after the
                // queue change, with IdNew left null.
                var chatTransferred = new ResponseConversationTransferred
                {
                    IdNew = null,
                    PartyInfo = new ResponseConversationInfo
                    {
                        Conversation = await ChatPartyInfoById(replaceMe, idCnv, 0, replacer, token)
                    }
                };
                // The message is serialized once and the same bytes are reused for every client
                // notified.
                var chatTransferredBytes = ClientManager.serializer.Serialize(chatTransferred);
                var conf = ConfigurationManager.SwitchboardKeeper.Get(replacer.DNHash, new Func<Switchboard, object>(x => x.GenericMediaRouting));

                // The replacer's switchboard GenericMediaRouting setting decides which logged-in
                // clients count as having rights to the target group number.
                anoClients = (await DBUtils.GetClientsWithRights(conf, target.ExtNumber.Split('@')[0], ClientRoles.Logined));
                var isTargetOnline = anoClients.Any();

                if (!isExternal)
                    foreach (var p in toAdd)
                    {
                        // With no matching member, FirstOrDefault on the dictionary returns the
                        // default pair, and the comparison below detects that.
                        var alreadyExisted = members.FirstOrDefault(x => x.Value.ExtNumber == p.ExtNumber);
                        var member = new ChatRecipient
                        {
                            ExtNumber = p.ExtNumber,
                            BridgeNumber = p.BridgeNumber,
                            RecipientType = p.RecipientType,
                            Name = p.Name,
                            IsRemoved = false,
                            IsMonitoring = false,
                            IsModerator = p.IsModerator,
                            CanConnect = (ChatRecipientType)p.RecipientType == ChatRecipientType.CRT_Local,
                            MemberGid = Guid.NewGuid()
                        };
                        // When the replacer is among the rows to add, they stay in the
                        // conversation and any pending removal is cancelled. Other rows not yet
                        // among the members are added to the notification as non-deletable
                        // recipients with a fresh MemberGid.
                        if (p.ExtNumber == replaceMe)
                        {
                            // will replace me because I'm exiting and joining group as a moderator
                            meStillHere = true;
                            toRemove = null; // cancel removal if any
                        }
                        else if (alreadyExisted.Equals(default(KeyValuePair<int, ChatRecipient>)))
                        {
                            chatTransferred.PartyInfo.Conversation.Recipients.Add(new ChatRecipientEx
                            {
                                Recipient = member,
                                CanBeDeleted = false,
                                CanAddUsers = false,
                                IsAnonymousActive = member.ExtNumber == null,
                                IsRemoved = false
                            });
                        }
                    }

                if (meMonitoring)
                    if (isTargetOnline)
                    {
                        toAdd.Where(p =>
                            p.ExtNumber != replaceMe).AsyncParallelForEach(p =>
                          {
                              var tc =
                                 anoClients.FirstOrDefault(x => x.UserID == p.ExtNumber);
                              if (tc != null)
                              {
                                  SetCurrentConversation(tc, chatTransferred.PartyInfo.Conversation);
                                  tc.Session["LIVECHAT_WRTC_DEFAULT"] = cnvGid;
                                  tc.NotifyItselfAsync(chatTransferred, chatTransferredBytes);
                              }
                          });

                        using var dbCommand = new NpgsqlCommand(@"update chat_conversation set queue = (select queue_number from queue where queue_number=:queue and switchboard_id=(select switchboard_id from queue where queue_number=(select queue from chat_conversation where id=:id1))) where id=:id1;", connDB);
                        if (target.IdRecipient is null or 0)
                            if (target.ExtNumber != null)
                                dbCommand.CommandText = "update chat_conversation set queue=(select queue_number from queue where idrecipient=:idrcp) where id=:id;";
                            else
                                dbCommand.CommandText = "update chat_conversation set queue=:queue where id=:id;";

                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("id", idCnv));
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("id1", idCnv));
                        dbCommand.Parameters.Add(new NpgsqlParameter<int?>("idrcp", target.IdRecipient));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("queue", target.ExtNumber));

                        await dbCommand.ExecuteNonQueryAsync(token);
                    }
            }, token);

            if (!ok)
                return result;

            // The removal notice goes to the logged-in clients of toRemove's number only when the
            // replacer is not staying and toRemove has a number.
            if (!meStillHere)
            {
                if (toRemove?.ExtNumber != null)
                {
                    var crossRemover =
                        new NotificationConversationRemoved
                        {
                            IdConversation = idCnv
                        };

                    var crossBytes = ClientManager.serializer.Serialize(crossRemover);
                    ClientManager.FindLoggedInClient(toRemove.ExtNumber).NotifyClientsAsync(crossRemover, crossBytes);
                }
            }

            return result;
        }
#endif

        /// <summary>
        /// Hands a conversation from the replacer to recp. It makes recp a member (new row or
        /// reused existing row), logs transfer messages with participant rows, marks the replacer's
        /// type-0 membership removed and drops its entry from recipients, then marks the
        /// conversation started. Afterwards it notifies recp's clients, the gateway or queue
        /// monitors, and locals who became removed. Returns Success, InvalidChat when the replacer
        /// is not a member, or ExceptionOccured.
        /// </summary>
        internal static async Task<IExtensible> TransferChatTo(IClient replacer, int idCnv, ChatRecipient recp, CancellationToken token)
        {
            var replaceMe = replacer.UserID;
            var result = Acknowledges.Success();
            List<IClient> anoClients = null;
            bool ok = true;
            bool isExternal = false;
            bool meRemoved = false;
            string party = null;
            string queue = null;
            bool meMonitoring = false;
            int myId = 0;
            int toRemoveId = 0;
            string myGid = null;
            var idmember = 0;
            string cnvGid = null;
            NotificationChatTransferred chatTransferred = null;
            byte[] chatTransferredBytes = null;
            var members = new Dictionary<int, ChatRecipient>();
            try
            {
                // recp's null text fields are set to "" on the caller's own object, so every
                // parameter below is non-null. A recipient with no type and no bridge is treated
                // as CRT_Local.
                recp.Name ??= "";
                recp.BridgeNumber ??= "";
                recp.Email ??= "";
                recp.ExtNumber ??= "";
                recp.IpAddress ??= "";
                recp.PhoneNumber ??= "";
                if (recp.RecipientType == null && recp.BridgeNumber == "")
                    recp.RecipientType = ChatRecipientType.CRT_Local;
                Log.LogInformation("TransferChatTo({Value}, {Id}, {Recipient})", replaceMe, idCnv, recp);
#if !MYPHONESERVER // database step of another revision (customer and device ids, switchboard): it runs in TransferChatScope (ChatManager.TransferChat.cs)
                await DBUtils.ExecuteActionAsync(async (connDB, token) =>
                {
                    // One row supplies the replacer's type-0 member id, is_external, party, queue,
                    // the replacer's type-3 member id (whose presence sets meMonitoring), any
                    // existing member id for recp's number and pbx, the replacer's member_gid and
                    // cnv_gid. A missing conversation gives no row and leaves myId at 0.
                    using var dbCam = new NpgsqlCommand(
                        $"select (select id from chat_conversation_member where type=0 and participant_no=:my and fkid_conversation=:id), is_external, party, (select queue from chat_conversation where id=:id), (select id from chat_conversation_member where type=3 and participant_no=:my and fkid_conversation=:id), (select id from chat_conversation_member where participant_no = :num and participant_pbx = :pbx and fkid_conversation = :id), (select member_gid from chat_conversation_member where participant_no=:my and fkid_conversation=:id), (select cnv_gid from chat_conversation where id=:id) from chat_conversation where id=:id", connDB);
                    dbCam.Parameters.Add(new NpgsqlParameter<int>("id", idCnv));
                    dbCam.Parameters.Add(new NpgsqlParameter<string>("my", replaceMe));
                    dbCam.Parameters.Add(new NpgsqlParameter<string>("num", recp.ExtNumber));
                    dbCam.Parameters.Add(new NpgsqlParameter<string>("pbx", recp.BridgeNumber));

                    await DBUtils.ExecuteReaderAsync(dbCam, async (dr, _, _, token) =>
                    {
                        while (await dr.ReadAsync(token))
                        {
                            myId = dr.IsDBNull(0) ? 0 : dr.GetInt32(0);
                            isExternal = dr.GetBoolean(1);
                            party = dr.GetString(2);
                            queue = dr.IsDBNull(3) ? null : dr.GetString(3);
                            meMonitoring = !dr.IsDBNull(4) && dr.GetInt32(4) > 0;
                            toRemoveId = dr.IsDBNull(5) ? 0 : dr.GetInt32(5);
                            myGid = dr.IsDBNull(6) ? null : dr.GetGuid(6).ToString();
                            cnvGid = dr.IsDBNull(7) ? null : dr.GetGuid(7).ToString();
                        }
                    }, token: token);

                    // Without a type-0 membership for the replacer, the call stops with
                    // InvalidChat before writing anything.
                    if (myId == 0)
                    {
                        result = Acknowledges.InvalidChat();
                        ok = false;
                        return;
                    }

                    // A recp who is not yet a member gets a new member row whose id is kept in
                    // idmember. An existing row is reused and rewritten further down.
                    if (toRemoveId == 0)
                    {
                        using var dbCommand = new NpgsqlCommand(
                            "insert into chat_conversation_member(fkid_conversation, participant_no, participant_pbx, participant_email, participant_name, participant_phone, participant_wrtc_uri, participant_ip, type) values(:id, :num, :pbx, :email, :pname, :phone, :wrtc, :ip, :rt) returning id", connDB);
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("id", idCnv));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("num", recp.ExtNumber));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("pbx", recp.BridgeNumber));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("email", recp.Email));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("pname", recp.Name));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("phone", recp.PhoneNumber));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("wrtc", recp.Wrtc));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("ip", recp.IpAddress));
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("rt", (int)recp.RecipientType));

                        idmember = (int)await dbCommand.ExecuteScalarAsync(token);
                    }
                    // The first transfer message is authored by the replacer's member row with
                    // type CM_Transfer.
                    using (var dbCommand = new NpgsqlCommand(
                        "insert into chat_message(fkid_chat_conversation, device, time_sent, message_type, message, fkid_chat_conversation_member) values (:id, :my, now(), :mt, :trantype, :mem)", connDB))
                    {
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("id", idCnv));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("my", replaceMe));
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("mt", (int)ChatMessageType.CMT_Transferred));
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("mem", myId));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("trantype", "Trasfered By"));

                        await dbCommand.ExecuteNonQueryAsync(token);
                    }

                    // recp's member row gets a visible, received participant row on the
                    // conversation's newest message by time_sent, which is the message just
                    // inserted.
                    using (var dbCommand = new NpgsqlCommand(@"insert into chat_participant(fkid_chat_conversation_member, fkid_message, is_received, is_sender, is_visible) values(:mid, (select id from chat_message where fkid_chat_conversation=:id order by time_sent desc limit 1), true, false, true);", connDB))
                    {
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("id", idCnv));
                        dbCommand.Parameters.Add(new NpgsqlParameter("mid", NpgsqlDbType.Integer));
                        dbCommand.Parameters["mid"].Value = toRemoveId != 0 ? toRemoveId : idmember;

                        await dbCommand.ExecuteNonQueryAsync(token);
                    }

                    // The second transfer message is followed by a hidden participant row for the
                    // replacer, tied to the highest message id in the whole table.
                    using (var dbCommand = new NpgsqlCommand(@"insert into chat_message(fkid_chat_conversation, device, time_sent, message_type, message, fkid_chat_conversation_member) values (:id, :my, now(), :mt, :trantype, :mem)", connDB))
                    {
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("id", idCnv));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("my", replaceMe));
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("mt", (int)ChatMessageType.CMT_Transferred));
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("mem", myId));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("trantype", "Trasfering To"));
                        await dbCommand.ExecuteNonQueryAsync(token);
                    }

                    using (var dbCommand = new NpgsqlCommand(@"insert into chat_participant(fkid_chat_conversation_member, fkid_message, is_received, is_sender, is_visible) values((select id from chat_conversation_member where fkid_conversation=:id and participant_no=:my and type=0), (select id from chat_message order by id desc limit 1), true, false, false);", connDB))
                    {
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("id", idCnv));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("my", replaceMe));

                        await dbCommand.ExecuteNonQueryAsync(token);
                    }

                    // When recp was already a member, that row is overwritten with recp's data and
                    // type, and the recipients entry for it is swapped.
                    if (toRemoveId != 0)
                    {
                        using (var dbCommand = new NpgsqlCommand(
                            "update chat_conversation_member set participant_no=:num, participant_pbx=:pbx, participant_email=:email, participant_name=:pname, participant_phone=:phone, participant_wrtc_uri=:wrtc, participant_ip=:ip,type=:rt where fkid_conversation=:id and id=:toRemoveId", connDB))
                        {
                            dbCommand.Parameters.Add(new NpgsqlParameter<int>("id", idCnv));
                            dbCommand.Parameters.Add(new NpgsqlParameter<string>("num", recp.ExtNumber));
                            dbCommand.Parameters.Add(new NpgsqlParameter<string>("pbx", recp.BridgeNumber));
                            dbCommand.Parameters.Add(new NpgsqlParameter<string>("email", recp.Email));
                            dbCommand.Parameters.Add(new NpgsqlParameter<string>("pname", recp.Name));
                            dbCommand.Parameters.Add(new NpgsqlParameter<string>("phone", recp.PhoneNumber));
                            dbCommand.Parameters.Add(new NpgsqlParameter<string>("wrtc", recp.Wrtc));
                            dbCommand.Parameters.Add(new NpgsqlParameter<string>("ip", recp.IpAddress));
                            dbCommand.Parameters.Add(new NpgsqlParameter<int>("rt", (int)recp.RecipientType));
                            dbCommand.Parameters.Add(new NpgsqlParameter<int>("toRemoveId", toRemoveId));

                            await dbCommand.ExecuteNonQueryAsync(token);
                        }

                        using (var dbCommand = new NpgsqlCommand(
                            $"update chat_conversation set recipients=replace(recipients,:old,:new) where id=:id"
                            , connDB))
                        {
                            dbCommand.Parameters.Add(new NpgsqlParameter<int>("id", idCnv));
                            // Both entries use the form "m{id}=ext:{number}@{bridge}". Because the
                            // bridge was normalized to "", id 12 with number "101" gives
                            // "m12=ext:101@".
                            dbCommand.Parameters.Add(new NpgsqlParameter<string>("old", "m" + toRemoveId + "=" + (recp.ExtNumber == null ? (recp.PhoneNumber == null ? (recp.Email == null ? "wrtc" : "email") : "sms") : "ext:" + recp.ExtNumber + (recp.BridgeNumber != null ? "@" + recp.BridgeNumber : ""))));
                            dbCommand.Parameters.Add(new NpgsqlParameter<string>("new", "m" + toRemoveId + "=" + (recp.ExtNumber == null ? (recp.PhoneNumber == null ? (recp.Email == null ? "wrtc" : "email") : "sms") : "ext:" + recp.ExtNumber + (recp.BridgeNumber != null ? "@" + recp.BridgeNumber : ""))));

                            await dbCommand.ExecuteNonQueryAsync(token);
                        }

                        using (var dbCommand = new NpgsqlCommand(@"insert into chat_message(fkid_chat_conversation, device, time_sent, message_type, message, fkid_chat_conversation_member) values (:id, :my, now(), :mt, :trantype, :mem)", connDB))
                        {
                            dbCommand.Parameters.Add(new NpgsqlParameter<int>("id", idCnv));
                            dbCommand.Parameters.Add(new NpgsqlParameter<string>("my", replaceMe));
                            dbCommand.Parameters.Add(new NpgsqlParameter<int>("mt", (int)ChatMessageType.CMT_Transferred));
                            dbCommand.Parameters.Add(new NpgsqlParameter<int>("mem", myId));
                            dbCommand.Parameters.Add(new NpgsqlParameter<string>("trantype", "[name]removed and replaced by [name] as a moderator"));
                            await dbCommand.ExecuteNonQueryAsync(token);
                        }
                    }
                    // Marks the replacer's type-0 membership removed, then rebuilds recipients
                    // without the entry "m{id}=ext:{number}" plus "@{pbx}" when a pbx is set. If
                    // nothing remains, recipients becomes "0". For example,
                    // "m5=ext:100@b1;m9=ext:200" loses member 5 (number 100, pbx b1) and becomes
                    // "m9=ext:200". The member row is flagged, not deleted, so the second
                    // statement can still read its id and number.
                    using (var dbCommand = new NpgsqlCommand(@"update chat_conversation_member set is_removed=true where fkid_conversation=:id and participant_no=:my and type=0;update chat_conversation set recipients=(select case when (select string_agg(split, ';') from unnest(string_to_array((select recipients from chat_conversation where id=:id), ';')) split where split!='m'||(select id from chat_conversation_member where type=0 and participant_no=:my and fkid_conversation=:id)||'=ext:'||(select participant_no from chat_conversation_member where participant_no=:my and fkid_conversation=:id)||(case when (select coalesce(participant_pbx, '')='' from chat_conversation_member where participant_no=:my and fkid_conversation=:id) then '' else cast('@'||participant_pbx as text) end))='' then '0' else (select string_agg(split, ';') from unnest(string_to_array((select recipients from chat_conversation where id=:id), ';')) split where split!='m'||(select id from chat_conversation_member where type=0 and participant_no=:my and fkid_conversation=:id)||'=ext:'||(select participant_no from chat_conversation_member where participant_no=:my and fkid_conversation=:id)||(case when (select coalesce(participant_pbx, '')='' from chat_conversation_member where participant_no=:my and fkid_conversation=:id) then '' else cast('@'||participant_pbx as text) end)) end) where id=:id", connDB))
                    {
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("id", idCnv));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("my", replaceMe));

                        await dbCommand.ExecuteNonQueryAsync(token);
                    }

                    // Sets is_concept false and chat_started true, and appends an entry for recp's
                    // number to recipients, only for the conversation whose id passes the subquery
                    // test on the member row.
                    using (var dbCommand = new NpgsqlCommand(
                        @"update chat_conversation set is_concept=false,chat_started=true, recipients=recipients||';m'||:ext||'=ext:' from(select participant_no, participant_pbx from chat_conversation_member where id=:id)err where err.participant_pbx is null or not((SELECT a.recipients||';m'||:ext||'=ext:'||:ext FROM chat_conversation b, unnest(string_to_array(recipients, ';')) a (recipients) where id=:id) like '%'||(err.participant_no||case when err.participant_pbx is null then '' else cast('@'||err.participant_pbx as text) end) || '%') and id=:id;",
                        connDB))
                    {
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("id", idCnv));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("ext", recp.ExtNumber));
                        await dbCommand.ExecuteNonQueryAsync(token);
                    }

                    // When an external conversation goes to an external recipient, each active
                    // type-2 member's number is hashed with ToSHA256 to find that visitor's
                    // logged-in sessions. Their default destination is set to the replacer's
                    // UserID.
                    if (isExternal && recp.RecipientType == ChatRecipientType.CRT_External)
                    {
                        using (var dbCommand = new NpgsqlCommand("select id, participant_no from chat_conversation_member where fkid_conversation=:id and type=2 and is_removed=false", connDB))
                        {
                            dbCommand.Parameters.Add(new NpgsqlParameter<int>("id", idCnv));
                            await DBUtils.ExecuteReaderAsync(dbCommand, async (dr, _, _, token) =>
                            {
                                while (await dr.ReadAsync(token))
                                {
                                    var sha256 = ToSHA256(dr.GetString(1));
                                    foreach (var c in ClientManager.FindLoggedInClientBySessionId(sha256))
                                        c.Session["WRTC_DEFAULT_DESTINATION"] = replaceMe;
                                }
                            }, token: token);
                        }
                    }
                    // A snapshot of active members keyed by id, taken before notifying, is used
                    // later to spot locals whose removal state changed.
                    using (var dbCommand = new NpgsqlCommand("select id, fkid_customer, participant_no, participant_pbx, participant_email, participant_wrtc_uri, type, participant_name, device_info, member_gid from chat_conversation_member where fkid_conversation=:id and is_removed=false", connDB))
                    {
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("id", idCnv));

                        await DBUtils.ExecuteReaderAsync(dbCommand, async (dr, _, _, token) =>
                        {
                            while (await dr.ReadAsync(token))
                            {
                                var id = dr.GetInt32(0);
                                members[id] = new ChatRecipient
                                {
                                    IdRecipient = id,
                                    IdCustomer = dr.GetInt32(1),
                                    ExtNumber = dr.IsDBNull(2) ? "" : dr.GetString(2),
                                    BridgeNumber = dr.IsDBNull(3) ? "" : dr.GetString(3),
                                    Email = dr.IsDBNull(4) ? "" : dr.GetString(4),
                                    IpAddress = dr.IsDBNull(5) ? "" : dr.GetString(5),
                                    RecipientType = (ChatRecipientType)dr.GetInt16(6),
                                    Name = dr.IsDBNull(7) ? "" : dr.GetString(7),
                                    IsRemoved = false,
                                    IsMonitoring = false,
                                    IdDevice = dr.GetString(8),
                                    MemberGid = dr.IsDBNull(9) ? null : dr.GetGuid(9)
                                };
                            }
                        }, token: token);
                    }

                    // The notification is built after all writes, so it reflects the new
                    // membership as seen by the replacer, and it is serialized once.
                    chatTransferred = new NotificationChatTransferred
                    {
                        PartyInfo = await ChatPartyInfoById(replaceMe, idCnv, 0, replacer, token)
                    };
                    chatTransferredBytes = ClientManager.serializer.Serialize(chatTransferred);

                    var conf = ConfigurationManager.SwitchboardKeeper.Get(replacer.DNHash, x => x.GenericMediaRouting);
                    // recp's logged-in clients are found with the replacer's switchboard routing
                    // setting, and the result is materialized once for the later loops.
                    anoClients = (await DBUtils.GetClientsWithRights(conf, recp.ExtNumber, ClientRoles.Logined)).ToList();

                    // When the replacer is monitoring, recp's clients are notified right away
                    // unless recp is the replacer. The queue is then moved to recp's number only
                    // if that queue exists on the same switchboard as the current one, and
                    // otherwise the subquery sets it to null.
                    if (meMonitoring)
                    {
                        if (anoClients.Any())
                        {
                            if (recp.ExtNumber != replaceMe)
                                anoClients.AsyncParallelForEach(tc =>
                                {
                                    SetCurrentConversation(tc, chatTransferred.PartyInfo);
                                    tc.Session["LIVECHAT_WRTC_DEFAULT"] = cnvGid;
                                    tc.NotifyItselfAsync(chatTransferred, chatTransferredBytes);
                                });
                        }
                        using (var dbCommand =
                           new NpgsqlCommand(
                               $@"update chat_conversation set is_concept=false,chat_started=true,queue=(select queue_number from queue where queue_number=:queue and switchboard_id=(select switchboard_id from queue where queue_number=(select queue from chat_conversation where id=:id1))) where id=:id1;", connDB))
                        {
                            dbCommand.Parameters.Add(new NpgsqlParameter<int>("id", idCnv));
                            dbCommand.Parameters.Add(new NpgsqlParameter<int>("id1", idCnv));
                            dbCommand.Parameters.Add(new NpgsqlParameter<string>("queue", recp.ExtNumber));

                            await dbCommand.ExecuteNonQueryAsync(token);
                        }
                    }
                }, token);
#else
                var scope = new TransferChatScope { replacer = replacer, replaceMe = replaceMe, recp = recp, idCnv = idCnv, members = members, result = result, ok = true };
                await DBUtils.ExecuteActionAsync(scope.TransferChatTo, token);
                (result, ok, anoClients, isExternal, meRemoved, party, queue, meMonitoring, myId, toRemoveId, myGid, idmember, cnvGid, chatTransferred, chatTransferredBytes) =
                    (scope.result, scope.ok, scope.anoClients?.ToList(), scope.isExternal, scope.meRemoved, scope.party, scope.queue, scope.meMonitoring, scope.myId, scope.toRemoveId, scope.myGid, scope.idmember, scope.cnvGid, scope.chatTransferred, scope.chatTransferredBytes);
#endif

                // Notifications go out only after the database work succeeded.
                if (ok)
                {
                    if (anoClients?.Count > 0)
                    {
                        anoClients.AsyncParallelForEach(tc =>
                        {
                            // Only the client matching recp (by number, by phone, or by
                            // number@bridge depending on whether a member row was reused) gets the
                            // conversation set as current. Every client gets the cnv_gid in
                            // LIVECHAT_WRTC_DEFAULT and the notification.
                            if ((toRemoveId == 0 && tc.UserID == recp.ExtNumber) || (toRemoveId != 0 && recp.ExtNumber == null && tc.UserID == recp.PhoneNumber) || (toRemoveId != 0 && recp.ExtNumber != null && tc.UserID == recp.ExtNumber + (recp.BridgeNumber != null ? "@" + recp.BridgeNumber : "")))
                                SetCurrentConversation(tc, chatTransferred.PartyInfo);

                            tc.Session["LIVECHAT_WRTC_DEFAULT"] = cnvGid;
                            tc.NotifyItselfAsync(chatTransferred, chatTransferredBytes);
                        });

                        if (chatTransferred != null)
                        {
                            // The same clients also receive a reduced copy made by
                            // FilterOutForExternal, in which TransferredBy keeps only its name,
                            // id, type, gid and basic contact fields.
                            var forExternal = new NotificationChatTransferred
                            {
                                PartyInfo = FilterOutForExternal(chatTransferred.PartyInfo),
                                TransferredBy = new ChatRecipient
                                {
                                    Name = chatTransferred.TransferredBy?.Name,
                                    IdRecipient = chatTransferred.TransferredBy?.IdRecipient,
                                    RecipientType = chatTransferred.TransferredBy?.RecipientType,
                                    MemberGid = chatTransferred.TransferredBy?.MemberGid
                                }
                            };
                            if (chatTransferred.TransferredBy?.Contact is not null)
                            {
                                forExternal.TransferredBy.Contact = new Contact
                                {
                                    ContactType = chatTransferred.TransferredBy.Contact.ContactType,
                                    FirstName = chatTransferred.TransferredBy.Contact.FirstName,
                                    LastName = chatTransferred.TransferredBy.Contact.LastName,
                                    Id = chatTransferred.TransferredBy.Contact.Id,
                                    Action = ActionType.FullUpdate,
                                    ContactImage = chatTransferred.TransferredBy.Contact.ContactImage,
                                };
                            }

                            var forExternalBytes = ClientManager.serializer.Serialize(forExternal);
                            anoClients.NotifyClientsAsync(forExternal, forExternalBytes);
                        }
                    }
                    else
                    {
                        // When none of recp's clients is online, the full notification goes to the
                        // gateway service, provided one is configured and the conversation has an
                        // external member.
                        var partyExt = members.Values.FirstOrDefault(x => x.RecipientType.GetValueOrDefault() == ChatRecipientType.CRT_External);
                        if (ClientManager._gatewayService != null && chatTransferred != null &&
                            partyExt is not null)
                            ClientManager._gatewayService.SendNotification(chatTransferred,
                                ClientManager.serializer.Serialize(chatTransferred));
                    }

                    // Queue monitors get the transfer whenever the conversation belongs to a
                    // queue.
                    if (chatTransferred != null && queue != null)
                        QueueChatMonitoring.SendTransferred(queue, chatTransferred);

                    // Fresh party info drives the removal notices. A local recipient marked
                    // removed now but active in the snapshot gets NotificationConversationRemoved
                    // on its logged-in client. Offline members are skipped.
                    var newConversation = await ChatPartyInfoById(replaceMe, idCnv, 0, replacer, token);
                    var notif = new NotificationConversationRemoved
                    {
                        IdConversation = idCnv
                    };

                    var bytes = ClientManager.serializer.Serialize(notif);
                    if (newConversation != null)
                    {
                        if (meMonitoring && queue != null)
                        {
                            await QueueChatMonitoring.SendConversationChanged(queue,
                                new ResponseConversationInfo
                                {
                                    Conversation = newConversation,
                                    IsNew = false
                                });
                        }

                        foreach (var p in newConversation.Recipients.Where(x =>
                                    x.Recipient.IdRecipient.HasValue &&
                                    x.IsRemoved.GetValueOrDefault() &&
                                    x.Recipient.RecipientType == ChatRecipientType.CRT_Local)
                                .Where(x => members.TryGetValue(x.Recipient.IdRecipient.Value, out var m) && !m.IsRemoved))
                        {
                            var mem = ClientManager.FindLoggedInClient(p.Recipient.ExtNumber);
                            if (mem == null)
                                continue;

                            mem.NotifyClientsAsync(notif, bytes);
                        }
                    }
                    else
                    {
                        // When the replacer can no longer see the conversation, the replacer's own
                        // logged-in clients get the removal notice.
                        if (!meMonitoring || !meRemoved)
                        {
                            var client = ClientManager.FindLoggedInClient(replaceMe);
                            if (client != null)
                                client.NotifyClientsAsync(notif, bytes);
                        }
                    }

                    Log.LogInformation("TransferChatTo: successfully transfered");
                }
            }
            catch (Exception e)
            {
                Log.LogException(e);
                result = Acknowledges.ExceptionOccured(e, nameof(TransferChatTo));
            }

            return result;
        }

        /// <summary>
        /// Returns the participant_no of the conversation's type-2 member, taking the first row
        /// when several exist. It returns null when there is none or the value is not a string.
        /// </summary>
        internal static async Task<string> GetAnonymousIdbyIdCnv(int idCnv, CancellationToken token)
        {
            string sessionId = null;
            await DBUtils.ExecuteActionAsync(async (connDB, token) =>
            {
                using var dbCommand =
                    new NpgsqlCommand(
                        "select participant_no from chat_conversation_member where fkid_conversation = $1 and type=2;",
                        connDB);
                // The unnamed parameter fills $1, and its type is inferred from the int value.
                dbCommand.Parameters.Add(new NpgsqlParameter {Value = idCnv});
                await dbCommand.PrepareAsync(token);

                sessionId = await dbCommand.ExecuteScalarAsync(token) as string;
            }, token);
            return sessionId;
        }

        /// <summary>
        /// Builds a reduced copy of party info for the visitor side, leaving the input unchanged.
        /// Each recipient keeps its id, name, type, gid and removed/active flags, with delete and
        /// add rights turned off. Numbers, bridge and UserData are kept only for Local and
        /// Local_Pending recipients, and contacts are cut down to id, type, names and image with
        /// action FullUpdate. TakenBy is reduced the same way.
        /// </summary>
        internal static MyPhone.Notifications.ChatPartyInfo FilterOutForExternal(MyPhone.Notifications.ChatPartyInfo party)
        {
            var result = new MyPhone.Notifications.ChatPartyInfo
            {
                IdConversation = party.IdConversation,
                CnvGid = party.CnvGid,
                IsExternal = party.IsExternal,
                QueueName = party.QueueName,
                QueueNo = party.QueueNo,
            };

            foreach (var p in party.Recipients)
            {
                var theParty = new ChatRecipientEx
                {
                    CanAddUsers = false,
                    CanBeDeleted = false,
                    IsRemoved = p.IsRemoved,
                    IsAnonymousActive = p.IsAnonymousActive,
                    Recipient = new ChatRecipient
                    {
                        IdRecipient = p.Recipient.IdRecipient,
                        Name = p.Recipient.Name,
                        RecipientType = p.Recipient.RecipientType,
                        MemberGid = p.Recipient.MemberGid
                    }
                };
                if (theParty.Recipient.RecipientType is ChatRecipientType.CRT_Local or ChatRecipientType.CRT_Local_Pending)
                {
                    theParty.Recipient.BridgeNumber = p.Recipient.BridgeNumber;
                    theParty.Recipient.ExtNumber = p.Recipient.ExtNumber;
                    theParty.Recipient.UserData = p.Recipient.UserData;
                }

                if (p.Recipient.Contact is not null)
                {
                    theParty.Recipient.Contact = new Contact
                    {
                        Id = p.Recipient.Contact.Id,
                        ContactType = p.Recipient.Contact.ContactType,
                        Action = ActionType.FullUpdate,
                        ContactImage = p.Recipient.Contact.ContactImage,
                        FirstName = p.Recipient.Contact.FirstName,
                        LastName = p.Recipient.Contact.LastName,
                    };
                }
                result.Recipients.Add(theParty);
            }

            if (party.TakenBy is not null)
            {
                result.TakenBy = new ChatRecipient
                {
                    Name = party.TakenBy.Name,
                    IdRecipient = party.TakenBy.IdRecipient,
                    RecipientType = party.TakenBy.RecipientType,
                    MemberGid = party.TakenBy.MemberGid
                };
                if (party.TakenBy.Contact is not null)
                {
                    result.TakenBy.Contact = new Contact
                    {
                        ContactType = party.TakenBy.Contact.ContactType,
                        FirstName = party.TakenBy.Contact.FirstName,
                        LastName = party.TakenBy.Contact.LastName,
                        Id = party.TakenBy.Contact.Id,
                        Action = ActionType.FullUpdate,
                        ContactImage = party.TakenBy.Contact.ContactImage,
                    };
                }
            }

            return result;
        }

#if !MYPHONESERVER // second copy, of another revision (users and queue tables): the takeover's database step is DoDbTakeOver in ChatManager.DbTakeOver.cs
        /// <summary>
        /// Records and announces who owns a visitor chat. With an agent id, it sets taken_by to the
        /// agent's type-2 member, sends fresh party info to local recipients, and then informs the
        /// visitor clients and queue monitors, or else the gateway with a Deleted change. Without
        /// an agent id, it checks that the agent is a user in the conversation and pushes a party
        /// info holding only TakenBy to each visitor, redirecting their destination.
        /// </summary>
        internal static async Task DoDbTakeOver(NpgsqlConnection connDB, int idCnv, int agentId, ChatRecipient agent, IEnumerable<IClient> anoClients, string qNo, CancellationToken token)
        {
            if (agentId > 0)
            {
                // The update runs only when no taker is set or the taker differs, so repeating it
                // does not add the same id twice to taken_by_history. Each change appends "id;",
                // so ids 17 and then 23 give "17;23;".
                using var x = new NpgsqlCommand(@"update chat_conversation set taken_by_member_id=(select id from chat_conversation_member where type=2 and participant_no=:my and fkid_conversation=:id), taken_by_history = taken_by_history || cast ((select id from chat_conversation_member where type=2 and participant_no=:my and fkid_conversation=:id) as varchar)
|| ';' where id=:id and (taken_by_member_id is null or not exists(select * from chat_conversation where id=:id and taken_by_member_id=(select id from chat_conversation_member where type=2 and participant_no=:my and fkid_conversation=:id)));", connDB);
                x.Parameters.Add(new NpgsqlParameter<int>("id", idCnv));
                // The member number is ExtNumber + "@" + BridgeNumber, so "101" with bridge "b1"
                // gives "101@b1", and an empty bridge gives "101@".
                x.Parameters.Add(new NpgsqlParameter<string>("my", agent.ExtNumber + "@" + agent.BridgeNumber));
                await x.ExecuteNonQueryAsync(token);

                var response = new ResponseConversationInfo
                {
                    Conversation = await ChatPartyInfoById(agent.ExtNumber + "@" + agent.BridgeNumber, idCnv, 0, null, token)
                };

                var message = ClientManager.serializer.Serialize(response);
                // Each local recipient's logged-in client gets the full party info, and offline
                // recipients are skipped.
                foreach (var p in response.Conversation.Recipients.Where(p => p.Recipient.RecipientType == ChatRecipientType.CRT_Local))
                {
                    var logg = ClientManager.FindLoggedInClient(p.Recipient.ExtNumber);
                    logg?.NotifyClientsAsync(response, message);
                }

                var resultMessage = new NotificationConversationChanged
                    { PartyInfo = response?.Conversation };

                // mycust is the agent's type-2 member id, or 0 when there is none. It is sent as
                // IdMember in the gateway's Deleted notice.
                var mycust = (await DBUtils.ExecuteScalarAsync("select id from chat_conversation_member where type=2 and participant_no=:my and fkid_conversation=:id;",
                    token, new NpgsqlParameter<int>("id", idCnv), new NpgsqlParameter<string>("my", agent.ExtNumber + "@" + agent.BridgeNumber)) ?? 0);
                // With visitor clients online, queue monitors are updated, the first visitor's
                // destination is pointed at the agent, and all of them get the change. Without
                // any, only the gateway service, if present, gets a Deleted notice without party
                // info.
                if (anoClients?.Any() == true)
                {
                    await QueueChatMonitoring.SendConversationChanged(qNo, response);
                    ChangeWrtcDestination(anoClients.First(), agent.ExtNumber + "@" + agent.BridgeNumber, agentId);
                    ClientManager.NotifyClients(anoClients, resultMessage);
                }
                else
                {
                    if (Services.GatewayService != null)
                    {
                        resultMessage.PartyInfo = null;
                        resultMessage.Type = ActionType.Deleted;
                        resultMessage.IdMember = mycust;
                        var partyMessage = ClientManager.serializer.Serialize(resultMessage);
                        Services.GatewayService.SendNotification(resultMessage, partyMessage);
                    }
                }
            }
            else
            {
                // A combined "101@b1" is split into number "101" and bridge "b1". Without '@', the
                // existing BridgeNumber is kept.
                if (agent.ExtNumber.Contains("@"))
                {
                    var tmp = agent.ExtNumber.Split('@');
                    agent.ExtNumber = tmp[0];
                    agent.BridgeNumber = tmp[1];
                }

                var dbCommand1 =
                    new NpgsqlCommand(
                        "select user_first_name, user_last_name, user_email from users where user_extension=(select participant_no from chat_conversation_member where participant_no=:my and participant_pbx=:pbx  and fkid_conversation=:id) and user_extid=(select participant_pbx from chat_conversation_member where participant_no=:my and participant_pbx=:pbx and fkid_conversation=:id)",
                        connDB);
                dbCommand1.Parameters.Add(new NpgsqlParameter<int>("id", idCnv));
                dbCommand1.Parameters.Add(new NpgsqlParameter<string>("my", agent.ExtNumber));
                dbCommand1.Parameters.Add(new NpgsqlParameter<string>("pbx", agent.BridgeNumber));
                // Because of short-circuit evaluation, the users query runs only when visitor
                // clients exist. It goes ahead only when DBUtils.Exists reports a non-zero result
                // for the reader.
                if (anoClients?.Any() == true && DBUtils.Exists(await dbCommand1.ExecuteReaderAsync(token)) != 0)
                {
                    var recp = new ChatRecipient
                    {
                        Name = agent.Name,
                        ExtNumber = agent.ExtNumber,
                        BridgeNumber = agent.BridgeNumber,
                        RecipientType = ChatRecipientType.CRT_Local
                    };
                    // The contact is resolved with agentId, which is 0 on this path, and MemberGid
                    // comes from the DN's ProvisioningGUID.
                    recp.Contact = ContactByRecipient(recp, agentId);
                    recp.MemberGid = ObjectModel.InvokeOnDNType(recp.ExtNumber, x => x?.ProvisioningGUID);

                    // The party info carries only the conversation id, TakenBy and queue number
                    // and name, so visitors learn who took the chat without seeing the member
                    // list.
                    var recpConv = new ChatPartyInfo
                    {
                        IdConversation = idCnv,
                        TakenBy = recp,
                        IsExternal = false,
                        QueueNo = qNo,
                        QueueName = await DBUtils.ExecuteScalarAsync(
                            "select queue_name from queue where queue_number=:qno;", token, new NpgsqlParameter<string>("qno", qNo))
                    };
                    var response = new ResponseConversationInfo { Conversation = recpConv };
                    var resultMessage = new NotificationConversationChanged
                        { PartyInfo = response?.Conversation };
                    var resultBytes = ClientManager.serializer.Serialize(response);
                    var resultMessageBytes = ClientManager.serializer.Serialize(resultMessage);
                    // Each visitor is redirected to the agent, stores the party info's CnvGid, and
                    // receives both the response and the change notification. Queue monitors are
                    // told once, after the loop.
                    foreach (var c in anoClients)
                    {
                        ChangeWrtcDestination(c, recp.ExtNumber, agentId);
                        c.Session["LIVECHAT_WRTC_DEFAULT"] = resultMessage.PartyInfo.CnvGid;
                        c.NotifyItselfAsync(response, resultBytes);
                        ClientManager.NotifyClients(new[] { c }, resultMessage, resultMessageBytes);
                    }
                    await QueueChatMonitoring.SendConversationChanged(qNo, response);
                }
            }
        }
#endif
    }
}
