/*
 * Handles a signed-in client's first info request and its call-control requests on the phone
 * system. ProcessRequestMyInfo marks the client logged and stores its WebRTC version in the
 * session. Then, by request route, it either pushes the full extension, voicemail, queue,
 * conference and meeting state, or acknowledges plainly. For any other non-empty route it opens a
 * website chat conversation in a background task and reports whether a local agent is available.
 * The transfer, barge-in, make-call and pickup handlers each resolve a DN through
 * ObjectModel.InvokeOnDNType and run one asynchronous call-control action on it or on a matching
 * registered device. Each handler maps failures to OperationFailed acknowledgements, with a fixed
 * message per exception type.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using LoggerNet;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using MyPhoneServer.Bridges;
using Npgsql;
using NpgsqlTypes;
using ProtoBuf;
using SOLLAVEX.Configuration;
using SOLLAVEX.PBXAPI;

namespace MyPhoneServer.Common
{
    static partial class ClientManager
    {
#if !MYPHONESERVER // second copy: RequestMyInfo is handled by ProcessRequestMyInfo in ClientManager.MyInfoAndFiles.cs (the form processRequestMyInfoCallback calls)
        /// <summary>
        /// Always returns an acknowledgement synchronously. For website chat routes the
        /// conversation work continues after it returns, so the client may get the acknowledgement
        /// before the C2C state and conversation notifications.
        /// </summary>
        public static ProtoBuf.IExtensible ProcessRequestMyInfo(RequestMyInfo request,
                                                  IMyPhoneSession session,
                                                  ProtoBuf.IExtensible requestWrapper,
                                                  IClient client,
                                                  ProcessRequest sender)
        {
            // The client is pushed to notEmptyClients only when the group updater is the
            // notifications variant; otherwise the null-conditional calls skip this.
            var notEmptyClients = (MyPhoneServer.Group.groupUpdater as MyPhoneServer.Group.GroupUpdaterWithNotifications)?.notEmptyClients;
            notEmptyClients?.Push(client);
            // The state changes before the route is examined, so every branch below, including the
            // failing ones, starts from a logged client.
            client.State = Client.enState.Logged;
            if(string.IsNullOrEmpty(request.UserAgent) == false) 
                SIO.Trace.Client.Log(client, "{@UserAgent}: {UserAgent}", "UserAgent", request.UserAgent);
            if (string.IsNullOrEmpty(request.WebRTCVersion) == false)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(Log, "Client {UserID} is {WebRTCVersion}",client.UserID,request.WebRTCVersion);
                // Only the first two dot-separated parts count: "12.3.1" gives 12 and 3 and sets
                // file_server_url to /MyPhoneServer/files/12.3/. A part that fails to parse
                // becomes 0 through TryParse, and both numbers must be positive, so "12.0", "12"
                // or "abc" leave the session key unset.
                var versions = request.WebRTCVersion.Split(".", StringSplitOptions.RemoveEmptyEntries).Take(2);
                var major = versions.ElementAtOrDefault(0);
                var minor = versions.ElementAtOrDefault(1);
                int.TryParse(major, out var majorNumber);
                int.TryParse(minor, out var minorNumber);
                if (majorNumber > 0 && minorNumber > 0)
                    session["file_server_url"] = $"/MyPhoneServer/files/{majorNumber}.{minorNumber}/";
            }

            // The route selects what the client is: an extension user, a plain client, an
            // anonymous visitor, or, for any other value, a visitor opening chat with the DN named
            // by the route.
            switch (request.Route)
            {
                case "extension":
                    {
                        // Local function run by InvokeOnDNType for the DN of client.UserID; its
                        // acknowledgement becomes the response for the extension route.
                        ResponseAcknowledge ProcessUserDN(DN dn)
                        {
                            switch (dn)
                            {
                                case SOLLAVEX.Configuration.Extension extension:
                                    {
                                        // The snapshot and its four notifications are built and
                                        // sent while clientsHashes is locked, so code taking the
                                        // same lock runs before or after this whole block, never
                                        // between its steps.
                                        lock (clientsHashes)
                                        {
                                            var e = GetMyExtensionInfo(extension);
                                            // Subscriptions and the voicemail box ride on this one
                                            // notification and are cleared right after sending, so
                                            // the object no longer holds them once NotifyClient
                                            // returns.
                                            e.Subscriptions = PushStorage.GetFullState(extension.Number);
                                            e.VoiceMailBox = GetFullVoiceMailBoxInfo(extension);
                                            NotifyClient(client, e);
                                            e.Subscriptions = null;
                                            e.VoiceMailBox = null;
                                            groupsUpdater.QueueFullState(client);
                                            NotifyClient(client, allQueues.GetFullQueueStat(client.DNHash));
                                            NotifyClient(client, allConferences.GetFullState(client.DNHash));
                                        }

                                        // Everything from here on runs outside the lock.
                                        MyPhoneServer.Bridges.BridgeManager.CheckReceiver(client, client.DNHash);
                                        var meeting = ObjectModelCache.ScheduledConfStorage.MeetingByExtension(client.UserID);
                                        if (meeting != null && meeting.Id.HasValue)
                                        {                                            
                                            // A meeting notification goes out only when a state is
                                            // stored for the meeting ID and that state is
                                            // non-zero; a missing or zero state sends nothing.
                                            if (_meetingStates.TryGetValue(meeting.Id.Value, out var state) && state != 0)
                                            {
                                                NotifyClient(client, new MeetingStateNotification()
                                                {
                                                    State = state,
                                                    IsQuickMeeting = meeting.IsQuickMeeting
                                                });
                                            }
                                        }

                                        // Messages for this extension number are marked delivered
                                        // only after the client has received its state.
                                        ChatManager.SetMyMessagesAsDelivered(extension.Number);

                                        break;
                                    }
                                // External lines get a success acknowledgement but no state
                                // notifications.
                                case ExternalLine:
                                    break;
                                // Any other DN type, so the user ID is neither an extension nor an
                                // external line: the client is disconnected and told the extension
                                // was not found.
                                default:
                                    Microsoft.Extensions.Logging.LoggerExtensions.LogError(Log, "SessionId {SessionId}: Client {UserId} is not found. Disconnect.", session?.SessionID4Log, client.UserID);
                                    client.Disconnect();
                                    return Acknowledges.ExtensionNotFound(client.UserID);
                            }
                            // Reached only from the Extension and ExternalLine cases, because the
                            // default case has already returned.
                            return Acknowledges.Success();
                        }
                        return ObjectModel.InvokeOnDNType<ResponseAcknowledge, SOLLAVEX.Configuration.DN>(client.UserID, ProcessUserDN);
                    }
                // The plain client route needs no state and is acknowledged at once.
                case "client":
                    return Acknowledges.Success();
                case "anonymousclient":
                    return ProcessRequestCreateAnonymousConversation(request, session, client);
                default:
                    {
                        // Any other route names the DN the visitor wants to chat with. An empty
                        // route skips the chat task but still gets a success acknowledgement.
                        var route = request.Route;
                        if (!string.IsNullOrEmpty(route))
                        {                        
                            // Not awaited: exceptions inside it are only logged by the catch
                            // below, and the acknowledgement returned afterwards does not reflect
                            // its outcome.
                            Task.Run(async () => {
                                try
                                {

                                    var responseSent = false;
                                    if (route != null)
                                    {
                                        // The party key joins the visitor and the route in sorted
                                        // order, so it is the same whichever comes first: user ID
                                        // abc with route 800 gives "800:abc@webrtc". The CRM
                                        // contact stored in the session, if any, goes along as
                                        // user data.
                                        var party = string.Join(':', new List<string> { $"{client.UserID}@webrtc", route }.OrderBy(x => x));
                                        var response = await ChatManager.GetOrCreateConversation(new RequestCreateConversation()
                                        {
                                            Party = party,
                                            UserData = session["CRM_CONTACT"]?.ToString()
                                        }, client, crmProcessorFactory);
                                        // Only a conversation with an ID counts as success. Any
                                        // other response leaves responseSent false, and the
                                        // session is closed below.
                                        if (response is ResponseConversationInfo cnv && cnv.Conversation.IdConversation.HasValue)
                                        {
                                            // IsNew is overwritten with the result of
                                            // IsEmptyConversation for this conversation ID.
                                            cnv.IsNew = await ChatManager.IsEmptyConversation(cnv.Conversation.IdConversation.Value);
                                            // hasloggedin ends true when at least one local
                                            // recipient is judged available; it drives the C2C
                                            // Connected state and the member cleanup below.
                                            var hasloggedin = false;
                                            // Availability is judged one of three ways. Every
                                            // recipient is offline when the route is forced
                                            // offline. Queue agent state decides when the
                                            // conversation has a queue number. Otherwise the first
                                            // local recipient's profile decides. Only local
                                            // recipients not already removed are considered.
                                            if (ClientManager.ForcedOffline(route))
                                            {
                                                foreach (var rcp in cnv.Conversation.Recipients.Where(x => x.Recipient.RecipientType == ChatRecipientType.CRT_Local && x.IsRemoved == false))
                                                {
                                                    rcp.Staus = ChatRecipientStatus.CRS_Offline;
                                                }
                                            }
                                            else if (!string.IsNullOrEmpty(cnv.Conversation.QueueNo))
                                            {
                                                ObjectModel.InvokeOnDNType<DN>(cnv.Conversation.QueueNo, (dn) => {
                                                    // For a queue, a recipient is available only if its
                                                    // extension is globally logged in and its
                                                    // QueueAgentsSet entry has QueueStatus LoggedIn. An
                                                    // extension not listed in the queue gets a null
                                                    // agent and counts as offline.
                                                    if (dn is SOLLAVEX.Configuration.Queue queue)
                                                    {
                                                        foreach (var r in cnv.Conversation.Recipients.Where(x => x.Recipient.RecipientType == ChatRecipientType.CRT_Local && x.IsRemoved == false))
                                                        {
                                                            var b = ObjectModel.InvokeOnDNType<bool, SOLLAVEX.Configuration.DN>(r.Recipient.ExtNumber, (p) =>
                                                            {
                                                                if(p is SOLLAVEX.Configuration.Extension e)
                                                                {
                                                                    return MyPhone.Notifications.GroupMember.IsGloballyLoggedIn(e);
                                                                } else
                                                                    return false;
                                                            });
                                                            if (b)
                                                            {
                                                                var agent = queue.QueueAgentsSet.FirstOrDefault(x => x.DNRef.Number == r.Recipient.ExtNumber);
                                                                b = (agent?.QueueStatus == QueueStatusType.LoggedIn);
                                                            }
                                                            r.Staus = b ? ChatRecipientStatus.CRS_Available : ChatRecipientStatus.CRS_Offline;
                                                            if (!hasloggedin && b)
                                                                hasloggedin = true;
                                                        }
                                                    } else
                                                    {
                                                         // A queue number that resolves to a non-queue DN
                                                         // falls back to profile names. C2C_ONLINE_PROFILES
                                                         // is a comma-separated list that defaults to
                                                         // Available and Custom 1. Entries are matched
                                                         // exactly and are not trimmed, so "Available, Custom
                                                         // 1" would not match a profile named Custom 1.
                                                         var onlineProfiles = (PhoneSystem.Root.GetParameterValue("C2C_ONLINE_PROFILES") ?? "Available,Custom 1").Split(',');
                                                        foreach (var cc in cnv.Conversation.Recipients.Where(x => x.Recipient.RecipientType == ChatRecipientType.CRT_Local && x.IsRemoved == false))
                                                        {
                                                            var b = ObjectModel.InvokeOnDNType<bool, SOLLAVEX.Configuration.DN>(cc.Recipient.ExtNumber, (ac) => {
                                                                if (ac is SOLLAVEX.Configuration.Extension myphonec)
                                                                {
                                                                    // While an override is active, the override profile
                                                                    // decides instead of the current profile; a missing
                                                                    // profile is compared as an empty name.
                                                                    var m = myphonec.IsOverrideActiveNow ? myphonec.CurrentProfileOverride : myphonec.CurrentProfile;
                                                                    return onlineProfiles.Contains(m?.Name ?? "");
                                                                }
                                                                return false;
                                                                });
                                                            cc.Staus = b ? ChatRecipientStatus.CRS_Available : ChatRecipientStatus.CRS_Offline;
                                                            if (!hasloggedin && b)
                                                                hasloggedin = true;
                                                        }
                                                    }
                                                });
                                            }
                                            else
                                            {
                                                // Without a queue, only the first local, non-removed
                                                // recipient is checked with the same profile rule,
                                                // and the other recipients keep their status.
                                                hasloggedin = false;                                        
                                        
                                               var rcp = cnv.Conversation.Recipients.FirstOrDefault(x => x.Recipient.RecipientType == ChatRecipientType.CRT_Local && x.IsRemoved == false);
                                                hasloggedin = rcp != null && ObjectModel.InvokeOnDNType<bool, SOLLAVEX.Configuration.DN>(rcp.Recipient.ExtNumber, dn => {
                                                if (dn is SOLLAVEX.Configuration.Extension myphonec)
                                                {
                                                        var onlineProfiles = (PhoneSystem.Root.GetParameterValue("C2C_ONLINE_PROFILES") ?? "Available,Custom 1").Split(',');
                                                        var m = myphonec.IsOverrideActiveNow ? myphonec.CurrentProfileOverride : myphonec.CurrentProfile;
                                                    return onlineProfiles.Contains(m?.Name ?? "");
                                                }
                                                return false;
                                            });
                                                // With no local recipient, hasloggedin stays false
                                                // and no status changes.
                                                if(rcp != null)
                                                    rcp.Staus = hasloggedin ? ChatRecipientStatus.CRS_Available : ChatRecipientStatus.CRS_Offline;
                                       
                                            }
                                            // The visitor learns whether an agent is available
                                            // before it receives the conversation itself.
                                            var s = new NotificationC2CState() { Connected = hasloggedin };
                                            client.SendNotification(s);                                    
                                            // The session keeps the ID and the full conversation
                                            // for later requests, while the client receives only
                                            // the FilterOutForExternal version.
                                            session["IdConversation"] = cnv.Conversation.IdConversation;
                                            session["Conversation"] = cnv.Conversation;
                                            var netcnv = ChatManager.FilterOutForExternal(cnv.Conversation);
                                            client.SendNotification(new ResponseConversationInfo() { Conversation = netcnv, IsNew = cnv.IsNew });                                    
                                            // Cleanup runs only for a new conversation with at
                                            // least one available agent: offline local members are
                                            // marked removed, so only reachable agents stay. If
                                            // nobody is available, all members are kept.
                                            if (cnv.IsNew == true)
                                            {
                                                if (hasloggedin)
                                                {
                                                    var toRemove = cnv.Conversation.Recipients.Where(x => x.Recipient.RecipientType == ChatRecipientType.CRT_Local && x.Staus == ChatRecipientStatus.CRS_Offline && x.IsRemoved == false).Select(x=>x.Recipient.IdRecipient.Value).ToArray();
                                                    if(toRemove.Length > 0)
                                                    {                                            
                                                        var idCnv = cnv.Conversation.IdConversation.Value;
                                                        await DBUtils.ExecuteActionAsync(async (connDB, token) =>
                                                        {
                                                            // Only rows of this conversation with type=0 and an
                                                            // ID in the array are updated. The IDs go in as one
                                                            // integer-array parameter, so a single statement
                                                            // covers every offline member.
                                                            using var dbCommand = new NpgsqlCommand("update chat_conversation_member set is_removed=true where fkid_conversation=:idcnv and type=0 and id=ANY(:agentid);", connDB);                                                
                                                            dbCommand.Parameters.Add(new NpgsqlParameter<int>("idcnv", idCnv));
                                                            dbCommand.Parameters.Add(new NpgsqlParameter("agentid", NpgsqlDbType.Array | NpgsqlDbType.Integer));
                                                            dbCommand.Parameters["agentid"].Value = toRemove;                                                
                                                            await dbCommand.PrepareAsync(token);
                                                            await dbCommand.ExecuteNonQueryAsync(token);
                                                        });
                                                    }
                                                }
                                            }

                                            // responseSent becomes true only after everything
                                            // above finished without an exception.
                                            await ChatManager.UpdateLiveChatUser((AbstractClient)client);
                                            responseSent = true;
                                        }
                                    }
                                    // Reached when no conversation with an ID came back. The
                                    // session gets close reason NotAvailable and the CLOSED flag
                                    // before disconnecting; without a session the client stays
                                    // connected. An exception earlier in the task skips this block
                                    // and is only logged.
                                    if(responseSent == false)
                                    {
                                        Microsoft.Extensions.Logging.LoggerExtensions.LogError(Log, "Cannot create conversation for anonymous with dn={Number}", route);
                                        var sc = client.Session;
                                        if (sc != null)
                                        {
                                            sc["CloseReason"] = ExternalChatCloseReason.ECCR_NotAvailable;
                                            sc["CLOSED"] = true;
                                            client.Disconnect();
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    Log.LogException(e, nameof(ProcessRequestMyInfo), 5431);
                                }
                            });
                        }

                        return Acknowledges.Success();
                    }
            }

        }
#endif
#if !MYPHONESERVER // uncalled second copies: transfer, barge-in, make-call and pick-up run in ClientManager.CallControl.cs (the forms the dispatcher calls)

        /// <summary>
        /// Transfers the connection to request.Destination, passing the DN of the line carrying the
        /// call to ReplaceWithInitOnlyAsync. Failures return OperationFailed acknowledgements
        /// rather than throwing. A lost CallManager connection and a PBX OperationFailed each get
        /// their own message, and anything else gets the generic one. The specific catch clauses
        /// must stay ahead of the Exception clause.
        /// </summary>
        static async Task<IExtensible> ProcessTransferCall(RequestTransferCall request, ActiveConnection cn)
        {
            return await ObjectModel.InvokeOnDNType<Task<ResponseAcknowledge>, DN>(cn.Call.Line.FullFormattedDN, async dn =>
            {
                try
                {
                    await SOLLAVEX.PBXAPI.CallControlAPI.ReplaceWithInitOnlyAsync(cn, request.Destination, dn);
                    return Acknowledges.Success();
                }
                catch (PBXIsNotConnected e)
                {
                    LoggerNet.LoggerExtensions.LogException(Log, e, nameof(ProcessTransferCall), 7589);
                    return Acknowledges.OperationFailed("No connection with CallManager");
                }
                catch (OperationFailed e)
                {
                    LoggerNet.LoggerExtensions.LogException(Log, e, nameof(ProcessTransferCall), 7594);
                    return Acknowledges.OperationFailed("Destination is not reachable");
                }
                catch (Exception e)
                {
                    LoggerNet.LoggerExtensions.LogException(Log, e, nameof(ProcessTransferCall), 7599);
                    return Acknowledges.OperationFailed(" not found");
                }
            });
        }

        static async Task<IExtensible> ProcessBargeInCall(RequestBargeInCall request, ActiveConnection cn)
        {
            return await ObjectModel.InvokeOnDNType<Task<IExtensible>, DN>(request.Destination, async dn =>
            {
                // A missing mode becomes the default value of its type.
                var mode = request.mode.GetValueOrDefault();
                try
                {
                    // Uses the registered contact whose Contact equals DeviceContact when one
                    // exists, and otherwise starts the barge-in on the DN itself. A null result is
                    // allowed in using, and then nothing is disposed.
                    using (var theDevice = dn.GetRegistrarContactsEx().ExtractFirstOrDefault(x => x.Contact == request.DeviceContact))
                    {
                        var cr = await (theDevice?.BargeInCallbackAsync(cn, mode) ?? dn.BargeInCallbackAsync(cn, mode));
                        // Result is cast to IOMSnapshot to read the new connection ID, or 0 when
                        // it is null. A result of another type throws here and lands in the
                        // generic catch.
                        var cnId = ((IOMSnapshot)cr.Result)?.ID ?? 0;
                        // Only an explicit true asks for a ResponseCallControl carrying the
                        // connection ID; false or unset gets a plain success.
                        if (request.EnableCallControl == true)
                        {
                            return new ResponseCallControl
                            {
                                Success = true,
                                Message = "bargein callback initiated",
                                LocalConnectionId = cnId
                            };
                        }
                        return Acknowledges.Success();
                    }
                }
                catch (PBXIsNotConnected e)
                {
                    LoggerNet.LoggerExtensions.LogException(Log, e, nameof(ProcessBargeInCall), 7651);
                    return Acknowledges.OperationFailed("No connection with CallManager");
                }
                catch (OperationFailed e)
                {
                    LoggerNet.LoggerExtensions.LogException(Log, e, nameof(ProcessBargeInCall), 7656);
                    return Acknowledges.OperationFailed("Destination is not reachable");
                }
                catch (Exception e)
                {
                    LoggerNet.LoggerExtensions.LogException(Log, e, nameof(ProcessBargeInCall), 7661);
                    return Acknowledges.OperationFailed(" not found");
                }
            });
        }

        /// <summary>
        /// FwdDest names the DN that places the call, DeviceID picks one of its registered devices,
        /// and the call goes to request.Destination. Responses and error mapping follow
        /// ProcessBargeInCall, except that the unreachable message names the source.
        /// </summary>
        static async Task<ProtoBuf.IExtensible> ProcessMakeCall(RequestMakeCall request)
        {
            return await ObjectModel.InvokeOnDNType<Task<IExtensible>, DN>(request.FwdDest, async dn =>
            {
                try
                {
                    // When no registered contact matches DeviceID, the DN itself makes the call.
                    using (var theDevice = dn.GetRegistrarContactsEx().ExtractFirstOrDefault(x => x.Contact == request.DeviceID))
                    {
                        var cr = await (theDevice?.MakeCallAsync(request.Destination)
                            ?? dn.MakeCallAsync(request.Destination));
                        // Same connection ID rule as for barge-in: 0 when the result is null.
                        var cnId = ((IOMSnapshot)cr.Result)?.ID ?? 0;
                        if (request.EnableCallControl == true)
                        {
                            return new ResponseCallControl
                            {
                                Success = true,
                                Message = "MakeCall source connection initialized",
                                LocalConnectionId = cnId
                            };
                        }
                        return Acknowledges.Success();
                    }
                }
                catch (PBXIsNotConnected e)
                {
                    LoggerNet.LoggerExtensions.LogException(Log, e, nameof(ProcessMakeCall), 7739);
                    return Acknowledges.OperationFailed("No connection with CallManager");
                }
                catch (OperationFailed e)
                {
                    LoggerNet.LoggerExtensions.LogException(Log, e, nameof(ProcessMakeCall), 7744);
                    return Acknowledges.OperationFailed("MakeCall source is not reachable");
                }
                catch (Exception e)
                {
                    LoggerNet.LoggerExtensions.LogException(Log, e, nameof(ProcessMakeCall), 7749);
                    return Acknowledges.OperationFailed(" not found");
                }
            });
        }


        /// <summary>
        /// Picks up connection cn to the DN in request.PickupDest, using the registered device
        /// whose contact equals DeviceID, or the DN itself when none matches. Returns a
        /// ResponseCallControl with the new connection ID only when EnableCallControl is true.
        /// Errors map to the same messages as transfer and barge-in.
        /// </summary>
        private static async Task<ProtoBuf.IExtensible> ProcessPickupCall(RequestPickupCall request, ActiveConnection cn)
        {
            return await ObjectModel.InvokeOnDNType<Task<IExtensible>, DN>(request.PickupDest, async dn =>
            {
                try
                {
                    using (var theDevice = dn.GetRegistrarContactsEx().ExtractFirstOrDefault(x => x.Contact == request.DeviceID))
                    {
                        var cr = await (theDevice?.PickupCallbackAsync(cn)
                           ?? dn.PickupCallbackAsync(cn));
                        var cnId = ((IOMSnapshot)cr.Result)?.ID ?? 0;
                        if (request.EnableCallControl == true)
                        {
                            return new ResponseCallControl
                            {
                                Success = true,
                                Message = "pickup callback initiated",
                                LocalConnectionId = cnId
                            };
                        }
                        return Acknowledges.Success();
                    }
                }
                catch (PBXIsNotConnected e)
                {
                    LoggerNet.LoggerExtensions.LogException(Log, e, nameof(ProcessPickupCall), 7901);
                    return Acknowledges.OperationFailed("No connection with CallManager");
                }
                catch (OperationFailed e)
                {
                    LoggerNet.LoggerExtensions.LogException(Log, e, nameof(ProcessPickupCall), 7906);
                    return Acknowledges.OperationFailed("Destination is not reachable");
                }
                catch (Exception e)
                {
                    LoggerNet.LoggerExtensions.LogException(Log, e, nameof(ProcessPickupCall), 7911);
                    return Acknowledges.OperationFailed(" not found");
                }
            });
        }
#endif
    }
}
