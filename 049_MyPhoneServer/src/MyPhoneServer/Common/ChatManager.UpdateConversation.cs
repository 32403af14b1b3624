/*
 * Applies one change request to an existing chat conversation: a rename, a per-user private name
 * or archive flag, and a batch of participant edits, additions and removals. The current member
 * rows are loaded first and serve as the reference for permission checks, duplicate detection and
 * the new member list. Participant writes share one transaction, and field edits are queued until
 * the external-participant and size checks pass. Only after the commit does the method notify
 * logged-in clients, bridges and queue monitoring, and it posts an added/removed system message
 * for each affected participant when the requestor is an extension member.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using MyPhoneServer.Bridges;
using Npgsql;
using SOLLAVEX.Configuration;
using Integration.Crm.Storing;
using MyPhone;
using GenericUtilsNet;
using System.Xml.Linq;
using ExtensionUtils;

namespace MyPhoneServer.Common
{
    internal static partial class ChatManager
    {
        public static async Task<ResponseAcknowledge> UpdateConversationCore(NpgsqlConnection connDB, RequestConversationChange requestIn, ClientTypes? clientType, string mainquery, string query, CancellationToken token2)
        {
            // A missing conversation id throws instead of returning an acknowledge, so callers
            // must supply it.
            int idCnv = requestIn.IdConversation ?? throw new ArgumentNullException("requestIn.IdConversation");

            // Holds every member row of the conversation, removed ones included; later steps
            // compare requests against it and update IsRemoved in place when a member is re-added.
            List<ChatRecipientEx> currentList = new List<ChatRecipientEx>();
            var notifyAdded = new List<ChatRecipient>();
            List<ChatRecipient>? newList = null;
            string? newparty = null;
            string? queue = null;
            string? cnvGid = null;
            // Reads outside any transaction; every later duplicate and permission check works on
            // this snapshot.
            using (var select = new NpgsqlCommand("select id, member_gid, moderator, type, is_removed, is_whisperer, participant_no, participant_pbx, participant_name, user_data, participant_email, participant_phone, participant_ip from chat_conversation_member where fkid_conversation=:idc;", connDB))
            {
                select.Parameters.Add(new NpgsqlParameter<int>("idc", idCnv));

                await DBUtils.ExecuteReaderAsync(select, async (dr, t) =>
                {
                    while (await dr.ReadAsync(t))
                    {
                        var current = new ChatRecipientEx
                        {
                            IsRemoved = (bool)dr["is_removed"],
                            IsWhisperer = (bool)dr["is_whisperer"],
                            Recipient = new ChatRecipient
                            {
                                IdRecipient = (int)dr["id"],
                                MemberGid = dr["member_gid"] as string,
                                RecipientType = (ChatRecipientType)(int)dr["type"],
                                IsModerator = (bool)dr["moderator"],

                                ExtNumber = (dr["participant_no"] as string) ?? "",
                                BridgeNumber = (dr["participant_pbx"] as string) ?? "",
                                Name = (dr["participant_name"] as string) ?? "",
                                UserData = dr["user_data"] as string,
                                Email = dr["participant_email"] as string,
                                PhoneNumber = dr["participant_phone"] as string,
                                IpAddress = dr["participant_ip"] as string,
                            }
                        };
                        // Fills the recipient with a zero hash, so contact resolution here is not
                        // tied to a requesting extension.
                        ChatManager.FillRecipient(current.Recipient, 0);
                        currentList.Add(current);
                    }
                }, token2);
            }

            // Set only for extension clients; a null requestor later suppresses the added/removed
            // system messages.
            ChatRecipientEx? requestor = null;
            bool moderator = false;
            if (requestIn.Client?.UserID != null)
            {

                if (clientType == ClientTypes.Extension)
                {
                    // Matches a local member with the client's number that is either not removed
                    // or is a whisperer, so a removed whisperer still counts as the requestor.
                    requestor = currentList.FirstOrDefault(x => x.Recipient.RecipientType == ChatRecipientType.CRT_Local && x.Recipient.ExtNumber == requestIn.Client.UserID && !(x.IsRemoved == true && x.IsWhisperer != true));

                    if (requestor == null)
                    {
                        ChatManager.Log.LogWarning("Participant {UserId} tried to update conversation without rights (not an extension)", requestIn.Client.UserID);
                        return Acknowledges.NoPermission();
                    }
                    moderator = requestor.Recipient.IsModerator ?? false;
                    // Non-moderators may still change their private name or archive flag; only a
                    // public rename is refused here.
                    if (moderator == false && requestIn.PublicName != null)
                    {
                        ChatManager.Log.LogWarning("Participant {UserId} tried to update conversation (participant is not a moderator)", requestIn.Client.UserID);
                        return Acknowledges.NoPermission();
                    }

                }

                //allow public name change, private name change and archiving for internal chat
                if (requestIn.PublicName != null || requestIn.PrivateName != null || requestIn.IsArchived != null)
                {
                    // Parameters are bound only for the fields present in the request, so the
                    // concatenated SQL must reference just those names plus :idc and :ext.
                    using (var update = new NpgsqlCommand(mainquery + query, connDB))
                    {
                        if (requestIn.IsArchived != null)
                        {
                            update.Parameters.Add(new NpgsqlParameter<bool>("archived", requestIn.IsArchived.Value));
                        }

                        if (requestIn.PrivateName != null)
                        {
                            update.Parameters.Add(new NpgsqlParameter<string>("privatename", requestIn.PrivateName));
                        }

                        if (requestIn.PublicName != null)
                        {
                            update.Parameters.Add(new NpgsqlParameter<string>("publicname", requestIn.PublicName));
                        }

                        update.Parameters.Add(new NpgsqlParameter<int>("idc", idCnv));
                        // Always bound for user clients, so the supplied query text may use :ext
                        // whether or not it needs it.
                        update.Parameters.Add(new NpgsqlParameter<string>("ext", requestIn.Client.UserID));

                        await update.PrepareAsync(token2);
                        await DBUtils.ExecuteCommandAsync(update, token2);
                    }
                }
            }
            else //some other service
            {
                // A caller without a user id must send a public name, otherwise the request fails
                // here and participant changes never run. Sending one also grants moderator rights
                // for the participant step below.
                if (requestIn.PublicName != null)
                {
                    moderator = true;
                    // Only mainquery runs here with :publicname and :idc, so that text must not
                    // reference the archive, private name or :ext parameters.
                    using (var update = new NpgsqlCommand(mainquery, connDB))
                    {
                        update.Parameters.Add(new NpgsqlParameter<string>("publicname", requestIn.PublicName));
                        update.Parameters.Add(new NpgsqlParameter<int>("idc", idCnv));
                        await update.PrepareAsync(token2);
                        await DBUtils.ExecuteCommandAsync(update, token2);
                    }
                }
                else
                {
                    return Acknowledges.InvalidOperation();
                }
            }

            // Becomes true when any participant row changes and decides whether the full broadcast
            // runs below.
            bool updated = false;
            if (requestIn.Participants?.Count > 0)
            {



                // A gateway service may change participants without being a moderator; any other
                // caller needs moderator rights from one of the branches above.
                if (!moderator && clientType != ClientTypes.GatewayService)
                {
                    return Acknowledges.NoPermission();
                }
                Log.LogInformation("UpdateConversation. Updating participants..");

                string? partyFrom = null;
                bool isExternal = false;
                // If the conversation row is missing, partyFrom and the other values stay null and
                // isExternal stays false, so the external check below is skipped.
                using (var select = new NpgsqlCommand("select cnv_gid, party, is_external, queue_no from chat_conversation where id=$1;", connDB))
                {
                    select.Parameters.Add(new NpgsqlParameter { Value = idCnv });
                    await select.PrepareAsync(token2);
                    using (var dr = await select.ExecuteReaderAsync(token2))
                    {
                        if (await dr.ReadAsync(token2))
                        {
                            partyFrom = dr["party"] as string;
                            queue = dr["queue_no"] as string;
                            isExternal = (bool)dr["is_external"];
                            cnvGid = dr["cnv_gid"] as string;
                        }
                    }
                }

                // Only commands created with this transaction are covered; the reads above and the
                // party update below are created without it.
                using var transaction = connDB.BeginTransaction();

                var notifyDeleted = new List<ChatRecipient>();

                // Field edits on existing members are queued here and run only after the external
                // and size checks, so a rejected request never executes them.
                var initialUpdates = new List<(string query, List<NpgsqlParameter> param)>();

                // Zero for non-extension callers, which turns off the single-group check and is
                // the hash passed to FillRecipient for CRM-resolved externals.
                var dnHash = (clientType == ClientTypes.Extension ? requestIn.Client?.DNHash : null) ?? 0;

                foreach (ChatRecipientEx up in requestIn.Participants)
                {
                    ChatRecipientEx? current = null;
                    // A MemberGid always wins over a supplied IdRecipient: the id is overwritten
                    // with the matched row's id, or with null when no row has that gid, and a null
                    // id sends the entry down the add path.
                    if (!string.IsNullOrEmpty(up.Recipient.MemberGid))
                    {
                        current = currentList.FirstOrDefault(x => x.Recipient.MemberGid == up.Recipient.MemberGid);
                        up.Recipient.IdRecipient = current?.Recipient.IdRecipient;
                    }
                    //user of bridge
                    if (up.Recipient.IdRecipient != null)
                    {
                        var newValue = new List<NpgsqlParameter>();
                        var renqueryList = new List<string>();
                        // Falls back to a lookup by id when no gid was given.
                        current ??= currentList.FirstOrDefault(x => x.Recipient.IdRecipient == up.Recipient.IdRecipient);

                        if (current?.Recipient.IdRecipient == null)
                        {
                            ChatManager.Log.LogError("Skip updating participant {Id} - no such user", up.Recipient.IdRecipient.Value);
                            continue;
                        }

                        //remove
                        if (up.IsRemoved != null && up.IsRemoved != current.IsRemoved)
                        {
                            if (up.IsRemoved == true)
                            {
                                // Removal is limited to local, bridge and external members. Any
                                // other type skips the whole entry, so its other field edits are
                                // dropped too.
                                if (current.Recipient.RecipientType is ChatRecipientType.CRT_Local or ChatRecipientType.CRT_brivoliaBridge or ChatRecipientType.CRT_External)
                                {
                                    updated = true;
                                    // The boolean is written into the SQL as True or False, which
                                    // PostgreSQL accepts as a literal.
                                    renqueryList.Add($"is_removed={up.IsRemoved.Value}");
                                    notifyDeleted.Add(current.Recipient);
                                }
                                else
                                {
                                    ChatManager.Log.LogWarning("Skip removing user of type {Type}", current.Recipient.RecipientType);
                                    continue;
                                }
                            }
                            else
                            {
                                // Restoring a member has no type restriction, unlike removal.
                                updated = true;
                                renqueryList.Add($"is_removed={up.IsRemoved.Value}");
                                current.IsRemoved = false;
                                notifyAdded.Add(current.Recipient);
                            }

                        }

                        //moderator
                        if (up.Recipient.IsModerator != null && up.Recipient.IsModerator != current.Recipient.IsModerator)
                        {
                            renqueryList.Add($"moderator={up.Recipient.IsModerator.Value}");
                            updated = true;
                        }

                        // Empty strings mean "leave unchanged", so these fields cannot be cleared
                        // through this path.
                        if (!string.IsNullOrEmpty(up.Recipient.UserData) && up.Recipient.UserData != current.Recipient.UserData)
                        {
                            renqueryList.Add("user_data=:userdata");
                            newValue.Add(new NpgsqlParameter<string>("userdata", up.Recipient.UserData));
                            updated = true;
                        }

                        if (!string.IsNullOrEmpty(up.Recipient.Name) && up.Recipient.Name != current.Recipient.Name)
                        {
                            renqueryList.Add("participant_name=:name");
                            newValue.Add(new NpgsqlParameter<string>("name", up.Recipient.Name));
                            updated = true;
                        }
                        if (!string.IsNullOrEmpty(up.Recipient.Email) && up.Recipient.Email != current.Recipient.Email)
                        {
                            renqueryList.Add("participant_email=:email");
                            newValue.Add(new NpgsqlParameter<string>("email", up.Recipient.Email));
                            updated = true;
                        }
                        if (!string.IsNullOrEmpty(up.Recipient.PhoneNumber) && up.Recipient.PhoneNumber != current.Recipient.PhoneNumber)
                        {
                            renqueryList.Add("participant_phone=:phone");
                            newValue.Add(new NpgsqlParameter<string>("phone", up.Recipient.PhoneNumber));
                            updated = true;
                        }
                        if (!string.IsNullOrEmpty(up.Recipient.IpAddress) && up.Recipient.IpAddress != current.Recipient.IpAddress)
                        {
                            renqueryList.Add("participant_ip=:ip");
                            newValue.Add(new NpgsqlParameter<string>("ip", up.Recipient.IpAddress));
                            updated = true;
                        }


                        // An entry whose values all match the stored ones produces no statement.
                        if (renqueryList.Count == 0)
                        {
                            continue;
                        }
                        // Only the numeric row id is put into the SQL text. Each queued statement
                        // gets its own command, so the fixed parameter names never collide between
                        // members.
                        initialUpdates.Add(($"update chat_conversation_member set {string.Join(',', renqueryList)} where id={current.Recipient.IdRecipient.Value};", newValue));
                        continue;
                    }

                    // Anything that is not an existing row is treated as an addition, and only
                    // local, external and bridge members may be added.
                    if (up.Recipient.RecipientType is not ChatRecipientType.CRT_Local and not ChatRecipientType.CRT_External and not ChatRecipientType.CRT_brivoliaBridge)
                    {
                        ChatManager.Log.LogWarning("Skip adding user of type {Type}", up.Recipient.RecipientType);
                        continue;
                    }
                    up.Recipient.ExtNumber = up.Recipient.ExtNumber?.Trim();
                    up.Recipient.BridgeNumber = up.Recipient.BridgeNumber?.Trim();
                    // Fails the whole request instead of skipping the entry, and the transaction
                    // is disposed without commit.
                    if (up.Recipient.RecipientType == ChatRecipientType.CRT_External && string.IsNullOrEmpty(up.Recipient.BridgeNumber))
                    {
                        return Acknowledges.InvalidValue(nameof(up.Recipient.BridgeNumber), "Cannot add external participant without provider");

                    }

                    //try to find equivalent in previous list
                    ChatManager.FillRecipient(up.Recipient, 0);
                    // FillRecipient may fill MemberGid, so the duplicate lookup prefers the gid
                    // and falls back to number plus bridge.
                    if (up.Recipient.MemberGid != "")
                    {
                        current = currentList.FirstOrDefault(x => x.Recipient.MemberGid == up.Recipient.MemberGid);
                        // `and` binds tighter than `or`, so the entry is skipped when a match
                        // exists and is not removed, or when the match is a whisperer, removed or
                        // not. A removed non-whisperer stays in current and is reactivated below.
                        if (current is not null and { IsRemoved: false } or { IsWhisperer: true })
                        {
                            ChatManager.Log.LogWarning("Skip adding user using provider {BridgeNumber}", up.Recipient.BridgeNumber);
                            continue;
                        }
                    }
                    else
                    {
                        current = currentList.FirstOrDefault(x => x.Recipient.ExtNumber == up.Recipient.ExtNumber && x.Recipient.BridgeNumber == up.Recipient.BridgeNumber);
                        if (current is not null and { IsRemoved: false } or { IsWhisperer: true })
                        {
                            ChatManager.Log.LogWarning("Skip adding participant {Number}@{BridgeNumber} - already exists", up.Recipient.ExtNumber, up.Recipient.BridgeNumber);
                            continue;
                        }
                    }

                    // A null current leads to an insert further down.
                    if (current == null)
                    {
                        ChatManager.Log.LogTrace("cannot find participant {Recp}", up.Recipient);
                    }

                    //external user, advanced pending check
                    if (up.Recipient.RecipientType == ChatRecipientType.CRT_External)
                    {
                        // Externals on providers ending in .whatsapp or .facebook are never added
                        // here.
                        if ((up.Recipient.BridgeNumber?.EndsWith(".whatsapp", StringComparison.Ordinal) ?? false) || (up.Recipient.BridgeNumber?.EndsWith(".facebook", StringComparison.Ordinal) ?? false))
                        {
                            ChatManager.Log.LogWarning("Skip adding user using provider {BridgeNumber}", up.Recipient.BridgeNumber);
                            continue;
                        }
                        else
                        {
                            // For externals the duplicate check ignores the bridge and matches on
                            // the number alone. Its result replaces current, so a removed match
                            // found here is the row that gets reactivated.
                            current = currentList.FirstOrDefault(x => x.Recipient.ExtNumber == up.Recipient.ExtNumber);
                            if (current is not null and { IsRemoved: false } or { IsWhisperer: true })
                            {
                                ChatManager.Log.LogWarning("Skip adding external participant {Number} - already exists", up.Recipient.ExtNumber);
                                continue;
                            }

                        }
                        // Looks for an open conversation anywhere for the same provider and
                        // number, stored with or without a leading plus. For example, +4930123 is
                        // trimmed to 4930123 and matches stored values 4930123 or +4930123.
                        using (var select = new NpgsqlCommand("select chat_conversation_member.fkid_conversation from chat_conversation_member inner join chat_results on chat_results.fkid_conversation = chat_conversation_member.fkid_conversation where not is_removed and not is_finished and participant_pbx=$1 and (participant_no = $2 or participant_no = '+'||$2);", connDB, transaction))
                        {
                            select.Parameters.Add(new NpgsqlParameter { Value = up.Recipient.BridgeNumber ?? "" });
                            select.Parameters.Add(new NpgsqlParameter { Value = up.Recipient.ExtNumber?.TrimStart('+') ?? "" });

                            await select.PrepareAsync(token2);

                            var cnt = await DBUtils.ExecuteCommandAsync(select, token2);
                            // Any non-zero result skips the external, so one external number
                            // cannot join a second active conversation through this path.
                            if (cnt != 0)
                            {
                                ChatManager.Log.LogWarning("Skip adding user {Number} - already have active conversation {Count}", up.Recipient.ExtNumber, cnt);
                                continue;
                            }
                            if (requestIn.CrmProcessorFactory != null)
                            {
                                var processor = CrmUtils.GetMyCrmProcessor(requestIn.Client?.UserID, requestIn.CrmProcessorFactory);
                                if (processor != null)
                                {
                                    await CrmUtils.SyncWithCrm(processor, up);
                                }
                            }
                            // CRM sync may already have attached a contact; otherwise the
                            // recipient is filled again using the requestor's hash.
                            if (up.Recipient.Contact == null)
                            {
                                ChatManager.FillRecipient(up.Recipient, dnHash);
                            }
                        }
                    }

                    // In single group mode an extension requestor can add only local members of
                    // its own DN's groups, counting only groups for which IsFavorite is false. If
                    // the DN is not found the set is empty and every local addition is skipped.
                    if (dnHash != 0 && ClientManager.IsSingleGroupMode && up.Recipient.RecipientType == ChatRecipientType.CRT_Local)
                    {
                        using var group = PhoneSystem.Root.GetByID<DN>(dnHash);
                        var favId = group is not null
                            ? group.Groups.Where(x => !x.IsFavorite()).SelectMany(x => x.Members).Select(x => x.Number)
                            : Array.Empty<string>();
                        var favoriteExt = new HashSet<string>(favId);
                        if (!favoriteExt.Contains(up.Recipient.ExtNumber ?? ""))
                        {
                            ChatManager.Log.LogWarning("Skip adding user {Number} - is not member of requestor's group", up.Recipient.ExtNumber);
                            continue;
                        }
                    }
                    ChatRecipient? notify = null;
                    // A member found in the snapshot with an id is reactivated, so its row keeps
                    // its id, gid and earlier fields. The in-memory entry is updated too, so the
                    // member list built below includes it.
                    if (current?.Recipient.IdRecipient != null)
                    {
                        var idUpdateRec = current.Recipient.IdRecipient.Value;
                        using (var update = new NpgsqlCommand("update chat_conversation_member set is_removed=false where id=$1;", connDB, transaction))
                        {

                            update.Parameters.Add(new NpgsqlParameter { Value = idUpdateRec });
                            await update.PrepareAsync(token2);
                            await DBUtils.ExecuteCommandAsync(update, token2);
                            current.IsRemoved = false;
                            notify = current.Recipient;
                        }
                    }
                    else
                    {
                        // New members need a gid. Locals take the EXTGUID property of their DN,
                        // and others get a fresh 32-hex-digit GUID.
                        if (String.IsNullOrEmpty(up.Recipient.MemberGid))
                        {
                            if (up.Recipient.RecipientType == ChatRecipientType.CRT_Local)
                            {
                                up.Recipient.MemberGid = ObjectModel.InvokeOnDNType(up.Recipient.ExtNumber, static (DN? dn) => dn?.GetPropertyValue("EXTGUID"));
                            }
                            else
                            {
                                up.Recipient.MemberGid = Guid.NewGuid().ToString("N");
                            }
                        }
                        //insert
                        using (var select = new NpgsqlCommand("insert into chat_conversation_member (fkid_conversation, participant_no, participant_pbx, participant_name, participant_email,participant_phone,participant_ip,type,is_whisperer,moderator,member_gid,user_data) values (:idcnv, :ext, :pbx, :name, :email, :phone, :ip, :type, :whisperer,:moderator,:gid, :userdata) returning id;", connDB, transaction))
                        {
                            select.Parameters.Add(new NpgsqlParameter<int>("idcnv", idCnv));
                            select.Parameters.Add(new NpgsqlParameter<string>("ext", up.Recipient.ExtNumber ?? ""));
                            select.Parameters.Add(new NpgsqlParameter<string>("pbx", up.Recipient.BridgeNumber ?? ""));
                            select.Parameters.Add(new NpgsqlParameter<string>("name", up.Recipient.Name ?? ""));
                            select.Parameters.Add(new NpgsqlParameter<string>("email", up.Recipient.Email ?? ""));
                            select.Parameters.Add(new NpgsqlParameter<string>("phone", up.Recipient.PhoneNumber ?? ""));
                            select.Parameters.Add(new NpgsqlParameter<string>("ip", up.Recipient.IpAddress ?? ""));
                            select.Parameters.Add(new NpgsqlParameter<int>("type", (int)(up.Recipient.RecipientType ?? ChatRecipientType.CRT_Local)));
                            select.Parameters.Add(new NpgsqlParameter<bool>("whisperer", up.IsWhisperer ?? false));
                            // When the request does not say, local members become moderators and
                            // others do not.
                            select.Parameters.Add(new NpgsqlParameter<bool>("moderator", up.Recipient.IsModerator ?? (up.Recipient.RecipientType == ChatRecipientType.CRT_Local)));
                            select.Parameters.Add(new NpgsqlParameter<string>("gid", up.Recipient.MemberGid ?? ""));
                            select.Parameters.Add(new NpgsqlParameter<string>("userdata", up.Recipient.UserData ?? ""));
                            await select.PrepareAsync(token2);
                            // The returned id is stored on the request's recipient, and that
                            // object is what later notifications carry.
                            up.Recipient.IdRecipient = await DBUtils.ExecuteCommandAsync(select, token2);
                            notify = up.Recipient;
                        }
                    }
                    updated = true;
                    notifyAdded.Add(notify);
                }


                // Active snapshot members minus those being removed, plus the additions. A
                // reactivated member is the same object in both sets and is kept once.
                newList = currentList.Where(x => x.IsRemoved == false && !notifyDeleted.Contains(x.Recipient)).Select(x => x.Recipient).Union(notifyAdded).ToList();
                // A conversation flagged external must keep at least one external or anonymous
                // participant, otherwise all inserts and reactivations are rolled back.
                if (isExternal && !newList.Any(x => !x.IsRemoved && (x.RecipientType == ChatRecipientType.CRT_External || x.RecipientType == ChatRecipientType.CRT_Anonymous)))
                {
                    await transaction.RollbackAsync();
                    return Acknowledges.InvalidOperation("External chat must have at least 1 external participant");
                }

                // Up to 201 participants pass; a 202nd is rejected and everything written so far
                // is rolled back.
                if (newList.Count > 201)
                {
                    await transaction.RollbackAsync();
                    ChatManager.Log.LogError("UpdateConversation(idCnv={Id}) failed because the maximum of participants has been reached.", idCnv);
                    return Acknowledges.InvalidOperation("There are too many participants in the chat group");
                }


                // The queued field edits run only now, once both checks have passed.
                if (initialUpdates.Count > 0)
                {
                    ChatManager.Log.LogInformation("Updating participants");
                    foreach (var one in initialUpdates)
                    {
                        using var update = new NpgsqlCommand(one.query, connDB, transaction);
                        update.Parameters.AddRange(one.param.ToArray());

                        await update.PrepareAsync(token2);
                        await DBUtils.ExecuteCommandAsync(update, token2);
                    }
                }


                // The party string is the sorted, colon-joined list of members, each with @bridge
                // only when a bridge is set. For example, local 100 and bridged 200 on pbx2 give
                // "100:200@pbx2".
                newparty = string.Join(":", newList.Select(x => string.IsNullOrEmpty(x.BridgeNumber) ? x.ExtNumber : $"{x.ExtNumber}@{x.BridgeNumber}").OrderBy(x => x));

                //update party
                if (partyFrom != newparty)
                {
                    Log.LogInformation("Updating party from {PartyFrom} to {PartyTo} for idConversation={Id}", partyFrom, newparty, idCnv);
                    using (var update = new NpgsqlCommand("update chat_conversation set party=$2 where id=$1;", connDB))
                    {
                        update.Parameters.Add(new NpgsqlParameter { Value = idCnv });
                        update.Parameters.Add(new NpgsqlParameter { Value = newparty });
                        await update.PrepareAsync(token2);
                        await DBUtils.ExecuteCommandAsync(update, token2);
                    }
                }
                // Notifications below start only after the commit, so clients and bridges see only
                // persisted state.
                await transaction.CommitAsync();

                if (notifyDeleted.Count > 0)
                {
                    Log.LogInformation("Removing {Count} users from conversation {Id}", notifyDeleted.Count, idCnv);
                    //notify all removed
                    var notify = new NotificationConversationRemoved() { IdConversation = idCnv };
                    // Serialized once and reused for every removed local member.
                    var bytes = ClientManager.serializer.Serialize(notify);
                    var requestorMember = requestor?.Recipient;

                    HashSet<string>? bridgesNotify = null;
                    foreach (var rec in notifyDeleted)
                    {


                        if (rec.RecipientType == ChatRecipientType.CRT_Local)
                        {
                            // Removed local members get a removal notice on all their logged-in
                            // clients; bridge members are only gathered for a conversation update.
                            ClientManager.FindLoggedInClient(rec.ExtNumber).NotifyClientsAsync(notify, bytes);
                        }
                        else if (rec.RecipientType == ChatRecipientType.CRT_brivoliaBridge)
                        {
                            //notify updated
                            (bridgesNotify ??= new HashSet<string>()).Add(rec.BridgeNumber!);
                        }


                        // System messages need a known requestor, so gateway and service removals
                        // happen without a chat message.
                        if (requestorMember != null)
                        {
                            var msg = new ChatMessage() { IdConversation = idCnv, CnvGid = cnvGid, Message = $"{requestorMember.Name}({requestorMember.ExtNumber}) removed {rec.Name} {rec.ExtNumber}", SenderNumber = requestorMember.ExtNumber, SenderBridgeNumber = requestorMember.BridgeNumber, SenderName = requestorMember.Name, MessageType = ChatMessageType.CMT_ParticipantRemoved, Param = $"{rec.Name} {rec.ExtNumber}", MsgGid = Guid.NewGuid().ToString("N") };
                            msg.Recipients.Add(new ChatRecipientRef { IdRecipient = requestorMember.IdRecipient, IsSender = true, MemberGid = requestorMember.MemberGid });
                            // The message is stored in the conversation first. External and
                            // anonymous entries are taken out of the returned recipient map before
                            // client notifications, so only those other recipients receive this
                            // push notification.
                            var (id, resp, effectiveList, _) = await SendChatToConversation(msg, queue, token2, null, "");
                            if (resp.Success == true)
                            {
                                msg.Id = id;
                                msg.PartyNew = newparty;

                                if (effectiveList != null)
                                {
                                    foreach (var eff in effectiveList.Where(x => x.Value.RecipientType is ChatRecipientType.CRT_External or ChatRecipientType.CRT_Anonymous).Select(x => x.Key).ToArray())
                                    {
                                        effectiveList.Remove(eff);
                                    }
                                    await ClientManager.SendChatNotifications(msg, effectiveList);
                                }
                                // Queue conversations also report the system message to queue
                                // monitoring.
                                if (queue != null)
                                {
                                    await QueueChatMonitoring.SendMessageEvent(queue, msg);
                                }
                            }
                        }

                        // This sits inside the loop, so it runs after each removed member once at
                        // least one bridge has been gathered, and it rebuilds the conversation
                        // info each time.
                        if (bridgesNotify?.Count > 0)
                        {
                            var chatInfo = await ChatManager.ChatPartyInfoById(connDB, token2, null, idCnv);
                            if (chatInfo != null)
                            {
                                // Archive flag and private name are cleared before forwarding, so
                                // bridges receive no per-user values.
                                chatInfo.IsArchived = null;
                                chatInfo.PrivateName = null;
                                var notify2 = new ResponseConversationInfo { Conversation = chatInfo, IsNew = false };
                                bridgesNotify.AsyncParallelForEach(x => new ValueTask(BridgeManager.ForwardToBridges(x, notify2)));
                            }

                        }
                    }
                }
            }

            //broadcast change
            if (requestIn.PublicName != null || updated)
            {
                // Runs for a public rename or any participant change. Every logged-in local member
                // receives a conversation info built for that user.
                ChatManager.Log.LogInformation("Notify participants about conversation changes");
                if (newList == null)
                {
                    // Without participant edits, newList was never built, so it is taken from the
                    // active local and bridge members of the snapshot.
                    newList = currentList.Where(x => (x.Recipient.RecipientType == ChatRecipientType.CRT_Local || x.Recipient.RecipientType == ChatRecipientType.CRT_brivoliaBridge) && x.IsRemoved == false).Select(x => x.Recipient).ToList();
                }

                foreach (var one in newList.Where(x => x.RecipientType == ChatRecipientType.CRT_Local).Select(x => x.ExtNumber))
                {
                    var loggedClients = ClientManager.FindLoggedInClient(one);
                    // Members with no logged-in client get nothing; they receive the state when
                    // they next load it.
                    if (loggedClients.Length == 0)
                    {
                        continue;
                    }
                    var firstClient = loggedClients.First();
                    // The info is built with the first client's DN hash, so each extension gets
                    // its own view, including private name and archive flag.
                    var chatInfo = await ChatManager.ChatPartyInfoById(connDB, token2, one, idCnv, firstClient.DNHash, firstClient);
                    if (chatInfo != null)
                    {
                        var notify = new ResponseConversationInfo { Conversation = chatInfo, IsNew = false };
                        var bytes = ClientManager.serializer.Serialize(notify);
                        loggedClients.NotifyClientsAsync(notify, bytes);
                    }
                }
                // Bridges get the requestor's view once per distinct bridge number. newList is
                // always assigned by this point, which the null-forgiving operator relies on.
                if (requestIn.Client != null && clientType != ClientTypes.GatewayService)
                {
                    var chatInfo = await ChatManager.ChatPartyInfoById(connDB, token2, requestIn.Client.UserID, idCnv, requestIn.Client.DNHash, requestIn.Client);//don't use preloaded
                    if (chatInfo != null)
                    {
                        chatInfo.IsArchived = null;
                        chatInfo.PrivateName = null;
                        var notify2 = new ResponseConversationInfo { Conversation = chatInfo, IsNew = false };
                        newList!.Where(x => x.RecipientType == ChatRecipientType.CRT_brivoliaBridge).DistinctBy(x => x.BridgeNumber).AsyncParallelForEach(x => new ValueTask(BridgeManager.ForwardToBridges(x.BridgeNumber, notify2)));
                    }
                }
            }
            else
            {
                // When only the private name or archive flag changed, only the requestor's sibling
                // clients are refreshed, since no one else's view changes.
                if (requestIn.Client != null && clientType != ClientTypes.GatewayService)
                {
                    var chatInfo = await ChatManager.ChatPartyInfoById(connDB, token2, requestIn.Client.UserID, idCnv, requestIn.Client.DNHash, requestIn.Client);//don't use preloaded
                    if (chatInfo != null)
                    {
                        var notify = new ResponseConversationInfo { Conversation = chatInfo, IsNew = false };
                        var bytes = ClientManager.serializer.Serialize(notify);
                        ClientManager.FindSiblingClients(requestIn.Client).NotifyClientsAsync(notify, bytes);
                    }
                }
            }

            // Added-participant messages are sent after the broadcast, so members already hold the
            // new list when the message arrives.
            if (notifyAdded.Count > 0)
            {
                Log.LogInformation("Adding {Count} new users to conversation {Id}", notifyAdded.Count, idCnv);

                if (requestor != null)
                {
                    var requestorMember = requestor.Recipient;

                    foreach (var rec in notifyAdded)
                    {
                        // Param is number@bridge even for locals, so a local 200 with an empty or
                        // null bridge gives "200@".
                        var msg = new ChatMessage() { IdConversation = idCnv, CnvGid = cnvGid, Message = $"{requestorMember.Name}({requestorMember.ExtNumber}) added {rec.Name} {rec.ExtNumber}", SenderNumber = requestorMember.ExtNumber, SenderBridgeNumber = requestorMember.BridgeNumber, SenderName = requestorMember.Name, MessageType = ChatMessageType.CMT_ParticipantAdded, Param = $"{rec.ExtNumber}@{rec.BridgeNumber}", MsgGid = Guid.NewGuid().ToString("N") };
                        msg.Recipients.Add(new ChatRecipientRef { IdRecipient = requestorMember.IdRecipient, IsSender = true, MemberGid = requestorMember.MemberGid });
                        // As with removals, the message is stored first and external and anonymous
                        // entries are dropped before client notifications.
                        var (id, resp, effectiveList, _) = await SendChatToConversation(msg, queue, token2, null, "");
                        if (resp.Success == true)
                        {
                            msg.Id = id;
                            msg.PartyNew = newparty;
                            if (effectiveList != null)
                            {
                                foreach (var eff in effectiveList.Where(x => x.Value.RecipientType is ChatRecipientType.CRT_External or ChatRecipientType.CRT_Anonymous).Select(x => x.Key).ToArray())
                                {
                                    effectiveList.Remove(eff);
                                }
                                await ClientManager.SendChatNotifications(msg, effectiveList);
                            }
                            if (queue != null)
                            {
                                await QueueChatMonitoring.SendMessageEvent(queue, msg);
                            }
                        }
                    }
                }
            }


            // Success is returned even when entries were skipped for duplicates, types, providers
            // or group rules; those cases appear only in the log.
            return Acknowledges.Success();
        }
    }
}
