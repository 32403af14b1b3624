/*
 * Resolves chat forwarding requests, chat recipients and conversation history against the chat
 * tables in PostgreSQL. ForwardMessage first looks up the source message through the caller's own
 * membership in its conversation. If that fails, it tries queue monitoring instead, and then hands
 * the text and any file to SendChatToConversation. ContactByRecipient and FillRecipient map a
 * ChatRecipient to a Contact found by extension lookup, user-data JSON, email or a bridge phone
 * book, writing number, GUID and name back onto the recipient. GetEvents pages conversation events
 * newest-first in SQL and returns them oldest-first.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using MyPhoneServer.Bridges;
using Newtonsoft.Json.Linq;
using Npgsql;
using ProtoBuf;
using DateTime = System.DateTime;

namespace MyPhoneServer.Common;

[SuppressMessage("Design", "MA0048:File name must match type name")]
internal static partial class ChatManager
{
    internal const int MaxParticipantsInChat = 200;

    #region ClientType convertation

    /// <summary>
    /// Convert ClientType to RecipientType
    /// </summary>
    private static ChatRecipientType ClientType2RecpType(ClientTypes type) => type switch
    {
        ClientTypes.Extension => ChatRecipientType.CRT_Local,
        ClientTypes.Bridge => ChatRecipientType.CRT_brivoliaBridge,
        ClientTypes.Anonymous => ChatRecipientType.CRT_Anonymous,
        ClientTypes.GatewayService => ChatRecipientType.CRT_External,
        _ => throw new NotSupportedException(),
    };

    #endregion ClientType convertation

    #region Conversation operations : forwarding

    /// <summary>
    /// Handles <see cref="RequestForwardChatMessage"/> to forward the new message to conversation
    /// </summary>
    internal static async Task<IExtensible> ForwardMessage(RequestForwardChatMessage request, IClient client, CancellationToken token)
    {
        // Every failure inside is caught at the end and returned as an exception acknowledgement
        // instead of propagating. This includes a missing id and an unsupported client type thrown
        // by ClientType2RecpType.
        try
        {
            // Both values are needed: the client type sets the member type and the user id is the
            // participant number in the membership query.
            if (client.Session is null || client.UserID is null)
            {
                return Acknowledges.NoPermission();
            }
            // The ! only quiets the nullable check; a request without either id throws on .Value
            // and ends in the catch block.
            int idMessage = request.SrcIdMessage!.Value;
            int idCnvDst = request.DstIdConversation!.Value;
            ChatRecipientType fromRecpType = ClientType2RecpType(client.Session.ClientType);
            // These locals are captured and filled by the two local query functions below;
            // idCnvSrc stays 0 as the not-found marker that decides which path runs.
            int idCnvSrc = 0;
            string? message = null;
            ChatFilesManager.ChatFileRunTime? file = null;

            // Finds the message only if the caller is a member of its conversation. The join
            // requires participant_no to equal the user id as text and type to equal the caller's
            // recipient type, so a message from a conversation the user is not in yields no row.
            async Task FindForwardingConversation(NpgsqlConnection conn, CancellationToken token)
            {
                using var cmd = new NpgsqlCommand
                {
                    Connection = conn,
                    CommandText = "select fkid_chat_conversation, message, public_file_name, internal_file_name, file_info, file_archived from chat_message join chat_conversation on chat_conversation.id=fkid_chat_conversation join chat_conversation_member me on (me.fkid_conversation=fkid_chat_conversation and me.participant_no=@ext and me.type=@type) where id_message=@idMessage;",
                    Parameters =
                    {
                        new() { Value = idMessage, ParameterName = "idMessage" },
                        new() { Value = client.UserID.ToString(), ParameterName = "ext" },
                        new() { Value = (int)fromRecpType, ParameterName = "type" },
                    },
                };

                // The statement is prepared before execution; only the first row is read.
                await cmd.PrepareAsync(token);
                await using var rd = await cmd.ExecuteReaderAsync(token);
                if (await rd.ReadAsync(token))
                {
                    idCnvSrc = platformComponent.DBStore.DbNull2Default<int>(rd, 0);
                    message = platformComponent.DBStore.DbNull2Default<string?>(rd, 1);
#if !MYPHONESERVER // file record of another revision (broadcast conversations, download states): the file is read by ChatFilesManager.GetOrAddFile
                    // forwarding to broadcast - no file sending
                    if (idCnvDst != ChatConversationManager.BroadcastConversationId)
                    {
                        // Only reached for a non-broadcast destination. Before the file is
                        // attached to the new message, its server download state is set to
                        // NotNeeded and its client download state to 0.
                        file = await ChatFilesManager.CreateChatFileFromDb(rd);
                        if (file != null)
                        {
                            file.DownloadStatServer = ChatFilesManager.DownloadStatServer.NotNeeded;
                            file.DownloadStatClient = 0;
                        }
                    }
#else
                    file = ChatFilesManager.GetOrAddFile(idMessage, null, idCnvSrc, rd);
#endif
                }
            }

            // select conversation and forward message
            using (new MyPhoneWatcher(ChatManager.Log, "ForwardMessage(ext={0}, idmsg={1})", client.UserID, idMessage))
            {
                // Runs the membership lookup through DBUtils; the watcher scope covers only this
                // first lookup.
                await DBUtils.ExecuteActionAsync(FindForwardingConversation, token);
            }

            // Member path: the caller belongs to the source conversation, so no further permission
            // check is made before sending.
            if (idCnvSrc != 0)
            {
                if (file != null)
                {
                    // Both the in-memory file and the entry found by its download token are marked
                    // unprotected; when no entry is returned for the token, only the in-memory
                    // copy changes.
                    file.IsProtected = false;
                    var fileNameDb = await ChatFilesManager.GetFileByToken(file.DownloadToken);
                    if (fileNameDb != null)
                        fileNameDb.IsProtected = false;
                }
                // Checking the level first avoids building the status string when Information
                // logging is off.
                if (ChatManager.Log.IsEnabled(LogLevel.Information))
                {
                    string message1 = ((file != null) ? "with file " + file.PublicFileName : "without file");
                    LoggerExtensions.LogInformation(ChatManager.Log, "Forwarding message {Id} from conversation {ConversationIdFrom} to conversation {ConversationIdTo} {Status}", new object[]
                    {
                        idMessage,
                        idCnvSrc,
                        idCnvDst,
                        message1,
                    });
                }
                // The original message id is passed along with the text and file, with dueToNotify
                // false; the result of SendChatToConversation becomes the response.
                return await ChatManager.SendChatToConversation(message, null, idCnvDst, client, sendAnonymousActive: false, ChatMessageType.CMT_Normal, null, idMessage, token, file);
            }

            // try monitoring conversation forwarding
            // RequestForwardChatMessage also may be sent from active chat, monitoring client, opened by supervisor for the agent

            // check inside queues
            string? queue = null;

            // Fallback query with no membership join, so any existing message is found, and its
            // conversation's queue number is read for the permission check below. It binds a
            // positional $1 parameter instead of named ones.
            string query = "select message, public_file_name, internal_file_name, file_info, fkid_chat_conversation, queue_no, file_archived from chat_message join chat_conversation on id=fkid_chat_conversation where id_message=$1;";
            async Task SelectQueueConversation(NpgsqlConnection conn, CancellationToken token)
            {
                using var cmd = new NpgsqlCommand
                {
                    Connection = conn,
                    CommandText=query,
                    Parameters={new() { Value = idMessage}}
                };

                await cmd.PrepareAsync(token);
                await using var rd = await cmd.ExecuteReaderAsync(token);
                // Column order differs from the first query: message is column 0, conversation id
                // 4 and queue number 5.
                if (await rd.ReadAsync(token))
                {
                    message = platformComponent.DBStore.DbNull2Default<string?>(rd, 0);
                    idCnvSrc = platformComponent.DBStore.DbNull2Default<int>(rd, 4);
#if !MYPHONESERVER // queue and file records of another revision: the queue is its number (queue_no), the file is read by ChatFilesManager.GetOrAddFile
                    int queueNo = platformComponent.DBStore.DbNull2Default<int>(rd, 5);
                    if (idCnvDst != ChatConversationManager.BroadcastConversationId)
                    {
                        // Here the file is taken as read: unlike the member path, its download
                        // states and IsProtected are left unchanged.
                        file = await ChatFilesManager.CreateChatFileFromDb(rd);
                    }
                    // A queue number with no entry in QueuesSearch leaves queue null, which is
                    // refused below.
                    QueueManager.QueuesSearch.TryGetValue(queueNo, out queue);
#else
                    queue = platformComponent.DBStore.DbNull2Default<string?>(rd, 5);
                    file = ChatFilesManager.GetOrAddFile(idMessage, null, idCnvSrc, rd);
#endif
                }
            }
            await DBUtils.ExecuteActionAsync(SelectQueueConversation, token);

            // All three must hold: a known queue, a found message, and the caller monitoring that
            // queue. Otherwise the request is refused even though the text was already read.
            if (queue is null || idCnvSrc == 0 || !QueueChatMonitoring.IsClientMonitoring(queue, client))
            {
                return Acknowledges.NoPermission();
            }

            if (ChatManager.Log.IsEnabled(LogLevel.Information))
            {
                string message2 = ((file != null) ? "with file " + file.PublicFileName : "without file");
                LoggerExtensions.LogInformation(ChatManager.Log, "Forwarding message {Id} from conversation {ConversationIdFrom} to conversation {ConversationIdTo} {Status}", new object[]
                {
                    idMessage,
                    idCnvSrc,
                    idCnvDst,
                    message2
                });
            }

            // Same send call as the member path, so a supervisor's forward goes out under the
            // supervisor's own client.
            return await ChatManager.SendChatToConversation(message, null, idCnvDst, client, sendAnonymousActive: false, ChatMessageType.CMT_Normal, null, idMessage, token, file);
        }
        catch (Exception o)
        {
            // Logged and converted into an acknowledgement, so the caller always receives a
            // response object.
            LoggerNet.LoggerExtensions.LogException(ChatManager.Log, o, "ForwardMessage");
            return Acknowledges.ExceptionOccured(o, "ForwardMessage");
        }
    }

    #endregion Conversation operations : forwarding

    #region Recipients and their contacts

    /// <summary>
    /// Find contact by chat recipient
    /// </summary>
    internal static Contact? ContactByRecipient(ChatRecipient recp, int iddnRequestor)
    {
        // Without a recipient type nothing is resolved; FillRecipient handles that case by
        // inferring the type itself.
        if (recp.RecipientType is null)
        {
            return null;
        }
        switch (recp.RecipientType.Value)
        {
            case ChatRecipientType.CRT_Local:
                // When the member GUID is unknown, the extension number is looked up and the found
                // contact's GUID is written back, so later calls take the GUID branch.
                if (string.IsNullOrEmpty(recp.MemberGid))
                {
                    Contact? local = ClientManager.LookupCollection.FindExtension(recp.ExtNumber, iddnRequestor);
                    if (local is not null)
                    {
                        recp.MemberGid = local.ExtGuid;
                    }
                    return local;
                }
                return ClientManager.LookupCollection.ExtensionByGuid(recp.MemberGid, iddnRequestor);
            // External recipients: contact data in UserData is tried first, then the address book
            // by number, then by email. The address-book result replaces the user-data contact
            // only when that contact has no CrmContactData.
            case ChatRecipientType.CRT_External:
                Contact? ct = null;
                if (!string.IsNullOrEmpty(recp.UserData))
                {
                    ct = ContactFromUserData(recp.UserData);
                }
                if (ct is null || string.IsNullOrEmpty(ct.CrmContactData))
                {
                    // The last argument is a predicate comparing each candidate's ExtensionNumber
                    // with the recipient number; the email search runs only when the number search
                    // finds nothing.
                    var c2 = ClientManager.LookupCollection.ExactMatch(recp.ExtNumber, iddnRequestor, true, true, false, DnType.Extension, p => p.ExtensionNumber != recp.ExtNumber);
                    if (c2 is null && !string.IsNullOrEmpty(recp.Email))
                    {
                        c2 = ClientManager.LookupCollection.ExactMatchByEmail(recp.Email, iddnRequestor, false, true, true, false);
                    }
                    if (c2 is not null)
                        ct = c2;
                }
                // A number counts as a phone when it is in E.164 form, or when it is all ASCII
                // digits and the bridge number lacks the given suffix. For example, ExtNumber
                // 12345 with an unrelated bridge number is copied to PhoneNumber. An empty
                // ExtNumber also passes the digit test, since All is true on an empty sequence.
                if (recp.ExtNumber.IsE164() || (recp.ExtNumber.All(char.IsAsciiDigit) && !recp.BridgeNumber.EndsWith(".facebook", StringComparison.Ordinal))) // detect phone by current format
                {
                    recp.PhoneNumber = recp.ExtNumber;
                    if (ct != null)
                    {
                        // Contacts built by ContactFromUserData carry ContactType.ExternalContact,
                        // so their Number is never overwritten here.
                        if (ct.ContactType is null) // not temporary
                        {
                            ct.Number = recp.ExtNumber; // non-empty number for calls
                        }
                    }
                }
                // An existing name on the recipient is kept; only an empty one is filled from the
                // contact.
                if (string.IsNullOrEmpty(recp.Name) && ct != null)
                {
                    recp.Name = ct.GetDisplayName(ClientManager.PhonebookLastFirst); // display name for UI
                }
                LoggerExtensions.LogDebug(ChatManager.Log, "External participant filled: {Recipient}", new object[] { recp });
                return ct;
            // Anonymous recipients: the user-data contact is tried first, then an email match.
            // There is no number lookup and nothing is written back to the recipient.
            case ChatRecipientType.CRT_Anonymous:
                Contact? cf = null;
                if (!string.IsNullOrEmpty(recp.UserData))
                {
                    cf = ContactFromUserData(recp.UserData);
                }
                if (cf is null && !string.IsNullOrEmpty(recp.Email))
                {
                    cf = ClientManager.LookupCollection.ExactMatchByEmail(recp.Email, iddnRequestor, false, true, true, false);
                }
                return cf;
            case ChatRecipientType.CRT_brivoliaBridge:
                // Bridge recipients resolve through the receiver's phone book; without a receiver
                // or a phone book, the switch breaks and null is returned.
                BridgeReceiver? r = BridgeManager.GetReceiver(recp.BridgeNumber);
                if (r != null)
                {
                    // A requestor id of 0 is passed as null to GetPhoneBookFor.
                    EntityPhoneBook? phbook = r.GetPhoneBookFor(iddnRequestor != 0 ? iddnRequestor : null);
                    if (phbook != null)
                    {
                        if (string.IsNullOrEmpty(recp.MemberGid))
                        {
                            Contact? c = phbook.ExactMatchForBridge(recp.ExtNumber);
                            // Example: with prefix P and ExtNumber 123 not found, the second try
                            // searches P123.
                            if (c is null && !string.IsNullOrEmpty(r.Prefix)) // try adding prefix to match address book with plus in telephone
                                    c = phbook.ExactMatchForBridge(r.Prefix + recp.ExtNumber);
                            if (c is not null)
                            {
                                // On a match, the recipient's number is replaced with the
                                // contact's AddressNumberOrData8 and its GUID stored, so the next
                                // call goes straight to the GUID lookup.
                                recp.ExtNumber = c.AddressNumberOrData8!;
                                recp.MemberGid = c.ExtGuid;
                            }
                            return c;
                        }
                        else
                        {
                            return phbook.ExtensionByGuid(recp.MemberGid, null);
                        }
                    }
                }
                break;
        }
        return null;
    }

    internal static Contact ContactFromUserData(string userData)
    {
        // JObject.Parse throws on text that is not a JSON object; there is no catch here, so
        // callers receive the exception.
        JObject g = JObject.Parse(userData);

        // Each field takes the first key present, in the order written; for example, the first
        // name comes from first_name, else FirstName, else name. Missing keys give null. The
        // contact has Id 0, is not editable and is marked ExternalContact.
        Contact cm = new()
        {
            Id = 0,
            Action = ActionType.FullUpdate,
            FirstName = g["first_name"]?.ToString() ?? g["FirstName"]?.ToString() ?? g["name"]?.ToString(),
            LastName = g["last_name"]?.ToString() ?? g["LastName"]?.ToString(),
            ContactImage = g["profile_pic"]?.ToString() ?? g["PhotoUrl"]?.ToString(),
            Number = g["phone_number"]?.ToString() ?? g["PhoneMobile"]?.ToString(),
            Company = g["CompanyName"]?.ToString(),
            AddressNumberOrData0 = g["PhoneMobile2"]?.ToString(),
            AddressNumberOrData1 = g["PhoneHome"]?.ToString(),
            AddressNumberOrData2 = g["Title"]?.ToString(),
            AddressNumberOrData3 = g["PhoneBusiness"]?.ToString(),
            AddressNumberOrData4 = g["PhoneBusiness2"]?.ToString(),
            AddressNumberOrData6 = g["PhoneOther"]?.ToString(),
            AddressNumberOrData7 = g["FaxBusiness"]?.ToString(),
            AddressNumberOrData8 = g["Department"]?.ToString(),
            AddressNumberOrData9 = g["Pager"]?.ToString(),
            AddressNumberOrData5 = g["email"]?.ToString() ?? g["Email"]?.ToString(),
            CrmContactData = g["ContactUrl"]?.ToString(),
            ContactType = ContactType.ExternalContact,
            IsEditable = false,
        };

        // PrepareContact runs on the finished object before it is returned; FillRecipient does the
        // same for its own minimal contact.
        cm.PrepareContact();
        return cm;
    }

    internal static void FillRecipient(ChatRecipient recp, int iddnRequestor = 0)
    {
        // With a known type, resolution is delegated to ContactByRecipient. The name is then
        // overwritten by the contact's display name whenever a contact is found, whereas
        // ContactByRecipient only fills an empty name.
        if (recp.RecipientType.HasValue)
        {
            recp.Contact = ContactByRecipient(recp, iddnRequestor);
            if (recp.Contact != null)
            {
                recp.Name = recp.Contact.GetDisplayName(ClientManager.PhonebookLastFirst);
            }
            return;
        }
        // Without a type, it is inferred from which fields are set, checked in this order:
        // UserData, then no bridge number, then the webrtc bridge, then any other bridge number.
        if (!string.IsNullOrEmpty(recp.UserData))
        {
            // The address book is tried first. Only if nothing matches is a minimal external
            // contact built from the JSON name and profile_pic keys, and parsing throws if
            // UserData is not a JSON object.
            recp.Contact = ClientManager.LookupCollection.ExactMatch(recp.ExtNumber, iddnRequestor, true, true, false, DnType.Extension, null);
            // When an address-book contact is found, RecipientType is left unset on this path.
            if (recp.Contact == null)
            {
                JObject jObject = JObject.Parse(recp.UserData);
                recp.RecipientType = ChatRecipientType.CRT_External;
                recp.Contact = new Contact
                {
                    Id = 0,
                    Action = ActionType.FullUpdate,
                    FirstName = jObject["name"]?.ToString(),
                    ContactImage = jObject["profile_pic"]?.ToString(),
                    IsEditable = false
                };
                recp.Contact.PrepareContact();
            }
            // Only the E.164 test is used here, not the digit-only test of ContactByRecipient. The
            // minimal contact has no ContactType, so it receives the number.
            if (recp.ExtNumber.IsE164())       // detect phone by current format 
            {
                recp.PhoneNumber = recp.ExtNumber;
                if (recp.Contact.ContactType is null) // not temporary
                {
                    recp.Contact.Number = recp.ExtNumber; // non-empty number for calls
                }
            }
        }
        else if (string.IsNullOrEmpty(recp.BridgeNumber))
        {
            // The cast value -1 remains the type when ExtNumber is empty. Otherwise it becomes
            // CRT_Local if the extension is found and CRT_External if not.
            recp.RecipientType = (ChatRecipientType)(-1);
            if (!string.IsNullOrEmpty(recp.ExtNumber))
            {
                recp.Contact = ClientManager.LookupCollection.FindExtension(recp.ExtNumber, iddnRequestor);
                recp.RecipientType = ((recp.Contact != null) ? ChatRecipientType.CRT_Local : ChatRecipientType.CRT_External);
            }
        }
        else if (recp.BridgeNumber == "webrtc")
        {
            // For the webrtc bridge, the first contact matching the email is used; with no email,
            // Contact is left unchanged.
            recp.RecipientType = ChatRecipientType.CRT_Anonymous;
            if (!string.IsNullOrEmpty(recp.Email))
            {
                recp.Contact = ClientManager.LookupCollection.Lookup(false, false, true, true, DnType.None, recp.Email, true, false, SearchByMask.SBM_Email, iddnRequestor, null, null).FirstOrDefault();
            }
        }
        else
        {
            BridgeReceiver? bridgeReceiver = BridgeManager.GetReceiver(recp.BridgeNumber);
            if (bridgeReceiver != null)
            {
                // A known bridge receiver makes this a bridge recipient even if the phone book
                // then finds nothing.
                recp.RecipientType = ChatRecipientType.CRT_brivoliaBridge;
                EntityPhoneBook? phoneBookFor = bridgeReceiver.GetPhoneBookFor(iddnRequestor != 0 ? iddnRequestor : null);
                if (phoneBookFor != null)
                {
                    recp.Contact = phoneBookFor.ExactMatchForBridge(recp.ExtNumber);

                    if (recp.Contact is null && !string.IsNullOrEmpty(bridgeReceiver.Prefix)) // try adding prefix to match address book with plus in telephone
                        recp.Contact = phoneBookFor.ExactMatchForBridge(bridgeReceiver.Prefix + recp.ExtNumber);

                    if (recp.Contact != null)
                    {
                        // As in ContactByRecipient, a matched contact replaces ExtNumber with
                        // AddressNumberOrData8. The name is filled only when empty, and MemberGid
                        // is not set on this path.
                        recp.ExtNumber = recp.Contact.AddressNumberOrData8!;
                        if (string.IsNullOrEmpty(recp.Name))
                        {
                            recp.Name = recp.Contact.GetDisplayName(ClientManager.PhonebookLastFirst);
                        }
                    }
                }
            }
            else
            {
                // An unknown bridge number is treated as external and searched in the address book
                // with DnType.None.
                recp.Contact = ClientManager.LookupCollection.ExactMatch(recp.ExtNumber, iddnRequestor, true, true, false, DnType.None, null);
                recp.RecipientType = ChatRecipientType.CRT_External;
            }
        }
    }
    #endregion Recipients and their contacts

    #region Message browsing

    internal static async Task<IExtensible> GetEvents(string ext, int iddn, RequestGetConversationEvents request, CancellationToken token)
    {
        // Only fixed text is appended to the SQL. The offset and count values are bound as
        // parameters further down, each added only when present, matching these placeholders.
        var limitPart = "";
        if (request.Offset.HasValue)
        {
            limitPart += " offset :offset";
        }
        if (request.Count.HasValue)
        {
            limitPart += " limit :count";
        }
        
        // The firstmsg CTE picks the earliest message visible to this extension (member type 0) in
        // the conversation. The main query returns that message plus every visible message of the
        // listed types, newest first, so offset and limit count back from the most recent event.
        var query = $$"""
        with firstmsg as (
        select id_message from chat_message
        left join chat_conversation_member me on (me.fkid_conversation=fkid_chat_conversation)
        left join chat_participant cpme on (cpme.fkid_message=id_message and cpme.fkid_chat_conversation_member=me.id)
        where cpme.is_visible and me.participant_no=:ext and me.type=0 and fkid_chat_conversation=:idcnv order by id_message,1 limit 1
        )
        select id_message, message_type, time_sent, message,
        sender.id as id_sender, sender.participant_no as sender_no, sender.participant_pbx as sender_pbx, sender.participant_name as sender_name, sender.participant_email as sender_email, sender.user_data as sender_user_data, sender.type as sender_type,
        sender.participant_phone as sender_phone, sender.participant_ip as sender_ip, sender.moderator as sender_moderator, sender.member_gid
        from chat_message
        left join chat_conversation_member me on (me.fkid_conversation=fkid_chat_conversation)
        left join chat_participant cpme on (cpme.fkid_message=id_message and cpme.fkid_chat_conversation_member = me.id)
        left join chat_participant cpsender on (cpsender.fkid_message=id_message and cpsender.is_sender)
        left join chat_conversation_member sender on (cpsender.fkid_chat_conversation_member = sender.id)
        where cpme.is_visible and me.participant_no=:ext and me.type=0 and fkid_chat_conversation=:idcnv and (id_message=(select id_message from firstmsg) or (message_type=1 or message_type=2 or message_type=4 or message_type=5 or message_type=10 or message_type=12 or message_type>=16))
        order by id_message DESC {{limitPart}};
        """;
            
        // Filled by the local function below; events are inserted at index 0, so the list ends up
        // oldest first although rows arrive newest first.
        MyPhone.Notifications.ResponseConversationEvents resp = new();
        async Task GetEventsAction(NpgsqlConnection conn, CancellationToken token)
        {
            using var cmd = new NpgsqlCommand
            {
                Connection = conn,
                CommandText = query,
                Parameters ={
                    new() { Value=ext, ParameterName="ext"},
                    new() { Value = request.IdConversation, ParameterName="idcnv"}
                }
            };
            if (request.Offset.HasValue)
            {
                cmd.Parameters.Add(new() { Value = request.Offset.Value, ParameterName = "offset" });
            }
            if (request.Count.HasValue)
            {
                cmd.Parameters.Add(new() { Value = request.Count.Value, ParameterName = "count" });
            }
            await cmd.PrepareAsync(token);
            await using NpgsqlDataReader dataReader = await cmd.ExecuteReaderAsync(token);
#if !MYPHONESERVER // event record of another revision (event types, subjects, direction): rows are read into the protocol's ConversationEvent
            // Holds the previously read row, which is the next newer event in time.
            MyPhone.Notifications.ConversationEvents? prevevt = null;
            while (await dataReader.ReadAsync(token))
            {
                // The stored time is taken as UTC and converted to Unix seconds; for example,
                // 1970-01-01 00:01:00 gives 60. IsIncoming is true when another member sent it.
                MyPhone.Notifications.ConversationEvents events = new()
                {
                    ParticipantNumber = iddn,
                    Id = platformComponent.DBStore.DbNull2Default<int>(dataReader, 0),
                    EventType = (MyPhone.Notifications.ConversationEventType)platformComponent.DBStore.DbNull2Default<short>(dataReader, 1),
                    Timestamp = new DateTimeOffset(DateTime.SpecifyKind(dataReader.GetDateTime(2), DateTimeKind.Utc)).ToUnixTimeSeconds(),
                    MessageText = platformComponent.DBStore.DbNull2Default<string?>(dataReader, 3),
                    Sender = new MyPhone.Notifications.ChatRecipient
                    {
                        Id = platformComponent.DBStore.DbNull2Default<int>(dataReader, 4),
                        ExtNumber = platformComponent.DBStore.DbNull2Null<string?>(dataReader, 5),
                        ExtPbx = platformComponent.DBStore.DbNull2Null<string?>(dataReader, 6),
                        Name = platformComponent.DBStore.DbNull2Null<string?>(dataReader, 7),
                        Email = platformComponent.DBStore.DbNull2Null<string?>(dataReader, 8),
                        UserData = platformComponent.DBStore.DbNull2Null<string?>(dataReader, 9),
                        RecipientType = platformComponent.DBStore.DbNull2Null<ChatRecipientType?>(dataReader, 10),
                        PhoneNumber = platformComponent.DBStore.DbNull2Null<string?>(dataReader, 11),
                        BridgeNumber = platformComponent.DBStore.DbNull2Null<string?>(dataReader, 12),
                        IsModerator = platformComponent.DBStore.DbNull2Null<bool?>(dataReader, 13),
                        MemberGid = platformComponent.DBStore.DbNull2Null<string?>(dataReader, 14),
                    },
                    IsIncoming = 0 != platformComponent.DBStore.DbNull2Default<int>(dataReader, 4) && (ext != platformComponent.DBStore.DbNull2Default<string?>(dataReader, 5) || 0 != platformComponent.DBStore.DbNull2Default<int>(dataReader, 10)),
                };
                // A newer MessageAdded event gets IsLastSent true when this older event differs
                // from it in direction. The oldest row of the page is never compared, so its
                // IsLastSent keeps its default.
                if (prevevt?.EventType == MyPhone.Notifications.ConversationEventType.CET_MessageAdded)
                    prevevt.IsLastSent = prevevt.IsIncoming != events.IsIncoming;
                // Created events always carry the sender's display name as subject; other events
                // carry it only when incoming.
                events.Subject = events.EventType == MyPhone.Notifications.ConversationEventType.CET_Created ? events.Sender.DisplayName : (events.IsIncoming ? events.Sender.DisplayName : null);
                resp.Events.Insert(0, prevevt = events);
            }
#else
            while (await dataReader.ReadAsync(token))
            {
                var ev = new ConversationEvent
                {
                    IdMessage = platformComponent.DBStore.DbNull2Default<int>(dataReader, 0),
                    MessageType = (ChatMessageType)platformComponent.DBStore.DbNull2Default<int>(dataReader, 1),
                    TimeSent = DateTime.SpecifyKind(dataReader.GetDateTime(2), DateTimeKind.Utc),
                    Message = platformComponent.DBStore.DbNull2Default<string?>(dataReader, 3),
                    Sender = dataReader.IsDBNull(4) ? null : new ChatRecipient
                    {
                        IdRecipient = dataReader.GetInt32(4),
                        ExtNumber = platformComponent.DBStore.DbNull2Default<string?>(dataReader, 5),
                        BridgeNumber = platformComponent.DBStore.DbNull2Default<string?>(dataReader, 6),
                        Name = platformComponent.DBStore.DbNull2Default<string?>(dataReader, 7),
                        Email = platformComponent.DBStore.DbNull2Default<string?>(dataReader, 8),
                        UserData = platformComponent.DBStore.DbNull2Default<string?>(dataReader, 9),
                        RecipientType = (ChatRecipientType)platformComponent.DBStore.DbNull2Default<int>(dataReader, 10),
                        PhoneNumber = platformComponent.DBStore.DbNull2Default<string?>(dataReader, 11),
                        IpAddress = platformComponent.DBStore.DbNull2Default<string?>(dataReader, 12),
                        IsModerator = platformComponent.DBStore.DbNull2Default<bool>(dataReader, 13),
                        MemberGid = platformComponent.DBStore.DbNull2Default<string?>(dataReader, 14),
                    },
                };
                if (ev.Sender != null)
                    FillRecipient(ev.Sender, iddn);
                resp.Events.Insert(0, ev);
            }
#endif
        }
        // The watcher scope wraps the whole database read.
        using (new MyPhoneWatcher(ChatManager.Log, "GetEvents(ext={0}, cnvid={1}, from={2}, count={3})", ext, request.IdConversation, request.Offset, request.Count))
        {
            await DBUtils.ExecuteActionAsync(GetEventsAction, token);
        }
        // A conversation with no visible messages gives an empty event list rather than an error.
        return resp;
    }
    #endregion Message browsing
}
