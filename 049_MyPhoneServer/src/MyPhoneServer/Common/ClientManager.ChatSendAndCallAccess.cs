/*
 * Handles chat sending and call-access checks for connected clients. SendChatMessage validates the
 * sender, expands extension, queue and group recipients into a de-duplicated participant set, and
 * saves the message through ChatManager. It then pushes the message to connected clients and, for
 * queues, to queue monitors. SendChatNotifications and SendWhisperNotifications send a stored
 * message to every logged-in session of each recipient, serializing once when no file is attached
 * and per session otherwise. FindCallConnection resolves a connection id from the caller's own
 * connections or, for non-local requests, from CallStorage, gated by capability bit masks. Shared
 * state is the session bag (IdConversation, NumberOfChats, CHAT_TO_QUEUE, NoQuitMessage) and the
 * clientsHashes lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MyPhone;
using MyPhone.Notifications;
using MyPhoneServer;
using MyPhoneServer.Bridges;
using ProtoBuf;
using SOLLAVEX.Configuration;
using LoggerNet;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Caching.Memory;
using ObjectModel = MyPhoneServer.ObjectModel;
using PS = SOLLAVEX.Configuration.PhoneSystem;
using _BRIVOLIA.QualityMonitor;
using System.Text.Json;
using ChatFilesManager = MyPhoneServer.Common.ChatFilesManager;
using Group = SOLLAVEX.Configuration.Group;

namespace MyPhoneServer.Common
{
    internal static partial class ClientManager
    {

        /// <summary>
        /// Reports every outcome as an acknowledge instead of throwing, and exceptions after
        /// resolution are caught and logged. The caller's recipients list may be cleared and
        /// refilled for anonymous senders, and the local variable is later reassigned to the
        /// expanded list.
        /// </summary>
        internal static async Task<IExtensible> SendChatMessage(string message, List<ChatRecipient> recipients, IClient client, CancellationToken token)
        {
            // The session is required as well as the user id, because the client type and all
            // per-visitor state read below live in it.
            if (client.UserID == null || client.Session == null)
                return Acknowledges.OperationFailed();
           
            // The lambda below cannot return from this method, so it reports a missing sender by
            // setting ack, which is checked right after the call.
            ResponseAcknowledge ack = null;
            string outgoingParty = null;
            // The sender starts with an empty bridge and a random gid; an extension sender swaps
            // in its ChatId when it has one, and an anonymous sender keeps the random one.
            ChatRecipient sender = new ChatRecipient { BridgeNumber = "", MemberGid = Guid.NewGuid().ToString("N") };
            switch (client.Session.ClientType)
            {
                case ClientTypes.Extension:
                    if (recipients == null || recipients.Count == 0)
                        return Acknowledges.InvalidValue("Recipients", "No recipients are set");

                    // A null argument to the callback is treated as the sender's number not
                    // resolving to an extension.
                    ObjectModel.InvokeOnDNType(client.UserID, (Extension ext) =>
                    {
                        if (ext == null)
                        {
                            ack = Acknowledges.ExtensionNotFound(client.UserID);
                            return;
                        }
                        sender.Name = GetExtName(ext);
                        sender.MemberGid = client.ChatId ?? sender.MemberGid;
                    });
                    if (ack != null)
                        return ack;
                    sender.ExtNumber = client.UserID;
                    sender.RecipientType = ChatRecipientType.CRT_Local;
                    sender.IsModerator = true;
                    // outgoingParty is the sender's key in the participant set, so the sender can
                    // never be added again as a recipient.
                    outgoingParty = sender.ExtNumber;
                    break;
                case ClientTypes.Anonymous:
                {
                    // Once a visitor has a conversation id, which is stored after the first
                    // successful save below, later messages go straight to that conversation and
                    // skip recipient resolution and the message limit.
                    object obj = client.Session["IdConversation"];
                    if (obj != null)
                        return await processSendChatToConversation(new RequestSendChatMessageToConversation {Message = message, IdConversation = (int) obj}, client, true, token);
                        
                    // Counts messages sent before a conversation exists; the 11th attempt computes
                    // 11, is refused, and leaves the stored count at 10 because the store happens
                    // only after the check.
                    int value = (int) (client.Session["NumberOfChats"] ?? 0);
                    ++value;
                    if (value > 10)
                    {
                        Log.LogError("SendChatMessage: Number of chat messages sent from anonymous reaches limit: {UserId}", client.UserID);
                        return Acknowledges.NoPermission("Your messages are queued until an agent is assigned to you. Please bear with us a little while longer");
                    }
                    sender.RecipientType = ChatRecipientType.CRT_Anonymous;
                    sender.IsModerator = false;
                    client.Session["NumberOfChats"] = value;
                    sender.Name = (client.Session["CLIENT_NAME"] as string) ?? "WebVisitor";
                    // A visitor cannot choose recipients: the list is replaced by one target, the
                    // queue remembered for this session or else the session's default destination.
                    recipients.Clear();
                    recipients.Add(new ChatRecipient
                    {
                        ExtNumber = (client.Session["CHAT_TO_QUEUE"] ?? client.Session["WRTC_DEFAULT_DESTINATION"]) as string,
                        IsModerator = true,
                        RecipientType = ChatRecipientType.CRT_Local,
                        IsRemoved = false,
                        MemberGid = Guid.NewGuid().ToString("N")
                    });
                    sender.ExtNumber = client.UserID;
                    sender.BridgeNumber = "webrtc";
                    sender.Email = (client.Session["CLIENT_EMAIL"] as string) ?? "";
                    sender.PhoneNumber = (client.Session["CLIENT_PHONE"] as string) ?? "";
                    sender.UserData = (client.Session["CRM_CONTACT"] as string) ?? "";
                    sender.IpAddress = client.Session.UserHostAddress;
                    // The @webrtc suffix matches the number@bridge key format built later for
                    // bridged recipients, so the visitor is keyed the same way in the participant
                    // set.
                    outgoingParty = sender.ExtNumber + "@webrtc";
                        
                    sender.Contact = client.Session["Contact"] as Contact;
                    }
                    break;
                default:
                    return Acknowledges.NoPermission();
            }
            // Keys are number or number@bridge; the set de-duplicates recipients and later forms
            // the party string.
            HashSet<string> _uniqueParticipants = new HashSet<string>{ outgoingParty };
            List<ChatRecipient> newRecips = new List<ChatRecipient>();
            // Logged-out queue agents keyed by number, so repeats overwrite; they are used only
            // when nobody else ends up in the conversation.
            Dictionary<string, ChatRecipient> loggedOutAgents = new Dictionary<string, ChatRecipient>();
            string queueNo = null, groupNo = null;
            bool autoTakeOver = false;
            // Only changed for anonymous senders addressing an extension; it stays true in every
            // other case.
            bool isDnAvailable = true;
            foreach (ChatRecipient rcp in recipients)
            {
                // A missing gid is filled in first; an extension recipient may still replace it
                // with its EXTGUID below.
                rcp.MemberGid ??= Guid.NewGuid().ToString("N");
                // "105@bridge" splits into number and bridge, while "105" keeps whatever
                // BridgeNumber the recipient already had.
                string[] parts = rcp.ExtNumber.Split('@');
                bool isDN=false;
                if (parts.Length > 1)
                {
                    rcp.ExtNumber = parts[0];
                    rcp.BridgeNumber = parts[1];
                }
                if (string.IsNullOrEmpty(rcp.BridgeNumber))
                {
                    // The callback's result comes back here: true for a queue or group means the
                    // entry was expanded into members and is skipped, while false lets an
                    // extension or other entry fall through and be added as itself.
                    if (ObjectModel.InvokeOnDNType(rcp.ExtNumber, (DN dn) =>
                        {
                            if (dn is Extension ext)
                            {
                                rcp.MemberGid = ext.GetPropertyValue("EXTGUID") ?? rcp.MemberGid;
                                rcp.Name = GetExtName(ext);
                                isDN = true;
                                rcp.RecipientType = ChatRecipientType.CRT_Local;
                                if (client.Session.ClientType == ClientTypes.Anonymous) 
                                {
                                    isDnAvailable = ext.Enabled;
                                    if (isDnAvailable)
                                    {
                                        // A visitor may reach only an enabled extension whose
                                        // active profile name is in the comma-separated list; with
                                        // "Available,Custom 1" and an extension on "Away",
                                        // isDnAvailable becomes false. An active override profile
                                        // is checked instead of the regular one.
                                        string availableProfiles = PhoneSystem.Root.GetParameterValue("C2C_ONLINE_PROFILES") ?? "Available,Custom 1";
                                        string profileName = ext.IsOverrideActiveNow
                                            ? ext.CurrentProfileOverride?.Name ?? ""
                                            : ext.CurrentProfile?.Name ?? "";
                                        isDnAvailable = availableProfiles.Split(',').Contains(profileName);
                                    }
                                }
                            }
                            else if (dn is Queue queue)
                            {
                                queueNo = queue.Number;
                                autoTakeOver = queue.GetPropertyValue("AUTO_TAKE_OVER") == "1";
                                // Remembering the queue makes the anonymous branch above address
                                // this queue on later messages.
                                client.Session["CHAT_TO_QUEUE"] = queue.Number;
                                int[] qmIds = queue.QueueManagers.Select(x => x.DNRef.ID).ToArray();
                                int count = 0;
                                // The cap of 200 counts only logged-in agents that were newly
                                // added; logged-out agents are collected without limit here and
                                // capped later.
                                foreach (var qa in queue.QueueAgentsSet)
                                {
                                    // messaging limit 
                                    if (count >= 200)
                                    {
                                        Log.LogError("SendChatMessage() tried to create converation with Queue {Number} which has {Count} agents! Taking first {Max} logged in agents", queue.Number, queue.QueueAgentsSet.Length, 200);
                                        break;
                                    }
                                    if (qa.DN is Extension agentExt)
                                    {
                                        var newRecip = new ChatRecipient
                                        {
                                            ExtNumber = agentExt.Number,
                                            Name = GetExtName(agentExt),
                                            RecipientType = ChatRecipientType.CRT_Local,
                                            IsQM = qmIds.Contains(agentExt.ID),
                                            IsModerator = true,
                                            MemberGid = agentExt.GetPropertyValue("EXTGUID") ?? Guid.NewGuid().ToString("N"),
                                        };
                                        // Logged-in agents join at once; the others wait in
                                        // loggedOutAgents for the fallback after the loop.
                                        if (LoggedIn(qa))
                                        {
                                            if (!_uniqueParticipants.Contains(newRecip.ExtNumber))
                                            {
                                                _uniqueParticipants.Add(newRecip.ExtNumber);
                                                newRecips.Add(newRecip);
                                                count++;
                                            }
                                        }
                                        else if (!_uniqueParticipants.Contains(newRecip.ExtNumber))
                                        {
                                            loggedOutAgents[agentExt.Number] = newRecip;
                                        }
                                    }
                                }
                                return true;
                            }
                            else if (dn is RingGroup or Group)
                            {
                                // Ring group members are used as they are, while group members are
                                // mapped to their DNs and filtered to extensions; both paths then
                                // skip anyone already a participant, including the sender.
                                var dnList = dn is RingGroup g ? g.Members : ((Group)dn).GroupMembers.Select(x => x.DN).Where(x => x is Extension);
                                // With several groups only the last number is kept; it tags the
                                // saved conversation only when no queue was addressed.
                                groupNo = dn.Number;
                                foreach (DN member in dnList)
                                {
                                    if (member is Extension memberExt && !_uniqueParticipants.Contains(member.Number))
                                    {
                                        var newRecip = new ChatRecipient
                                        {
                                            ExtNumber = memberExt.Number,
                                            Name = GetExtName(memberExt),
                                            RecipientType = ChatRecipientType.CRT_Local,
                                            IsQM = false,
                                            IsModerator = true,
                                            MemberGid = memberExt.GetPropertyValue("EXTGUID") ?? Guid.NewGuid().ToString("N"),
                                        };
                                        _uniqueParticipants.Add(newRecip.ExtNumber);
                                        newRecips.Add(newRecip);
                                    }
                                }
                                return true;
                            }
                            // Other DN types return false, leave isDN false, and are then rejected
                            // by the check below.
                            return false;
                        }))
                        continue;
                }
                else if (rcp.BridgeNumber == "webrtc")
                {
                    // Only an anonymous session may address a webrtc party.
                    if (client.Session.ClientType != ClientTypes.Anonymous)
                        return Acknowledges.NoPermission();
                    rcp.Name = (client.Session["CLIENT_NAME"] as string) ?? "WebVisitor";
                    rcp.RecipientType = ChatRecipientType.CRT_Anonymous;
                }
                else
                {
                    // A bridge with no receiver still yields a recipient, typed CRT_Unknown with
                    // an empty name.
                    var receiver = BridgeManager.GetReceiver(rcp.BridgeNumber);
                    rcp.Name = receiver?.FindRemoteName(rcp.ExtNumber) ?? "";
                    rcp.RecipientType = receiver != null ? ChatRecipientType.CRT_brivoliaBridge : ChatRecipientType.CRT_Unknown;
                }
                // Local entries that did not resolve to an extension are rejected, except the one
                // fixed number tested here, which passes through unchanged.
                if (!isDN && String.IsNullOrEmpty(rcp.BridgeNumber) && rcp.ExtNumber != "BRIVOLIA")
                        return Acknowledges.InvalidValue("Recipients", "One of the recipients is invalid");

                string participant = rcp.ExtNumber + (String.IsNullOrEmpty(rcp.BridgeNumber) ? "" : "@" + rcp.BridgeNumber);
                // Add returns false for a duplicate, so a recipient listed twice or equal to the
                // sender is dropped before FillRecipient runs.
                if (_uniqueParticipants.Add(participant))
                {
                    ChatManager.FillRecipient(rcp, client.DNHash);
                    newRecips.Add(rcp);
                }
            }
            bool tryRevive = false;
            bool anoActive = true;
            // A count of 1 means only the sender is in the set, as happens when a queue has no
            // logged-in agents and nothing else was added. The logged-out agents, at most 200, are
            // then added, the visitor is marked inactive, and SaveMessage is told to try reviving.
            if (queueNo != null && _uniqueParticipants.Count == 1)
            {
                var tmp = loggedOutAgents;
                if (loggedOutAgents.Count > 200)
                {
                    Log.LogError("SendChatMessage() tried to create converation with Queue {Number} which has {Count} logged out agents! Taking first {Max} logged out agents", queueNo, loggedOutAgents.Count, 200);
                    // Take follows the dictionary's enumeration order, so which 200 agents are
                    // kept is not chosen by any rule here.
                    tmp = loggedOutAgents.Take(200).ToDictionary(x => x.Key, x => x.Value);
                }
                client.Session["NoQuitMessage"] = true;
                anoActive = false;
                _uniqueParticipants.UnionWith(tmp.Select(x => x.Key));
                newRecips.AddRange(tmp.Select(x => x.Value));
                tryRevive = true;
            }
            else if (client.Session.ClientType == ClientTypes.Anonymous && !isDnAvailable)
            {
                client.Session["NoQuitMessage"] = true;
                anoActive = false;
                tryRevive = true;
            }

            // Sorting makes the party string independent of input order; {"201", "100@webrtc",
            // "105"} gives "100@webrtc:105:201".
            string party = String.Join(":", _uniqueParticipants.OrderBy(x => x));
            recipients = newRecips;
            // Reached when, for example, every entry duplicated the sender or a group had no new
            // extension members.
            if (recipients.Count == 0)
                return Acknowledges.InvalidOperation("There are no recipients available");
            
            System.DateTime dtSent = System.DateTime.UtcNow;
            try
            {
                int idMessage = 0, idConversation = 0;
                string msgGid = Guid.NewGuid().ToString("N");
                string cnvGid = Guid.NewGuid().ToString("N");
                Dictionary<int, ChatRecipient> rcps;
                // An await is not allowed inside a lock, so the save is waited on with .Result;
                // the lock lets saves from the same client run one at a time.
                lock (client)
                {
                    (idMessage, idConversation, rcps) = ChatManager.SaveMessage(sender, cnvGid, msgGid, message, recipients, dtSent, queueNo ?? groupNo, ChatMessageType.CMT_Normal, tryRevive, party).Result;
                }
                // A conversation id of 0 is how SaveMessage signals that the save was refused.
                if (idConversation == 0)
                    return Acknowledges.OperationFailed("You are not a participant of this conversation");

                if (client.Session.ClientType == ClientTypes.Anonymous)
                {
                    // Stored so the visitor's next message takes the early conversation branch.
                    client.Session["IdConversation"] = idConversation;
                }

                // Auto take-over applies only to extension senders writing to a queue that has
                // AUTO_TAKE_OVER set to "1".
                if (queueNo != null && autoTakeOver && client.Session.ClientType == ClientTypes.Extension)
                {
                    await ChatManager.AutoTakeOver(client, idConversation, token);
                }

                ChatMessage chatMessage = new ChatMessage
                {
                    IdConversation = idConversation,
                    Id = idMessage,
                    Message = message,
                    SenderNumber = sender.ExtNumber,
                    SenderBridgeNumber = sender.BridgeNumber,
                    SenderName = sender.Name,
                    PartyNew = party,
                    Time = dtSent,
                    MessageType = ChatMessageType.CMT_Normal,
                    MsgGid = msgGid,
                    CnvGid = cnvGid
                };
                // anoActive is false when the conversation was saved in the inactive fallback, and
                // it is passed on to the notifications.
                await SendChatNotifications(chatMessage, rcps,null, anoActive);

                // Queue monitors get the new conversation, with recipients ordered by their saved
                // id, followed by the message itself.
                if (queueNo != null)
                {
                    ResponseConversationInfo cni = new ResponseConversationInfo
                    {
                        IsNew = true,
                        Conversation = new ChatPartyInfo
                        {
                            IdConversation = idConversation,
                            CnvGid = cnvGid,
                            IsExternal = true,
                            Party = party,
                            QueueNo = queueNo,
                            QueueName = PS.Root.GetDNByNumber(queueNo) is Queue queue ? queue.Name : null,
                        }
                    };

                    cni.Conversation.Recipients.AddRange(rcps.OrderBy(x => x.Key).Select(x => new ChatRecipientEx
                    {
                        Recipient = x.Value,
                        IsAnonymousActive = x.Value.BridgeNumber == "webrtc" ? anoActive : null,
                        CanBeDeleted = false,
                        CanAddUsers = false,
                    }));
                    await QueueChatMonitoring.SendConversationChanged(queueNo, cni);
                    await QueueChatMonitoring.SendMessageEvent(queueNo, chatMessage);
                }

                return Acknowledges.Success();
            }
            catch (Exception ex)
            {
                // Anonymous clients get a plain failure with no exception details, while extension
                // clients get the exception acknowledge.
                Log.LogException(ex, "SendChatMessage", 6901);
                return client.Session.ClientType == ClientTypes.Anonymous ? Acknowledges.OperationFailed() : Acknowledges.ExceptionOccured(ex, "SendChatMessage", 6904);
            }
        }

        /// <summary>
        /// Each prepared tuple carries the target clients, the payload, a message container, and a
        /// file runtime. Without cfrt the payload is serialized once and those bytes are reused for
        /// every client; with cfrt the raw bytes stay null, and each session gets its own file
        /// reference set on the container's first message before the payload is sent.
        /// </summary>
        internal static async Task SendChatNotifications(ChatMessage msg, Dictionary<int, ChatRecipient> recps, ChatFilesManager.ChatFileRunTime cfrt = null, bool anonymousActive = true, params string[] excludeBridge)
        {
#if !MYPHONESERVER // second copy: the notifications are built and sent by the other SendChatNotifications (ClientManager.Notify.cs)
            var notifications = await ChatManager.PrepareMyMessagesNotifications(msg, recps, cfrt, anonymousActive, excludeBridge);
            foreach (var notif in notifications)
            {
                if (notif.Item1.Count > 0 && notif.Item2 != null)
                {
                    byte[] rawResult = cfrt == null ? serializer.Serialize(notif.Item2) : null;
                    foreach (IClient recip in notif.Item1)
                    {
                        string chatFileSessionID = recip.Session?.SessionID;
                        // Sessions without an id, or groups without file messages, fall through to
                        // the shared bytes, which are null whenever cfrt was given.
                        if (chatFileSessionID != null && notif.Item3 != null && notif.Item3.Messages.Count > 0)
                        {
                            notif.Item3.Messages[0].File = notif.Item4.GetChatFileFor(chatFileSessionID);
                            NotifyClient(recip, notif.Item2, null);
                        }
                        else
                        {
                            NotifyClient(recip, notif.Item2, rawResult);
                        }
                    }
                    // File progress is reported once per client group, after all of the group's
                    // clients were notified.
                    cfrt?.NotifyAboutProgress(notif.Item1);
                }
            }
#else
            await SendChatNotifications(msg, anonymousActive, recps, cfrt, excludeBridge);
#endif
        }
        
        /// <summary>
        /// Builds recipient references for every participant, then delivers only to local,
        /// non-removed recipients other than the sender. msg is changed for each recipient, so its
        /// payload is serialized inside the loop.
        /// </summary>
        internal static void SendWhisperNotifications(ChatMessage msg, Dictionary<int, ChatRecipient> recps, int sender, ChatFilesManager.ChatFileRunTime cfrt = null)
        {
            msg.IsAnonymousActive = true;
            msg.IsNew = true;
            foreach (var rcp in recps)
            {
                // Every reference starts as undelivered and unread; only the sender's entry is
                // flagged IsSender.
                var recip = new ChatRecipientRef { IdRecipient = rcp.Key, Delivery = ChatDeliveryStatus.CDS_NotDelivered, IsRead = false, IsSender = false };
                if (rcp.Key == sender)
                {
                    recip.IsSender = true;
                }
                msg.Recipients.Add(recip);
            }
            foreach (KeyValuePair<int, ChatRecipient> rcp in recps)
            {
                if (rcp.Key != sender && !rcp.Value.IsRemoved && rcp.Value.RecipientType == ChatRecipientType.CRT_Local)
                {
                    // msg.Recipient is overwritten on every pass; serializing right after keeps
                    // each recipient's bytes carrying its own recipient.
                    msg.Recipient = rcp.Value;
                    var clients = FindLoggedInClient(rcp.Value.ExtNumber);
                    if (clients.Length > 0)
                    {
                        var resMsgs = new ResponseMyMessages();
                        resMsgs.Messages.Add(msg);
                        // Serialized before any file is set; these bytes are used only when cfrt
                        // is null.
                        byte[] rawResult = serializer.Serialize(resMsgs);
                        foreach (IClient recip in clients)
                        {
                            if (cfrt != null)
                            {
                                string sessId = recip.Session?.SessionID;
                                if (sessId != null)
                                    msg.File = cfrt.GetChatFileFor(sessId);
                                NotifyClient(recip, resMsgs, null);
                            }
                            else
                                NotifyClient(recip, resMsgs, rawResult);
                        }
                        cfrt?.NotifyAboutProgress(clients);
                    }
                }
            }
        }

        /// <summary>
        /// Checks the client's identity and the id, then forwards to the lookup using the client's
        /// DNHash.
        /// </summary>
        internal static ActiveConnection FindCallConnection(IClient client, int? LocalConnectionId, bool IsLocal, ConnectionCapabilities capability, out ResponseAcknowledge ack)
        {
            if (client.UserID == null)
            {
                ack = Acknowledges.OperationFailed();
                return null;
            }
            if (LocalConnectionId == null)
            {
                ack = Acknowledges.InvalidValue("LocalConnectionId", "parameter must be specified");
                return null;
            }
            return FindCallConnection(client.DNHash, client.UserID, LocalConnectionId ?? 0, IsLocal, capability, out ack);
        }

        /// <summary>
        /// Looks in the extension's own connection list first; a non-local request may then use any
        /// active connection that the extension has rights to.
        /// </summary>
        private static ActiveConnection FindCallConnection(int dnId, string number, int? LocalConnectionId, bool IsLocal, ConnectionCapabilities capability, out ResponseAcknowledge ack)
        {
            if (LocalConnectionId == null)
            {
                ack = Acknowledges.InvalidValue("LocalConnectionId", "parameter must be specified");
                return null;
            }
            MyExtensionInfo ei;
            LocalConnection lc;
            // The lock is held for the whole lookup, so it runs one at a time with any other code
            // that locks clientsHashes.
            lock (clientsHashes)
            {
                ei = GetMyExtensionInfo(dnId);
                if (ei == null)
                {
                    ack = Acknowledges.ExtensionNotFound(number);
                    return null;
                }
                if (ei.Connections.TheList.TryGetValue(LocalConnectionId.Value, out lc))
                {
                    // Every requested bit must be in the mask, with a null mask counting as 0: a
                    // request of 0b0110 passes against 0b0111 but fails against 0b0101. A failing
                    // own connection falls through to the non-local path instead of being rejected
                    // here.
                    if ((lc.CallCapabilitiesMask.GetValueOrDefault() & (int)capability) == (int)capability)
                    {
                        var ac = CallStorage.GetActiveConnection(lc.CallId, lc.LegId);
                        if (ac != null)
                        {
                            ack = Acknowledges.Success();
                            return ac;
                        }
                        ack = Acknowledges.InvalidOperation("Operation is not available in current state of the connection");
                        return null;
                    }
                }
                if (!IsLocal)
                {
                    // The id is looked up among all active connections, and access is judged by
                    // this extension's rights on that connection.
                    var ac = CallStorage.GetActiveConnection(LocalConnectionId.Value);
                    if (ac != null)
                    {
                        if (CanAccess(dnId, ac, capability))
                        {
                            ack = Acknowledges.Success();
                            return ac;
                        }
                        ack = Acknowledges.NoPermission();
                        return null;
                    }
                }
                // lc is non-null only when the id was one of the extension's own connections, so
                // the message tells a wrong state apart from an unknown id.
                string message = lc != null ? "Operation is not available in current state of the connection" : "Invalid connection Id";
                ack = Acknowledges.InvalidOperation(message);
                return null;
            }
        }

        private static bool CanAccess(int DNHash, ActiveConnection ac, ConnectionCapabilities capability)
        {
            // Like the own-connection check, all requested bits must be present in the rights
            // mask.
            return (CallAccessRights(DNHash, ac) & (int)capability) == (int)capability;
        }

        /// <summary>
        /// Adds CC_CanMonitor to the base rights when the requesting DN may monitor the
        /// connection's owner; an unknown connection yields 0, meaning no rights.
        /// </summary>
        private static int CallAccessRights(int DNHash, int LocalConnectionId)
        {
            ActiveConnection ac = CallStorage.GetActiveConnection(LocalConnectionId);
            if (ac != null)
            {
                int res = CallAccessRights(DNHash, ac);
                // If the cached object is not a DN, the monitor bit is simply not added.
                if (ObjectModel.GetCachedObject<DN, DNObject>(Entity<DN, DNObject>.EntityType, DNHash) is DN dn)
                {
                    if (CallMonitor.CanMonitorUser(dn, ac.DN))
                        res |= (int)ConnectionCapabilities.CC_CanMonitor;
                }
                return res;
            }
            return 0;
        }

        /// <summary>
        /// Both flags start from the same visibility rule: the owner shows calls and presence, and
        /// the requestor can see group members and group calls. Each flag then needs its own right,
        /// performOperations or canBargeIn, and unset values count as false.
        /// </summary>
        private static void CanDoCallOperations(CommonRightsCache.RightsDescriptor requestorRights, CommonRightsCache.RightsDescriptor ownerRights, out bool canoperate, out bool canbargein)
        {
            canoperate = canbargein = ownerRights.showMyCalls.GetValueOrDefault() && ownerRights.showMyPresence.GetValueOrDefault()
                && requestorRights.canSeeGroupMembers.GetValueOrDefault() && requestorRights.canSeeGroupCalls.GetValueOrDefault();
            canoperate = canoperate && requestorRights.performOperations.GetValueOrDefault();
            canbargein = canbargein && requestorRights.canBargeIn.GetValueOrDefault();
        }
    }
}
