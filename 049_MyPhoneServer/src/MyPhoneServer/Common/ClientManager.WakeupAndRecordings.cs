/*
 * Handles client requests that arrive as protobuf messages and returns a protobuf reply for each
 * one. The requests cover wake-up calls, chat typing and chat status, closing conversations,
 * blocking or disconnecting anonymous web-chat visitors, deleting or archiving recordings, contact
 * lookups, the chat block list and push subscriptions. Nearly every handler first calls
 * IsRequestValid and returns its reply when validation fails. It then checks the caller's session
 * client type and hands the work to ChatManager, the blacklist manager, the recordings store,
 * LookupCollection, ObjectModel or PushStorage. Failures are logged and sent back as Acknowledges
 * replies rather than thrown, so the caller always gets a message.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using _BRIVOLIA.Recordings;
using ExtensionUtils;
using LoggerNet;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using MyPhoneServer.Bridges;
using Npgsql;
using ProtoBuf;
using SOLLAVEX.Configuration;
using ClientTypes = MyPhoneServer.Common.ClientTypes;

namespace MyPhoneServer.Common
{
    internal static partial class ClientManager
    {
        internal partial class ServerMessageProcessor : MyPhone.Notifications.ServerMessageProcessor<CallbackArgs>
        {
            /// <summary>
            /// Validates the request, then runs the synchronous wake-up helper and wraps its reply
            /// in a completed task, so the handler never awaits anything.
            /// </summary>
            public Task<IExtensible> processRequestSetWakeupCallCallback(RequestSetWakeupCall message, CallbackArgs args)
            {
                if (!IsRequestValid(args, message, out var resp))
                    return Task.FromResult(resp);

                return Task.FromResult(SetWakeupCallCallback(message, args.Client));
            }

            /// <summary>
            /// Uses the same validate-then-delegate pattern as the set handler, with the work done
            /// by DeleteWakeupCallCallback for the calling client.
            /// </summary>
            public Task<IExtensible> processRequestDeleteWakeupCallCallback(RequestDeleteWakeupCall message, CallbackArgs args)
            {
                if (!IsRequestValid(args, message, out var resp))
                    return Task.FromResult(resp);

                return Task.FromResult(DeleteWakeupCallCallback(message, args.Client));
            }

            /// <summary>
            /// Validates the request and returns whatever GetWakeupCallsCallback builds for this
            /// client as an already completed task.
            /// </summary>
            public Task<IExtensible> processRequestGetWakeupCallsCallback(RequestGetWakeupCalls message, CallbackArgs args)
            {
                if (!IsRequestValid(args, message, out var resp))
                    return Task.FromResult(resp);

                return Task.FromResult(ProcessGetWakeupCalls(args.Client));
            }

            public Task<IExtensible> processChatTypingCallback(ChatTyping message, CallbackArgs args)
            {
                // The chat switch is checked before validation, so while chat is off every caller
                // gets ChatIsDisabled, even for a request that would fail validation.
                if (!ChatAllowed)
                    return Task.FromResult<IExtensible>(Acknowledges.ChatIsDisabled);

                if (!IsRequestValid(args, message, out var resp))
                    return Task.FromResult(resp);

                // Returns ChatManager's task directly rather than awaiting it, so any exception it
                // raises reaches the caller of this handler.
                return ChatManager.ChatTyping(message, args.Client);
            }

            /// <summary>
            /// Blocks an anonymous visitor's IP for a limited time and closes their conversation. A
            /// request with MemberGid goes through the conversation member; a request without it
            /// looks up the visitor's live session by SessionId. Exceptions from either path are
            /// logged and returned as ExceptionOccured.
            /// </summary>
            public async Task<IExtensible> processRequestBlacklistAnonymousCallback(RequestBlacklistAnonymous message, IBlackListManager blackListManager, CallbackArgs args)
            {
                var client = args.Client;

                if (!IsRequestValid(args, message, out var resp))
                    return resp;

                try
                {
                    // A non-null MemberGid takes precedence: SessionId is ignored whenever
                    // MemberGid is present.
                    if (message.MemberGid != null)
                    {
                        //hide anonymous from extension via member Gid
                        var (ok, ip) = await ChatManager.CloseExternalConversation(message.MemberGid,
                            ExternalChatCloseReason.ECCR_BlockedByExtension, client, args.CancellationToken);
                        // When the close reports failure, the reply is still Success with a note,
                        // so a repeated block request does not surface as an error.
                        if (ok)
                        {
                            // A conversation can close successfully without an IP being returned;
                            // in that case nothing is blacklisted but the reply is still Success.
                            if (ip != null)
                            {
                                // With ForMinutes null the block lasts 30 minutes; with ForMinutes
                                // 5 it lasts 5 minutes.
                                var timeBlocked = TimeSpan.FromMinutes(message.ForMinutes ?? 30);
                                blackListManager.BlockIP(ip, "",
                                    $"Anonymous user has been blocked by {client.UserID}. Reason: {message.Reason} - PBX API Component",
                                    SOLLAVEXEventSource.Administrator, timeBlocked);
                            }
                        }
                        else
                            return Acknowledges.Success("Cannot find client (or already closed)");

                        return Acknowledges.Success();
                    }
                    else
                    {
                        //hide anonymous from extension via WEB via session
                        var anoClient = GetClient(message.SessionId);
                        // A session that is no longer found is answered with Success plus a note,
                        // the same as in the MemberGid path.
                        if (anoClient != null)
                        {
                            // Only anonymous sessions that carry a client host address can be
                            // blocked, because that address is the value passed to BlockIP;
                            // extension or other sessions get NoPermission.
                            if (anoClient.Session?.ClientType != ClientTypes.Anonymous ||
                                string.IsNullOrEmpty(anoClient.Session?.UserHostAddress))
                                return Acknowledges.NoPermission();

                            // The block length follows the same rule as the MemberGid path, so a
                            // missing ForMinutes means 30 minutes.
                            var timeBlocked = TimeSpan.FromMinutes(message.ForMinutes ?? 30);
                            blackListManager.BlockIP(anoClient.Session.UserHostAddress, "",
                                $"Anonymous user has been blocked by {client.UserID}. Reason: {message.Reason} - PBX API Component",
                                SOLLAVEXEventSource.Administrator, timeBlocked);
                            // The conversation is closed only when the session stores an int under
                            // IdConversation; a visitor who never started a chat is just blocked
                            // and disconnected.
                            if (anoClient.Session["IdConversation"] is int idConversation)
                                await ChatManager.CloseExternalConversation(idConversation, ExternalChatCloseReason.ECCR_BlockedByExtension, "Chat session closed - Blocked anonymous user", ChatMessageType.CMT_Blocked, args.CancellationToken, client);

                            // The visitor is disconnected after the IP block and the close, so the
                            // blocked session ends only once its conversation has been closed.
                            anoClient.Disconnect();
                            return Acknowledges.Success();
                        }
                        return Acknowledges.Success("Cannot find client (or already closed)");
                    }
                }
                catch (Exception ex)
                {
                    Log.LogException(ex);
                    return Acknowledges.ExceptionOccured(ex);
                }
            }

            /// <summary>
            /// Ends an anonymous visitor's session, closes their conversation if one is open, then
            /// disconnects them. There is no IP block here. IsHandled decides whether the chat is
            /// recorded as dealt with or as closed.
            /// </summary>
            public async Task<IExtensible> processRequestDisconnectAnonymousCallback(RequestDisconnectAnonymous message, CallbackArgs args)
            {
                var client = args.Client;

                if (!IsRequestValid(args, message, out var resp))
                    return resp;

                try
                {
                    var anoClient = GetClient(message.SessionId);

                    if (anoClient != null)
                    {
                        // The same guard as the block handler: the target must be an anonymous
                        // session with a host address, otherwise NoPermission.
                        if (anoClient.Session?.ClientType != ClientTypes.Anonymous || string.IsNullOrEmpty(anoClient.Session?.UserHostAddress))
                            return Acknowledges.NoPermission();

                        if (anoClient.Session["IdConversation"] is int idConversation)
                        {
                            var closeMsg = "Chat session closed.";
                            var msgCloseType = (int)ChatMessageType.CMT_Closed;

                            // IsHandled null or false gives LogoutByAnonymous with the plain close
                            // text and type; only IsHandled true gives IsHandled with the
                            // dealt-with text and CMT_Dealt.
                            var reason = message.IsHandled is null or false ? ExternalChatCloseReason.ECCR_LogoutByAnonymous : ExternalChatCloseReason.ECCR_IsHandled;
                            if (reason == ExternalChatCloseReason.ECCR_IsHandled)
                            {
                                closeMsg = "Chat session was dealt with";
                                msgCloseType = (int)ChatMessageType.CMT_Dealt;
                            }

                            // The message type is held as an int and cast back here, so closeMsg
                            // and msgCloseType must be changed together when the reason changes.
                            await ChatManager.CloseExternalConversation(idConversation, reason, closeMsg, (ChatMessageType)msgCloseType, args.CancellationToken, client);
                        }

                        // A session without an IdConversation is still disconnected and answered
                        // with Success.
                        anoClient.Disconnect();
                        return Acknowledges.Success();
                    }
                    else
                    {
                        return Acknowledges.Success("Cannot find client (or already closed)");
                    }
                }
                catch (Exception ex)
                {
                    Log.LogException(ex);
                    return Acknowledges.ExceptionOccured(ex);
                }
            }

            /// <summary>
            /// Maps the notification participant filter onto the recordings filter field by field;
            /// a null filter becomes an empty filter instead of null.
            /// </summary>
            private static _BRIVOLIA.Recordings.ParticipantFilter ConvertPartFilter(MyPhone.Notifications.ParticipantFilter filter)
            {
                if (filter == null)
                    return new();

                return new _BRIVOLIA.Recordings.ParticipantFilter
                {
                    CallerId = filter.CallerId,
                    DNName = filter.DNName,
                    DidNumber = filter.DidNumber,
                };
            }

            /// <summary>
            /// Validates the request, then returns GetRecordings' task directly with the request's
            /// cancellation token.
            /// </summary>
            public Task<IExtensible> processRequestGetRecordingsCallback(RequestGetRecordings message, CallbackArgs args, IRecordings recordings)
            {
                var client = args.Client;

                if (!IsRequestValid(args, message, out var resp))
                    return Task.FromResult(resp);

                return ProcessGetRecordings(client, message, recordings, args.CancellationToken);
            }

            /// <summary>
            /// Deletes or archives one recording, selected by Id, that the calling extension took
            /// part in. Delete also requires the extension's recording-delete property to be set.
            /// The database connection is opened only after all request checks pass.
            /// </summary>
            public async Task<IExtensible> processRequestDeleteRecordingCallback(RequestDeleteRecording message, CallbackArgs args, IRecordings recordings)
            {
                IClient client = args.Client;

                if (!IsRequestValid(args, message, out var resp))
                    return resp;

                // Only extension sessions may delete or archive recordings, and this check comes
                // after general validation.
                if (client.Session?.ClientType != ClientTypes.Extension)
                    return Acknowledges.NoPermission("Operation is not allowed");

                if (!message.Id.HasValue)
                    return Acknowledges.InvalidValue("Id", "Id parameter must be specified");

                // Exactly one action must be requested: Delete true with Archive null deletes;
                // both true, or both null or false, is rejected as InvalidValue.
                var deleteAction = message.Delete ?? false;
                var archiveAction = message.Archive ?? false;
                if ((deleteAction && archiveAction) || (!deleteAction && !archiveAction))
                    return Acknowledges.InvalidValue("Delete", "Delete or Archive should be true to perform operation");

                try
                {
                    // The property check applies only to delete; archiving needs no extra
                    // property, just participation in the recording.
                    if (deleteAction)
                    {
                        //check permission
                        var ok = ObjectModel.InvokeOnDNType
                        (
                            client.UserID,
                            (Extension ext) => ext?.GetPropertyValue("DELETERECORDING") == "1"
                        );

                        // The lambda gives false for a null extension or for any property value
                        // other than exactly "1", so both cases end up here.
                        if (!ok)
                            return Acknowledges.NoPermission("Operation is not allowed");

                    }

                    // The connection is disposed in the finally below, including on the early
                    // returns for a missing recording or a non-participant.
                    var conn = await InjectionVariables.DataSource.OpenConnectionAsync(args.CancellationToken);
                    try
                    {
                        var recData = await recordings.GetRecordingById(message.Id.Value, conn, args.CancellationToken);

                        if (recData == null)
                        {
                            return Acknowledges.InvalidOperation("Recording with specified Id doesn't exist");
                        }
                        else
                        {
                            // Ownership rule: the caller's UserID must match the Dn of at least
                            // one participant, otherwise NoPermission.
                            if (recData.Participants.Any(x => x.Dn == client.UserID))
                            {
                                if (deleteAction)
                                    await recData.Delete(conn);
                                else
                                {
                                    // Archive errors are logged and reported to the phone system
                                    // event log but not returned, so the reply is still Success.
                                    try
                                    {
                                        await recData.ArchiveIfReady(phonesystem);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.LogException(ex);
                                        SOLLAVEX.Configuration.PhoneSystem.Root.ReportLogEvent(SOLLAVEX.Configuration.PhoneSystem.LogEventEntryType.Error, "Web Manager", 50023, new string[] { ex.ToString() });
                                    }
                                }
                            }
                            else
                                return Acknowledges.NoPermission("Operation is not allowed");

                            // Reached after either delete or archive; Success does not show
                            // whether ArchiveIfReady actually archived anything.
                            return Acknowledges.Success();
                        }
                    }
                    finally
                    {
                        await conn.DisposeAsync();
                    }
                }
                catch (Exception ex)
                {
                    Log.LogException(ex);
                    return Acknowledges.ExceptionOccured(ex);
                }
            }

            /// <summary>
            /// Replaces the extension's chat block list with the list in the request.
            /// </summary>
            public Task<IExtensible> processRequestUpdateUserSettingsCallback(RequestUpdateUserSettings message, CallbackArgs args)
            {
                IClient client = args.Client;
                // The client type is checked before IsRequestValid, so a non-extension session
                // gets NoPermission even for a request that would fail validation.
                if (client.Session?.ClientType != ClientTypes.Extension)
                    return Task.FromResult<IExtensible>(Acknowledges.NoPermission("Operation is not allowed"));

                // A request without Settings counts as a no-op Success and is not validated at
                // all.
                if (message.Settings == null)
                    return Task.FromResult<IExtensible>(Acknowledges.Success());

                if (!IsRequestValid(args, message, out var resp))
                    return Task.FromResult(resp);


                // Runs against the caller's own extension; a deleted extension gives
                // ExtensionNotFound, and save failures are caught inside the lambda.
                resp = ObjectModel.InvokeOnDNType(client.UserID, (Extension ext) =>
                {
                    if (ext == null)
                    {
                        Log.LogError("Extension {UserId} is not found (deleted?)", client.UserID);
                        return Acknowledges.ExtensionNotFound(client.UserID ?? "null");
                    }

                    try
                    {
                        // The stored list is comma-joined, so an empty ChatBlockedUsers clears it
                        // to an empty string; for example, users "101" and "102" become "101,102".
                        var blockedList = string.Join(",", message.Settings.ChatBlockedUsers);

                        Log.LogInformation("Extension {UserId} update block list to: {Data}", client.UserID, blockedList);

                        ext.SetProperty("BLOCKED_CHAT_USERS", blockedList);
                        // Save must follow SetProperty, otherwise the new block list is not
                        // persisted.
                        ext.Save();

                        return Acknowledges.Success();
                    }
                    catch (Exception ex)
                    {
                        Log.LogException(ex);
                        return Acknowledges.ExceptionOccured(ex);
                    }
                });

                // If InvokeOnDNType yields null, the caller gets OperationFailed instead of a null
                // reply.
                resp ??= Acknowledges.OperationFailed();

                return Task.FromResult(resp);
            }

            /// <summary>
            /// Looks up one contact by exact number within the caller's scope (DNHash). Unset
            /// search flags count as false and an unset DnType counts as Any.
            /// </summary>
            public Task<IExtensible> processRequestExactMatchCallback(RequestExactMatch message, CallbackArgs args)
            {
                // The empty-number check comes before validation, so a request without a number
                // always gets RequiredFieldIsEmpty.
                if (string.IsNullOrEmpty(message.Number))
                    return Task.FromResult<IExtensible>(Acknowledges.RequiredFieldIsEmpty("Number must be specified", nameof(message.Number)));

                IClient client = args.Client;

                if (!IsRequestValid(args, message, out var resp))
                    return Task.FromResult(resp);

                // The extension is resolved only to confirm it still exists; the lookup itself is
                // keyed by client.DNHash.
                resp = ObjectModel.InvokeOnDNType<IExtensible, Extension>(client.UserID, (Extension ext) =>
                {
                    if (ext == null)
                    {
                        Log.LogError("Extension {UserId} is not found (deleted?)", client.UserID);
                        return Acknowledges.ExtensionNotFound(client.UserID ?? "null");
                    }

                    try
                    {
                        return new ResponseExactMatch
                        {
                            Contact = LookupCollection.ExactMatch(message.Number,
                                    client.DNHash,
                                    message.SearchCompany ?? false,
                                    message.SearchPersonal ?? false,
                                    message.SearchBridge ?? false,
                                    (DnType?)message.DnType ?? DnType.Any)
                        };
                    }
                    catch (Exception ex)
                    {
                        Log.LogException(ex);
                        return Acknowledges.ExceptionOccured(ex);
                    }
                });

                // A null result from InvokeOnDNType is turned into OperationFailed, as in the
                // other extension lookups.
                resp ??= Acknowledges.OperationFailed();

                return Task.FromResult(resp);
            }


            /// <summary>
            /// Runs several exact-match lookups in one request. Unlike the single lookup, it does
            /// not check that the caller's extension still exists.
            /// </summary>
            public Task<IExtensible> processRequestBatchExactMatchCallback(RequestBatchExactMatch message, CallbackArgs args)
            {
                IClient client = args.Client;
                if (!IsRequestValid(args, message, out var resp))
                    return Task.FromResult(resp);

                var batch = new ResponseBatchExactMatch();

                foreach (var item in message.ToSearch)
                {
                    // Items without a number are skipped and add no entry, so Result can be
                    // shorter than ToSearch; for example, 3 items with the middle one empty give 2
                    // results.
                    if (string.IsNullOrEmpty(item.Number))
                        continue;

                    // Exceptions here are not caught, so one failing item fails the whole batch.
                    var found = LookupCollection.ExactMatch(item.Number,
                            client.DNHash,
                            item.SearchCompany ?? false,
                            item.SearchPersonal ?? false,
                            item.SearchBridge ?? false,
                            (DnType?)item.DnType ?? DnType.Any);

                    // Every non-empty item adds an entry even when nothing matches; Contact is
                    // then whatever ExactMatch returned.
                    batch.Result.Add(new ResponseExactMatch
                    {
                        Contact = found,
                    });
                }

                return Task.FromResult<IExtensible>(batch);
            }

            /// <summary>
            /// Fetches one contact by Id; ContactType defaults to the company phonebook when the
            /// request leaves it unset.
            /// </summary>
            public Task<IExtensible> processRequestGetContactByIdCallback(RequestGetContactById message, CallbackArgs args)
            {
                IClient client = args.Client;
                if (!IsRequestValid(args, message, out var resp))
                    return Task.FromResult(resp);

                resp = ObjectModel.InvokeOnDNType<IExtensible, Extension>(client.UserID, (Extension ext) =>
                {
                    if (ext == null)
                    {
                        Log.LogError("Extension {UserId} is not found (deleted?)", client.UserID);
                        return Acknowledges.ExtensionNotFound(client.UserID ?? "null");
                    }

                    try
                    {
                        return new ResponseExactMatch
                        {
                            Contact = LookupCollection.GetByID(message.Id, message.ContactType ?? ContactType.CompanyPhonebook, client.DNHash)
                        };
                    }
                    catch (Exception ex)
                    {
                        Log.LogException(ex);
                        return Acknowledges.ExceptionOccured(ex);
                    }
                });

                resp ??= Acknowledges.OperationFailed();

                return Task.FromResult(resp);
            }

            /// <summary>
            /// Routes a chat delivery or read status by who sent it. A gateway service updates
            /// stored delivery state and notifies the senders, a bridge forwards the message to its
            /// publisher, and any other session type gets BridgeNotFound.
            /// </summary>
            public async Task<IExtensible> processNotificationChatMessageStatusCallback(NotificationChatMessageStatus message, CallbackArgs args)
            {
                if (!ChatAllowed)
                    return Acknowledges.ChatIsDisabled;

                IClient client = args.Client;

                if (!IsRequestValid(args, message, out var resp))
                    return resp;

                if (client.Session?.ClientType == ClientTypes.GatewayService)
                {
                    // SetReceivedFromGateway returns the conversation id and a delivery summary;
                    // senders are notified only when an id comes back.
                    var (idConversation, deliverySummary) = await ChatManager.SetReceivedFromGateway(message);
                    if (idConversation != null)
                    {
                        await NotifySenders(deliverySummary, message.RecipientStatus.Delivery, message.RecipientStatus.IsRead, idConversation.Value, message.CnvGid);
                    }

                    // A gateway gets Success even when no conversation matched, so the status is
                    // dropped without an error.
                    return Acknowledges.Success();
                }

                if (client.Session?.ClientType == ClientTypes.Bridge)
                {
                    return await BridgeManager.RequestToPublisher(client, message);
                }

                return Acknowledges.BridgeNotFound(client.UserID);
            }


            /// <summary>
            /// Closes an external conversation. The close reason, text and message type depend on
            /// whether the caller is an extension, a gateway service or an anonymous visitor, and
            /// any other session type gets RequestIsNotSupported.
            /// </summary>
            public async Task<IExtensible> processRequestCloseConversationCallback(RequestCloseConversation message, CallbackArgs args)
            {
                // A missing IdConversation is rejected before the chat switch and before
                // validation.
                if (message.IdConversation == null)
                    return Acknowledges.RequiredFieldIsEmpty("IdConversation value is required", nameof(message.IdConversation));

                if (!ChatAllowed)
                    return Acknowledges.ChatIsDisabled;

                IClient client = args.Client;

                if (!IsRequestValid(args, message, out var resp))
                    return resp;

                if (client.Session?.ClientType == ClientTypes.Extension)
                {
                    var closeMsg = "Chat session closed.";
                    var msgCloseType = (int)ChatMessageType.CMT_Closed;

                    // The null-coalescing operator binds before the conditional, so IsHandled null
                    // or false gives LogoutByAnonymous and only true gives IsHandled, the same
                    // mapping as the disconnect handler.
                    var reason = message.IsHandled ?? false ? ExternalChatCloseReason.ECCR_IsHandled : ExternalChatCloseReason.ECCR_LogoutByAnonymous;
                    if (reason == ExternalChatCloseReason.ECCR_IsHandled)
                    {
                        closeMsg = "Chat session was dealt with";
                        msgCloseType = (int)ChatMessageType.CMT_Dealt;
                    }

                    // A false result from CloseExternalConversation is reported to the extension
                    // as NoPermission rather than as a missing conversation.
                    if (await ChatManager.CloseExternalConversation(message.IdConversation.Value,
                            reason, closeMsg, (ChatMessageType)msgCloseType, args.CancellationToken, client))
                        return Acknowledges.Success();
                    else
                        return Acknowledges.NoPermission();
                }

                if (client.Session?.ClientType == ClientTypes.GatewayService)
                {
                    // The gateway supplies its own reason code as a raw number, with a missing
                    // value cast as 0.
                    var reason = (ExternalChatCloseReason)(message.CloseReason ?? 0);

                    // The close text stays null except for the timeout reason; every gateway close
                    // uses the CMT_ClosedByProvider message type.
                    string closeMessage = null;
                    var msgType = ChatMessageType.CMT_ClosedByProvider;

                    if (reason == ExternalChatCloseReason.ECCR_AutoClose)
                    {
                        closeMessage = "Conversation has been closed because business messaging allows up to 24 hours to respond to customer.";
                    }

                    if (await ChatManager.CloseExternalConversation(message.IdConversation.Value, reason,
                            closeMessage, msgType, args.CancellationToken, client))
                        return Acknowledges.Success();
                    else
                        return Acknowledges.NoPermission();
                }

                // Visitors can close only through CloseExternalConversation with this client
                // passed in, and a false result gives NoPermission.
                if (client.Session?.ClientType == ClientTypes.Anonymous)
                {
                    //close conversation from external party

                    if (await ChatManager.CloseExternalConversation(message.IdConversation.Value,
                            ExternalChatCloseReason.ECCR_LogoutByAnonymous, "Conversation has been closed by live-chat user.", ChatMessageType.CMT_Closed, args.CancellationToken, client))
                        return Acknowledges.Success();
                    else
                        return Acknowledges.NoPermission();
                }

                return Acknowledges.RequestIsNotSupported(nameof(RequestCloseConversation));
            }
            /// <summary>
            /// Stores or refreshes the caller's push-notification subscription under their UserID.
            /// </summary>
            public Task<IExtensible> processPushSubscriptionDataCallback(PushSubscriptionData message, CallbackArgs args)
            {
                IClient client = args.Client;

                if (!IsRequestValid(args, message, out var resp))
                    return Task.FromResult(resp);

                try
                {
                    // The log call is skipped when Information is off, and the device token is
                    // truncated before logging.
                    if (Log.IsEnabled(LogLevel.Information))
                        Log.LogInformation("PushSubscriptionData from client: {UserId}({SessionId}). Device: {ModelName}, token={Token}", client.UserID, client.Session?.SessionID4Log, message.ModelName, message.DestinationAddress.Truncate4Log());

                    // An empty token is accepted only when DeliveryType is "F"; any other delivery
                    // type is rejected here.
                    if (string.IsNullOrEmpty(message.DestinationAddress))
                    {
                        if (message.DeliveryType != "F")
                            return Task.FromResult<IExtensible>(Acknowledges.RequiredFieldIsEmpty("Device token must be specified. Server ignored request", nameof(message.DestinationAddress)));

                        // For that delivery type the session ID stands in as the destination
                        // address, written back into the message before storage.
                        message.DestinationAddress = client.Session?.SessionID;
                    }

                    // PushStorage receives the possibly modified message, so the stored address
                    // may be the session ID rather than a device token.
                    PushStorage.RefreshSubscription(client.UserID, message);
                    return Task.FromResult<IExtensible>(Acknowledges.Success());
                }
                catch (Exception ex)
                {
                    Log.LogException(ex);
                    return Task.FromResult<IExtensible>(Acknowledges.ExceptionOccured(ex));
                }
            }
        }
    }
}
