/*
 * Finds or creates a chat conversation for a party string, which is a ':'-separated list of
 * participants such as "101:102" or "5551234@provider". ConversationIdFromPartyTask first tries a
 * known gid through ConversationIdFromGidAsync. It then searches by party through
 * ConversationIdFromPartyAsync, or by provider for gateway sessions. Only when nothing matches and
 * create is set does it build and validate recipient records. It then inserts the conversation, an
 * optional result row and one member row per recipient inside one transaction. Both lookup helpers
 * log database errors and return id 0, so callers see an error the same way as no match.
 */
using ExtensionUtils;
using LoggerNet;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using MyPhoneServer.Bridges;
using Npgsql;
using System.Data.Common;

namespace MyPhoneServer.Common
{
    internal static partial class ChatManager
    {
        /// <summary>
        /// Returns the conversation id, its gid, an acknowledge and whether a new row was inserted.
        /// A non-empty cnvGid is tried before the party search. With create false the method only
        /// searches, and returns id 0 with success when nothing matches. Validation failures return
        /// early with a failure acknowledge and no database writes; only the final transaction
        /// block writes.
        /// </summary>
        internal static async Task<ChatCreateResult> ConversationIdFromPartyTask(
            NpgsqlConnection connDB, IClient? client, string party, string? publicName, 
            string? privateName, string? cnvGid, bool create, string? userData,
            List<ChatRecipientEx>? exRecepients, bool syncBridge = false, CancellationToken token = default)
        {
            ResponseAcknowledge? resp = null;
            Exception? e = null;
            var idCnv = 0;
            // created stays false on every early return and becomes true only after the commit
            // succeeds.
            var created = false;
            //external sessions can have empty client property
            var clientType = client?.Session?.ClientType ?? ClientTypes.Unknown;
            // external is stored in is_external and also decides whether a chat_results row is
            // inserted. It can still be switched on later, when a parsed recipient turns out to be
            // an outside number.
            var external = clientType == ClientTypes.GatewayService || clientType == ClientTypes.Anonymous || party.Contains("@webrtc");
            // The gid lookup includes closed conversations because excludeClosed is false; a gid
            // that matches nothing leaves idCnv at 0 and falls through to the party search.
            if (!string.IsNullOrEmpty(cnvGid))
            {
                (idCnv, _) = await ConversationIdFromGidAsync(connDB, cnvGid, false, token);
            }

            if (idCnv == 0)
            {
                (int id, string gid) res;
                if (clientType == ClientTypes.GatewayService)
                {
                    // For gateway sessions the party is split on ':'. A first element of
                    // SEARCHONLY makes the second element the provider key, and that branch
                    // returns whatever the provider lookup finds, even id 0, without creating
                    // anything.
                    var parts = party.Split(':');
                    if (parts[0] == "SEARCHONLY")
                    {
                        var provider = parts[1];
                        res = await ConversationIdForProvider(connDB, provider, (int)ClientType2RecpType(clientType), true);
                        return new(res.id, res.gid, Acknowledges.Success(), created);
                    }

                    // Otherwise the first participant containing '@' is the provider key; for
                    // "5551234@prov:101" that is "5551234@prov". A gateway party with no '@' at
                    // all fails at once.
                    var first = parts.FirstOrDefault(x => x.Contains('@'));
                    if (first == null)
                    {
                        return new(0, null, Acknowledges.OperationFailed(), false);
                    }
                    res = await ConversationIdForProvider(connDB, first, (int)ClientType2RecpType(clientType), false);
                    if (res.id != 0)
                    {
                        return new(res.id, res.gid, Acknowledges.Success(), created);
                    }
                    // When no conversation exists for the provider, the whole party string is
                    // searched, the same way as for other client types.
                    res = await ConversationIdFromPartyAsync(connDB, party, token);
                }
                else
                {
                    res = await ConversationIdFromPartyAsync(connDB, party, token);
                }
                
                if (res.id != 0)
                {
                    idCnv = res.id;
                    // With syncBridge, a party match whose gid differs from the supplied cnvGid is
                    // discarded. idCnv goes back to 0, so a new conversation is created under the
                    // supplied gid. In every other case the found gid replaces cnvGid.
                    if (syncBridge && !string.IsNullOrEmpty(cnvGid) && !string.IsNullOrEmpty(res.gid) && cnvGid != res.gid)
                    {
                        idCnv = 0;
                    }
                    else
                        cnvGid = res.gid;
                }
            }

            // From here on, no conversation was found and create was requested.
            if (idCnv != 0 || !create)
            {
                return new(idCnv, cnvGid, Acknowledges.Success(), created);
            }

            // uniqueParticipants holds "number" or "number@bridge" keys so repeated parts of the
            // party are dropped. toSearch collects gateway recipients whose contact search waits
            // until after the count checks.
            var uniqueParticipants = new HashSet<string>();
            List<ChatRecipient> recipients = [];
            ChatRecipient? owner = null;
            string? queueNo = null;
            List<ChatRecipient> toSearch = [];
            int grpId = 0;  // default group for anonymous

            // Without explicit recipients the party string is parsed. Every part starts as a local
            // moderator with a fresh member gid, and the branches below change its type by its '@'
            // suffix.
            if (exRecepients == null)
            {
                foreach (var p in party.Split(':'))
                {
                    var rcp = new ChatRecipient { ExtNumber = p, RecipientType = ChatRecipientType.CRT_Local, IsModerator = true, MemberGid = Guid.NewGuid().ToString("N") };
                    // Only the text after the last '@' is the bridge part, so "a@b@123" gives
                    // ExtNumber "a@b" and BridgeNumber "123". Parts without '@' take the local
                    // branch further down.
                    var cnvPtn = p.Split('@');
                    if (cnvPtn.Length > 1)
                    {
                        rcp.ExtNumber = string.Join('@', cnvPtn.Take(cnvPtn.Length - 1));
                        rcp.BridgeNumber = cnvPtn.LastOrDefault();
                        // A webrtc part is an anonymous web visitor. It is accepted only from an
                        // anonymous session; any other caller gets an invalid-value answer saying
                        // the visitor session is no longer active.
                        if (rcp.BridgeNumber == "webrtc")
                        {
                            if (clientType != ClientTypes.Anonymous)
                            {
                                return new(idCnv, cnvGid, Acknowledges.InvalidValue("Recipients", $"Anonymous session {rcp.ExtNumber} is not active anymore", 0), created);
                            }

                            if (client.Session != null)
                            {
                                // Visitor details come from session values. CRM user data that is
                                // present but not yet parsed is turned into a contact, which is
                                // stored back in the session so later calls reuse it.
                                rcp.UserData = client.Session["CRM_CONTACT"]?.ToString();
                                rcp.Contact = client.Session["Contact"] as Contact;
                                if (!string.IsNullOrEmpty(rcp.UserData) && rcp.Contact == null)
                                {
                                    client.Session["Contact"] = rcp.Contact = ContactFromUserData(rcp.UserData);
                                    rcp.Name = rcp.Contact.GetDisplayName(ClientManager.PhonebookLastFirst);
                                }
                                else
                                {
                                    // Without CRM data the name falls back to CLIENT_NAME, then to
                                    // "WebVisitor". Email defaults to empty, and phone prefers the
                                    // session value, then the contact number, then empty.
                                    rcp.Name = client.Session["CLIENT_NAME"] as string ?? "WebVisitor";
                                }
                                rcp.Email = client.Session["CLIENT_EMAIL"] as string ?? "";
                                rcp.PhoneNumber = client.Session["CLIENT_PHONE"] as string ?? rcp.Contact?.Number ?? "";
                                rcp.IpAddress = client.Session.UserHostAddress;
                                rcp.RecipientType = ChatRecipientType.CRT_Anonymous;
                                rcp.IsModerator = false;
                            }
                            else
                            {
                                throw new InvalidOperationException("Session of anonymous is null");
                            }
                        }
                        else if (rcp.BridgeNumber?.All(char.IsAsciiDigit) == true)
                        {
                            var receiver = BridgeManager.GetReceiver(rcp.BridgeNumber);
                            if (receiver != null)
                            {
                                rcp.Contact = receiver.GetPhoneBookFor()?
                                    .ExactMatchForBridge($"{receiver.Prefix}{rcp.ExtNumber}");
                                rcp.Name = rcp.Contact?.GetDisplayName(ClientManager.PhonebookLastFirst);
                                rcp.RecipientType = ChatRecipientType.CRT_brivoliaBridge;
                                rcp.MemberGid = rcp.Contact?.ExtGuid ?? "";
                                rcp.IsModerator = true;
                            }
                        }
                        else
                        {
                            // Any other suffix is an outside provider, which marks the whole
                            // conversation external and removes moderator rights from this
                            // recipient.
                            external = true;
                            rcp.RecipientType = ChatRecipientType.CRT_External;
                            rcp.IsModerator = false;
                            if (clientType == ClientTypes.GatewayService)
                            {
                                try
                                {
                                    // Gateway user data fills the phone and email only while they
                                    // are empty. Any non-empty first or last name sets the display
                                    // name. The raw user data is kept for the member only when the
                                    // contact carries an image.
                                    if (!string.IsNullOrEmpty(userData))
                                    {
                                        var contact = ContactFromUserData(userData);
                                        if (string.IsNullOrEmpty(rcp.PhoneNumber) && !string.IsNullOrEmpty(contact.Number))
                                        {
                                            rcp.PhoneNumber = contact.Number;
                                        }
                                        if (!string.IsNullOrEmpty(contact.FirstName) || !string.IsNullOrEmpty(contact.LastName))
                                        {
                                            rcp.Name = contact.GetDisplayName(ClientManager.PhonebookLastFirst);
                                        }
                                        if (string.IsNullOrEmpty(rcp.Email) && !string.IsNullOrEmpty(contact.AddressNumberOrData5))
                                        {
                                            rcp.Email = contact.AddressNumberOrData5;
                                        }

                                        if (!string.IsNullOrEmpty(contact.ContactImage))
                                        {
                                            rcp.UserData = userData;
                                        }
                                    }
                                    toSearch.Add(rcp);  //contact will be filled later in case if grpId is set after chat session start
                                }
                                catch (Exception ex)
                                {
                                    // A recipient whose user data cannot be parsed still stays in
                                    // the recipient list, but it skips the deferred contact search
                                    // because the exception occurs before it is added to toSearch.
                                    Log.LogException(ex, nameof(ConversationIdFromPartyTask));  //user data is invalid
                                }
                            }
                            else if (clientType == ClientTypes.Extension && userData == null)
                            {
                                // An extension user who starts a chat with an outside number needs
                                // a provider list. A user with no list is refused, and so is one
                                // whose list lacks this recipient's bridge part.
                                if (!ClientManager._dnToProviders.TryGetValue(client.UserID ?? "", out var providers))
                                {
                                    return new(0, null, Acknowledges.NoPermission(), false);
                                }
                                if (rcp.BridgeNumber != null && !providers.Contains(rcp.BridgeNumber))
                                {
                                    return new(0, null, Acknowledges.NoPermission(), false);
                                }
                                // Only one agent may hold an active conversation with an outside
                                // number. If one exists, the request is refused with that agent's
                                // number and info.
                                var (agentId, agentNo, userInfo) = await GetActiveAgentFor(connDB, rcp, token);
                                if (agentId != null)
                                {
                                    return new(0, null, Acknowledges.NoPermission($"Number you specified has active conversation with extension {agentNo} {userInfo} already", 1), false);
                                }
                                // The contact search uses the caller's DNHash. The contact's email
                                // replaces the recipient's, and the trimmed company name is used
                                // when the contact has no personal display name.
                                FillRecipient(rcp, client.DNHash);
                                if (rcp.Contact != null)
                                {
                                    rcp.Email = rcp.Contact.AddressNumberOrData5;
                                    rcp.Name = rcp.Contact.GetDisplayName(ClientManager.PhonebookLastFirst);
                                    if(string.IsNullOrEmpty(rcp.Name))
                                    {
                                        rcp.Name = rcp.Contact.Company.Trim();
                                    }
                                }
                            }
                        }
                    }
                    else if (ObjectModel.InvokeOnDNType<bool, SOLLAVEX.Configuration.DN>(rcp.ExtNumber, dn =>
                    {
                        // A queue stands for its agents: each extension agent becomes a member
                        // (its managers as whisperers), and the queue is the conversation's.
                        if (dn is not SOLLAVEX.Configuration.Queue q) return false;
                        queueNo = q.Number;
                        var managers = q.QueueManagers.Select(x => x.DN.ID).ToArray();
                        foreach (var agent in q.QueueAgentsSet.Select(x => x.DN).OfType<SOLLAVEX.Configuration.Extension>())
                            if (uniqueParticipants.Add(agent.Number))
                                recipients.Add(new ChatRecipient { ExtNumber = agent.Number, Name = ClientManager.GetExtName(agent), RecipientType = ChatRecipientType.CRT_Local, IsQM = managers.Contains(agent.ID), IsModerator = true, MemberGid = agent.GetPropertyValue("EXTGUID") ?? Guid.NewGuid().ToString("N") });
                        return true;
                    }))
                    {
                        continue;
                    }
                    else
                    {
                        // A plain number may be a group, and its current destination decides where
                        // the chat routes. Internal, voicemail, service and forward-to-external
                        // destinations route to the destination's internal number. Other
                        // destinations use that internal object's FORWARD_SMS_TO property, if it
                        // has one.
                        var grp = ObjectModel.InvokeOnDNType<SOLLAVEX.Configuration.Group, SOLLAVEX.Configuration.DN>(rcp.ExtNumber, dn => dn as SOLLAVEX.Configuration.Group)?.GetCurrentDestination();
                        var routeTo = rcp.ExtNumber;
                        if (grp != null)
                        {
                            if (grp.Value.To is SOLLAVEX.Configuration.DestinationType.DestTypeInternal or
                                                SOLLAVEX.Configuration.DestinationType.DestTypeVM or
                                                SOLLAVEX.Configuration.DestinationType.DestTypeService or
                                                SOLLAVEX.Configuration.DestinationType.DestTypeForwardToExternal)
                            {
                                routeTo = grp.Value.Internal!.Number;
                            }
                            else if (grp.Value.Internal != null)
                            {
                                routeTo = grp.Value.Internal.GetPropertyValue("FORWARD_SMS_TO");
                            }
                        }
                        else
                        {
                            // A number that is not a group but has FORWARD_SMS set to "-1" is
                            // routed to its FORWARD_SMS_TO target.
                            ObjectModel.InvokeOnDNType(routeTo, delegate (SOLLAVEX.Configuration.DN dn)
                            {
                                if (dn.GetPropertyValue("FORWARD_SMS") == "-1")
                                {
                                    routeTo = dn.GetPropertyValue("FORWARD_SMS_TO");
                                }
                            });
                        }
                        // routeTo is used only for validation, and the stored ExtNumber keeps the
                        // number as parsed. A part is rejected only when routeTo is no directory
                        // number at all; a number that exists but is not an extension is still
                        // accepted.
                        var isDN = false;
                        if (ObjectModel.InvokeOnDNType<bool, SOLLAVEX.Configuration.DN>(routeTo, dn => { isDN = true; return dn is SOLLAVEX.Configuration.Extension; }) != true)
                        {
                            if (!isDN)
                            {
                                return new(idCnv, cnvGid, Acknowledges.InvalidValue("Recipients", "One of the recipients is invalid", 0), created);
                            }
                        }
                    }
                    // Duplicates are judged on the parsed number and bridge, so "101:101" keeps
                    // one member while "101:101@5" keeps two.
                    var uniquePartyId = rcp.ExtNumber + (string.IsNullOrEmpty(rcp.BridgeNumber) ? "" : "@" + rcp.BridgeNumber);
                    if (uniqueParticipants.Add(uniquePartyId))  //prevent add duplicates
                    {
                        recipients.Add(rcp);
                    }
                }

                if (queueNo != null && uniqueParticipants.Count == 1)
                {
                    return new(idCnv, cnvGid, Acknowledges.InvalidOperation("There are no agents in the queue"), created);
                }
            }
            else  //Explicit recepients with not search requirement
            {
                Log.LogTrace("ConversationIdFromPartyTask. Recepients already provided");
                // Explicit recipients are used as given, except local ones, which must still
                // resolve to an extension. That extension's name replaces the supplied one, and
                // unknown local numbers are skipped with a warning. The removed flag is copied
                // from the wrapper and defaults to false.
                foreach (var hr in exRecepients)
                {
                    var rcp = hr.Recipient;
                    rcp.IsRemoved = hr.IsRemoved ?? false;
                    if (rcp.RecipientType == ChatRecipientType.CRT_Local)
                    {
                        if (!ObjectModel.InvokeOnDNType<bool, SOLLAVEX.Configuration.DN>(rcp.ExtNumber, dn =>
                        {
                            if (dn is SOLLAVEX.Configuration.Extension ext)
                            {
                                rcp.Name = ClientManager.GetExtName(ext);
                                return true;
                            }
                            return false;
                        }))
                        {
                            Log.LogWarning("Local Recepient {Number} cannot be found", rcp.ExtNumber);
                            continue;
                        }
                    }
                    Log.LogTrace("Recepient {Data} will be added", rcp);
                    recipients.Add(rcp);
                }
            }

            // Only members not marked removed count toward the limits. A count of zero fails, and
            // anything above 201 fails, so 201 is the largest allowed group. Removed members are
            // still stored below.
            var count = recipients.Where(x => !x.IsRemoved).Count();
            if (count == 0)
            {
                return new(idCnv, cnvGid, Acknowledges.InvalidOperation("There are no recipients available"), created);
            }
            else if (count > 201)
            {
                Log.LogError("ConversationIdFromPartyTask() failed because the maximum of participants has been reached.");
                return new(idCnv, cnvGid, Acknowledges.InvalidOperation("There are too many participants in the chat group"), created);
            }

            foreach (var rcp in toSearch)  //contact might be filled from SearchIn in case of grpId and GroupType, can't do it before ConversationIdFromPartyAsync in ConversationIdFromPartyTask
            {
                if (!ClientManager.IsSingleGroupMode || !string.IsNullOrEmpty(rcp.UserData) || grpId != 0)  //don't search contact if there is no userdata which means it will be saved in cnv
                {
                    // FillRecipient searches with grpId. A contact it finds overwrites the email
                    // and name that were set from gateway user data earlier.
                    FillRecipient(rcp, grpId);
                    if (rcp.Contact != null)
                    {
                        Log.LogDebug("grpId={Id}. ClientManager.IsSingleGroupMode={Value}. Contact is found: {Data}", grpId, ClientManager.IsSingleGroupMode, rcp.Contact);
                        rcp.Email = rcp.Contact.AddressNumberOrData5;
                        rcp.Name = rcp.Contact.GetDisplayName(ClientManager.PhonebookLastFirst);
                    }
                }
                else
                {
                    Log.LogWarning("Cannot fill data for recipient {Data}", rcp);
                }
            }

            owner = recipients.FirstOrDefault(x => x.RecipientType == ChatRecipientType.CRT_Local && x.ExtNumber == client?.UserID);
            using var wtch = new MyPhoneWatcher(Log, "ConversationIdFromPartyTask(user={0}, party={1})", client?.UserID, party);
            // All inserts share this transaction, so a failure in any member row also removes the
            // conversation row and the result row.
            using var tr = await connDB.BeginTransactionAsync(token);
            try
            {
                // A supplied or found gid is kept so both sides of a bridge can refer to the same
                // conversation; only a missing gid gets a new 32-digit hex value.
                if (string.IsNullOrEmpty(cnvGid))
                {
                    cnvGid = Guid.NewGuid().ToString("N");
                }

                using (var dbCommand = new NpgsqlCommand("insert into chat_conversation (party, is_external, queue_no, public_name, cnv_gid) values (:party, :external, :queue, :publicname, :cnv_gid) returning id;", connDB, tr))
                {
                    dbCommand.Parameters.Add(new NpgsqlParameter<string>("party", party));
                    dbCommand.Parameters.Add(new NpgsqlParameter<bool>("external", external));
                    dbCommand.Parameters.Add(new NpgsqlParameter<string>("publicname", publicName ?? ""));
                    dbCommand.Parameters.Add(new NpgsqlParameter<string>("cnv_gid", cnvGid));

                    if (queueNo == null)
                        dbCommand.Parameters.Add(new NpgsqlParameter("queue", DBNull.Value));
                    else
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("queue", queueNo));

                    await dbCommand.PrepareAsync(token);
                    // The returned id replaces idCnv, and a result that is not an int becomes 0.
                    idCnv = await dbCommand.ExecuteScalarAsync(token) as int? ?? 0;
                    Log.LogDebug("idCnv returned {Id}", idCnv);
                }

                // External conversations get a chat_results row at once.
                // ConversationIdFromPartyAsync and the closed-excluding gid lookup read that row's
                // is_finished to tell open external conversations from finished ones.
                if (external)
                {
                    //MYPHON-429. Insert chat_results and don't update it.
                    //First emails will not be sent thus all people involved are ignored.
                    using var dbCommand = new NpgsqlCommand("insert into chat_results (fkid_conversation) values (:idcnv);", connDB, tr);
                    dbCommand.Parameters.Add(new NpgsqlParameter<int>("idcnv", idCnv));
                    await dbCommand.PrepareAsync(token);
                    await dbCommand.ExecuteNonQueryAsync(token);
                }

                //@id serial, @fkid_conversation int references chat_conversation(id), @participant_no varchar(16), @participant_name varchar(64), @participant_email varchar(64), @participant_phone varchar(64), @participant_ip varchar(64), @joined_at timestamptz not null, @conversation_name varchar(128), @type int, @user_data text, @group_no varchar(16), @participant_pbx varchar(16), @is_whisperer bool, @moderator bool, @is_removed bool, @member_gid varchar(64)
                using (var dbCommand = new NpgsqlCommand("insert into chat_conversation_member " +
                       "(fkid_conversation, participant_no, group_no, participant_pbx, participant_name, participant_email," +
                                            "participant_phone,participant_ip,conversation_name,user_data,type,is_whisperer,moderator,member_gid,is_removed) " +
                       "values (:idcnv, :ext, :grpno, :pbx, :name, :email, :phone, :ip, :privatename, :user_data, :type, :whisperer,:moderator,:member_gid,:is_removed) returning id;", connDB, tr))
                {
                    // The member command is prepared once with placeholder values. It then runs
                    // once per recipient with only the values replaced, so each parameter keeps
                    // the type it was created with.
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
                    dbCommand.Parameters.Add(new NpgsqlParameter<bool>("is_removed", false));

                    if (queueNo == null)
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("grpno", ""));
                    else
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("grpno", queueNo));

                    await dbCommand.PrepareAsync(token);

                    foreach (var rcp in recipients)
                    {
                        dbCommand.Parameters["ext"].Value = rcp.ExtNumber ?? "";
                        dbCommand.Parameters["pbx"].Value = rcp.BridgeNumber ?? "";
                        dbCommand.Parameters["name"].Value = rcp.Name ?? "";
                        dbCommand.Parameters["email"].Value = rcp.Email ?? "";
                        dbCommand.Parameters["phone"].Value = rcp.PhoneNumber ?? "";
                        dbCommand.Parameters["ip"].Value = rcp.IpAddress ?? "";
                        dbCommand.Parameters["privatename"].Value = rcp == owner ? privateName ?? "" : "";
                        dbCommand.Parameters["user_data"].Value = rcp.UserData ?? "";
                        // A recipient with no type is stored as the enum's default value, 0.
                        dbCommand.Parameters["type"].Value = (int)rcp.RecipientType.GetValueOrDefault();
                        dbCommand.Parameters["whisperer"].Value = rcp.IsQM;
                        dbCommand.Parameters["moderator"].Value = rcp.IsModerator;
                        dbCommand.Parameters["member_gid"].Value = rcp.MemberGid;
                        dbCommand.Parameters["is_removed"].Value = rcp.IsRemoved;
                        await dbCommand.ExecuteNonQueryAsync(token);
                    }
                }

                Log.LogDebug("Committing transaction for {Id}", idCnv);
                // created and the success answer are set only after the commit, so any earlier
                // exception leaves created false.
                await tr.CommitAsync();
                created = true;
                resp = Acknowledges.Success();
            }
            catch (Exception ex)
            {
                // The exception is kept and handled after the try so that the rollback and the
                // failure answer happen in one place. The returned id and gid are whatever had
                // been set before the failure.
                e = ex;
            }

            if (e != null)
            {
                Log.LogException(e, nameof(ConversationIdFromPartyTask));
                await tr.RollbackAsync();
                resp = Acknowledges.ExceptionOccured(e, nameof(ConversationIdFromPartyTask));
            }
            return new(idCnv, cnvGid, resp, created);
        }

        /// <summary>
        /// Maps a gid to the conversation id and its stored party. With excludeClosed the
        /// conversation also needs a chat_results row whose is_finished is false, so a conversation
        /// without such a row is not found. No matching row and any error both give (0, null).
        /// </summary>
        internal static async Task<(int idCnv, string? party)> ConversationIdFromGidAsync(NpgsqlConnection connDB, string gid, bool excludeClosed, CancellationToken token)
        {
            try
            {
                Log.LogDebug("ConversationIdFromGidAsync gid={Gid}", gid);
                var cmd = excludeClosed ? @"select id, party from chat_conversation
inner join chat_results on (chat_results.fkid_conversation=chat_conversation.id)
where not is_finished and cnv_gid = $1;" : @"select id, party from chat_conversation where cnv_gid = $1;";
                using var dbCommand = new NpgsqlCommand(cmd, connDB);
                // The query uses the positional $1 placeholder, so the parameter is unnamed and
                // bound by order.
                dbCommand.Parameters.Add(new NpgsqlParameter { Value = gid });
                await dbCommand.PrepareAsync(token);
                using var reader = await dbCommand.ExecuteReaderAsync(token);
                if (await reader.ReadAsync(token))
                {
                    var id = reader["id"];
                    var party = reader["party"] as string;
                    if (id == DBNull.Value)
                    {
                        Log.LogDebug("ConversationIdFromGidAsync returns id=0, party=null");
                        return new(0, null);
                    }
                    else
                    {
                        Log.LogDebug("ConversationIdFromGidAsync returns id={Id}, party={Value}", (int)id, party);
                        return new((int)id, party);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, nameof(ConversationIdFromGidAsync));
            }
            Log.LogDebug("ConversationIdFromGidAsync returns id=0, party=null");
            return new(0, null);
        }

        /// <summary>
        /// Finds an open conversation whose stored party equals the given string. External
        /// conversations count only while their chat_results row is not finished. Because of the
        /// inner join on non-removed members, a conversation whose members are all removed is never
        /// returned. Errors are logged and give (0, null), the same as no match.
        /// </summary>
        internal static async Task<(int idCnv, string? CnvGid)> ConversationIdFromPartyAsync(NpgsqlConnection connDB, string party, CancellationToken token)
        {
            try
            {
                // real_party rebuilds the current members as "number" or "number@pbx", ordered by
                // number and then pbx, and joined by ':'.
                using var dbCommand = new NpgsqlCommand(@"select chat_conversation.id, cnv_gid, party, count(chat_conversation_member.id) as memcnt,
STRING_AGG(
	case when chat_conversation_member.participant_pbx = '' then chat_conversation_member.participant_no
	else chat_conversation_member.participant_no || '@' || chat_conversation_member.participant_pbx end, 
	':' ORDER BY chat_conversation_member.participant_no, chat_conversation_member.participant_pbx ASC) as real_party
from chat_conversation
join chat_conversation_member on (fkid_conversation = chat_conversation.id and not is_removed)
where party = $1 and (is_external = false or (select not is_finished from chat_results where fkid_conversation = chat_conversation.id))
group by chat_conversation.id;", connDB);
                dbCommand.Parameters.Add(new NpgsqlParameter() { Value = party });
                await dbCommand.PrepareAsync(token);
                using var reader = await dbCommand.ExecuteReaderAsync(token);
                while (await reader.ReadAsync(token))
                {
                    _ = (long)reader["memcnt"];
                    var id = reader["id"];
                    var gid = reader["cnv_gid"] as string;
                    var realParty = reader["real_party"] as string;
                    var oldParty = reader["party"] as string;

                    if (id == DBNull.Value)
                    {
                        Log.LogDebug("ConversationIdFromPartyAsync returns id=0, gid=null");
                    }
                    else
                    {
                        Log.LogDebug("ConversationIdFromPartyAsync returns id={Id}, gid={Gid}, real_party={RealParty}, old_party={OldParty}", (int)id, gid, realParty, oldParty);
                        // For example, members 101 and 102 on pbx 5 give real_party "101:102@5".
                        // The first row whose rebuilt or stored party equals the argument is
                        // returned.
                        if (realParty == party)
                            return new((int)id, gid);
                        else if (oldParty == party)
                            return new((int)id, gid);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, nameof(ConversationIdFromPartyAsync));
            }
            Log.LogDebug("ConversationIdFromPartyAsync returns id=0, gid=null");
            return new(0, null);
        }
    }
}
