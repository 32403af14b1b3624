/*
 * Takes each decoded client message, checks it and passes it on, and always replies with an
 * IExtensible wrapped in a Task, using Task.FromResult when no awaiting is needed. Problems come
 * back as Acknowledges replies. Most handlers check in the same order: chat must be enabled (the
 * shared ChatAllowed flag), then the session's client type, then required fields, and last
 * IsRequestValid. Only after all of these is the work handed to ChatManager, QueueChatMonitoring,
 * WmBridge, BridgeManager, the ClientManager helpers or records read from PhoneSystem.Root. The
 * queue lists in allQueues and AllQueues and the serializer are shared by all requests.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

using MyPhone.Notifications;
using ProtoBuf;
using LoggerNet;

using SOLLAVEX.Configuration;
using MyPhoneServer.Bridges;
using MyPhoneServer.Http;
using Integration.Crm.Storing;

namespace MyPhoneServer.Common
{
    static partial class ClientManager
    {
        internal partial class ServerMessageProcessor : ServerMessageProcessor<CallbackArgs>
        {
            /// <summary>
            /// Applies a batch of poll changes. Only an outer Updated action is handled, and each
            /// polling in it carries its own Added, Updated or Deleted action. Processing stops at
            /// the first polling that fails its checks, and pollings earlier in the list have
            /// already been saved by then.
            /// </summary>
            public Task<IExtensible> processWmPollingsCallback(WmPollings message, CallbackArgs args)
            {
                //-- check client rights
                if (!IsRequestValid(args, message, out var r)) return Task.FromResult(r);

                if (message.Action == ActionType.Updated)
                {
                    foreach (var p in message.Pollings)
                    {
                        // A polling with any other action is skipped, and the loop goes on to the
                        // next one.
                        switch (p.Action)
                        {
                            case ActionType.Inserted:
                            case ActionType.Updated:
                                // Added and Updated share one path. The record is obtained by
                                // name, so an Id is needed to confirm that the name belongs to the
                                // record the client means.
                                if (p.Id != null)
                                {
                                    using (var sr = PhoneSystem.Root.CreateStatistics("S_WMPOLLING", p.Name))
                                    {
                                        // Example: if the name gives a record with ID 7 but the
                                        // client sent Id 5, the request is rejected before any
                                        // field is written.
                                        if (sr.ID != p.Id.Value)
                                            return Task.FromResult<IExtensible>(Acknowledges.InvalidValue("Name,Id", "Name and Id are not compatible"));

                                        // Owner is set first and then each field under its own
                                        // name, so a field called "owner" would replace it.
                                        // Nothing is stored until update runs.
                                        sr["owner"] = p.Owner;
                                        foreach (var f in p.Fields)
                                            sr[f.Name] = f.Value;
                                        sr.update();
                                    }
                                }
                                else 
                                    return Task.FromResult<IExtensible>(Acknowledges.InvalidValue("Id", "Id is not specified"));
                                break;
                            case ActionType.Deleted:
                                // Deleting needs the Id and the record's name to match the
                                // message.
                                if (p.Id != null)
                                {
                                    using (var sr = PhoneSystem.Root.GetByID("S_WMPOLLING", p.Id.Value))
                                    {
                                        // A missing record and a name that does not match get the
                                        // same InvalidValue reply.
                                        if (sr != null && p.Name == sr.GetName())
                                            sr.Delete();
                                        else 
                                            return Task.FromResult<IExtensible>(Acknowledges.InvalidValue("Name,Id", "Name and Id are not compatible"));
                                    }
                                }
                                else 
                                    return Task.FromResult<IExtensible>(Acknowledges.InvalidValue("Id", "Id is not specified"));
                                break;
                        }
                    }
                    // Reached only when every polling in the batch passed its checks.
                    return Task.FromResult<IExtensible>(Acknowledges.Success());
                }
                // Any outer action other than Updated ends here, and no polling is read.
                return Task.FromResult<IExtensible>(Acknowledges.RequestIsNotSupported("ActionType.Updated is supported only for now"));
            }            

            /// <summary>
            /// Replaces the documents of the record stored under message.Id. The record's values
            /// are cleared before the new documents are set, and update then stores the result.
            /// </summary>
            public Task<IExtensible> processRequestUpdateMeetingDocumentsCallback(RequestUpdateMeetingDocuments message, CallbackArgs args)
            {
                //-- check client rights
                if (!IsRequestValid(args, message, out var r)) return Task.FromResult(r);

                if (message.Id != null)
                {
                    using (var sr = PhoneSystem.Root.GetByID("S_SCHEDULEDCONF", message.Id.Value))
                    {
                        if (sr != null)
                        {
                            sr.clearall();
                            sr["pv_documents"] = message.Documents;
                            sr.update();
                            return Task.FromResult<IExtensible>(Acknowledges.Success());
                        }
                    }
                }
                // A null Id and an Id with no record both end here with the same reply.
                return Task.FromResult<IExtensible>(Acknowledges.InvalidValue("Id", "Specified Id does not exist"));
            }

            /// <summary>
            /// Only a WmBridge session may send bridge parameters. The type check comes before
            /// IsRequestValid, so any other client gets NoPermission without further checks.
            /// </summary>
            public Task<IExtensible> processWmBridgeParametersCallback(WmBridgeParameters message, CallbackArgs args)
            {
                var client = args.Client;

                if (client.Session?.ClientType != ClientTypes.WmBridge)
                    return Task.FromResult<IExtensible>(Acknowledges.NoPermission());

                if (!IsRequestValid(args, message, out var r)) return Task.FromResult(r);

                // The bridge is found by the client's DNHash and handles the message itself. Its
                // reply is returned as it is.
                var b = WmBridge.GetBridge(client.DNHash);
                if (b != null)
                    return Task.FromResult(b.ProcessRequestFromClient(message));

                // No bridge for this DNHash: the reply names the client's UserID.
                return Task.FromResult<IExtensible>(Acknowledges.BridgeNotFound(client.UserID));
            }

            #region Chat

            /// <summary>
            /// A missing IdConversation is reported before the rights check runs, because the field
            /// check comes first.
            /// </summary>
            public Task<IExtensible> processRequestRefreshConversationCallback(RequestRefreshConversation message, CallbackArgs args)
            {
                //--Check chat enabled
                if (!ChatAllowed) return Task.FromResult<IExtensible>(Acknowledges.ChatIsDisabled);

                var client = args.Client;
                if (client.Session?.ClientType != ClientTypes.Extension)
                    return Task.FromResult<IExtensible>(Acknowledges.NoPermission());

                if (message.IdConversation == null)
                    return Task.FromResult<IExtensible>(Acknowledges.RequiredFieldIsEmpty("IdConversation must be specified", nameof(RequestRefreshConversation.IdConversation)));

                if (!IsRequestValid(args, message, out var r)) return Task.FromResult(r);

                // The returned Task comes straight from ChatManager, and the request's
                // cancellation token is passed on to it.
                return ChatManager.RefreshConversation(client, message.IdConversation.Value, args.CancellationToken);
            }

            public Task<IExtensible> processRequestGetConversationEventsCallback(RequestGetConversationEvents message, CallbackArgs args)
            {
                //--Check chat enabled
                if (!ChatAllowed) return Task.FromResult<IExtensible>(Acknowledges.ChatIsDisabled);

                var client = args.Client;
                // The user ID must also be set here, because it is passed to ChatManager.GetEvents
                // together with the DNHash.
                if (client.UserID == null || client.Session?.ClientType != ClientTypes.Extension)
                    return Task.FromResult<IExtensible>(Acknowledges.NoPermission());

                if (message.IdConversation == null)
                    return Task.FromResult<IExtensible>(Acknowledges.RequiredFieldIsEmpty("IdConversation must be specified", nameof(RequestGetConversationEvents.IdConversation)));

                if (!IsRequestValid(args, message, out var r)) return Task.FromResult(r);

                return ChatManager.GetEvents(client.UserID, client.DNHash, message, args.CancellationToken);
            }

            public Task<IExtensible> processRequestGetQMConversationEventsCallback(RequestGetQMConversationEvents message, CallbackArgs args)
            {
                //--Check chat enabled
                if (!ChatAllowed) return Task.FromResult<IExtensible>(Acknowledges.ChatIsDisabled);

                var client = args.Client;
                if (client.UserID == null || client.Session?.ClientType != ClientTypes.Extension)
                    return Task.FromResult<IExtensible>(Acknowledges.NoPermission());

                if (message.IdConversation == null)
                    return Task.FromResult<IExtensible>(Acknowledges.RequiredFieldIsEmpty("IdConversation must be specified", nameof(RequestGetQMConversationEvents.IdConversation)));

                if (!IsRequestValid(args, message, out var r)) return Task.FromResult(r);

                // Queue monitoring events are read through QueueChatMonitoring with the whole
                // client object. Unlike the plain conversation events, no cancellation token is
                // passed on.
                return QueueChatMonitoring.GetEvents(client, message);
            }

            public Task<IExtensible> processRequestGetQMLastMessagesCallback(RequestGetQMLastMessages message, CallbackArgs args)
            {
                //--Check chat enabled
                if (!ChatAllowed) return Task.FromResult<IExtensible>(Acknowledges.ChatIsDisabled);

                var client = args.Client;
                if (client.Session?.ClientType != ClientTypes.Extension)
                    return Task.FromResult<IExtensible>(Acknowledges.NoPermission());

                if (!IsRequestValid(args, message, out var r)) return Task.FromResult(r);

                // No conversation id is needed here. QueueChatMonitoring gets the message, the
                // client and the cancellation token.
                return QueueChatMonitoring.GetLastMessages(message, client, args.CancellationToken);
            }

            public Task<IExtensible> processRequestMyQueuesCallback(RequestMyQueues message, CallbackArgs args)
            {
                //--Check chat enabled
                if (!ChatAllowed) return Task.FromResult<IExtensible>(Acknowledges.ChatIsDisabled);

                var client = args.Client;
                if (client.Session?.ClientType != ClientTypes.Extension)
                    return Task.FromResult<IExtensible>(Acknowledges.NoPermission());

                if (!IsRequestValid(args, message, out var r)) return Task.FromResult(r);

                var qs = new ResponseMyQueues();
                // The reply lists the queue numbers that allQueues gives for this client's DNHash.
                // An empty list is still sent as a normal reply.
                qs.QueueNumber.AddRange(allQueues.GetMyQueues(client.DNHash));
                return Task.FromResult<IExtensible>(qs);
            }

            public Task<IExtensible> processRequestAvailableProvidersCallback(RequestAvailableProviders message,
                CallbackArgs args)
            {
                //--Check chat enabled
                if (!ChatAllowed) return Task.FromResult<IExtensible>(Acknowledges.ChatIsDisabled);

                var client = args.Client;
                if (client.UserID == null || client.Session?.ClientType != ClientTypes.Extension)
                    return Task.FromResult<IExtensible>(Acknowledges.NoPermission());

                if (!IsRequestValid(args, message, out var r)) return Task.FromResult(r);

                // Providers are looked up by user ID, which is why a null UserID is rejected
                // above.
                var resp = ClientManager.GetProvidersFor(client.UserID);
                return Task.FromResult<IExtensible>(resp);
            }

            public Task<IExtensible> processRequestProviderMappingCallback(RequestProviderMapping message,
                CallbackArgs args)
            {
                var client = args.Client;
                // Only a GatewayService session is accepted. After validation the reply is a plain
                // Success.
                if (client.Session?.ClientType != ClientTypes.GatewayService)
                    return Task.FromResult<IExtensible>(Acknowledges.NoPermission());

                if (!IsRequestValid(args, message, out var r)) return Task.FromResult(r);

                return Task.FromResult<IExtensible>(Acknowledges.Success());
            }

            /// <summary>
            /// Monitoring is started only for a queue that this client manages.
            /// </summary>
            public async Task<IExtensible> processRequestStartChatMonitoringCallback(RequestStartChatMonitoring message, CallbackArgs args)
            {
                //--Check chat enabled
                if (!ChatAllowed) return Acknowledges.ChatIsDisabled;

                var client = args.Client;
                if (!IsRequestValid(args, message, out var r)) return r;
                
                IExtensible resp = null;
                // The callback sets resp to null when the client manages the queue and to
                // NoPermission when it does not. It sets resp to ExtensionNotFound when the number
                // is not a Queue. A null resp afterwards therefore means the check passed.
                ObjectModel.InvokeOnDNType<DN>(message.QueueNumber, (dn) =>
                {
                    if (dn is Queue q)
                    {
                        resp = ClientManager.AllQueues.IsManagerOf(q, client.DNHash) ?
                            null : Acknowledges.NoPermission($"You are not a manager of the queue {message.QueueNumber}");
                    }
                    else
                    {
                        resp = Acknowledges.ExtensionNotFound(message.QueueNumber);
                    }
                });

                if (resp != null) return resp;

                // Awaited so that the reply from AddMonitoring becomes this handler's result.
                return await QueueChatMonitoring.AddMonitoring(message.QueueNumber, client);
            }

            public Task<IExtensible> processRequestStopChatMonitoringCallback(RequestStopChatMonitoring message, CallbackArgs args)
            {
                //--Check chat enabled
                if (!ChatAllowed) return Task.FromResult<IExtensible>(Acknowledges.ChatIsDisabled);

                var client = args.Client;
                if (!IsRequestValid(args, message, out var r)) return Task.FromResult(r);

                // Monitoring is removed for the client as a whole, so no queue number is read from
                // the message.
                QueueChatMonitoring.RemoveMonitoring(client);

                return Task.FromResult<IExtensible>(Acknowledges.Success());
            }

            /// <summary>
            /// What happens depends on the session type. An extension asks the anonymous party of a
            /// conversation to rate it. An anonymous party sends in its rating, and the local
            /// recipients are told. A gateway service stores a rating it received. Any exception is
            /// logged and turned into an error reply.
            /// </summary>
            public async Task<IExtensible> processRequestChatRatingCallback(RequestChatRating message, CallbackArgs args)
            {
                //--Check chat enabled
                if (!ChatAllowed) return Acknowledges.ChatIsDisabled;

                var client = args.Client;
                if (!IsRequestValid(args, message, out var r)) return r;

                try
                {
                    if (client.Session?.ClientType == ClientTypes.Extension)
                    {
                        //For external providers
                        if (message.Rating.IdConversation == null)
                            return Acknowledges.RequiredFieldIsEmpty("IdConversation should be set", nameof(ChatRating.IdConversation));

                        // The conversation id is mapped to the anonymous party's token. The token
                        // and the id are then used to find that party's open sessions.
                        var anonymId = await ChatManager.GetAnonymousIdbyIdCnv(message.Rating.IdConversation.Value, args.CancellationToken);

                        if (string.IsNullOrEmpty(anonymId))
                            return Acknowledges.InvalidValue(nameof(ChatRating.IdConversation), "Cannot find anonymous session for IdConversation provided");

                        var cls = GetClientsByToken(anonymId, message.Rating.IdConversation.Value);

                        // An empty list means the anonymous party has no open session left, so
                        // nobody can be asked for a rating.
                        if (cls.Count == 0)
                            return Acknowledges.InvalidOperation("Cannot send request to anonymous: session is closed already");

                        // The request sent to the anonymous party carries only the conversation
                        // id, with no rating or comments.
                        var notiMsg = new NotificationChatRating
                        {
                            Rating = new ChatRating
                            {
                                IdConversation = message.Rating.IdConversation
                            }
                        };

                        cls.NotifyClientsAsync(notiMsg);
                        return Acknowledges.Success();
                    }
                    else if (client.Session?.ClientType == ClientTypes.Anonymous)
                    {
                        // The conversation id must be stored in the session as an int. A missing
                        // value or one of another type leads to the unbound-session warning below.
                        if (client.Session?["IdConversation"] is int idCnv)
                        {
                            // The rating is saved before the conversation is looked up, so it
                            // stays stored even when that lookup returns null and the reply is an
                            // error.
                            await ChatManager.SaveRating(idCnv, message.Rating, args.CancellationToken);

                            var conversation = await ChatManager.ChatPartyInfoById(client.UserID, idCnv, client.DNHash, client, args.CancellationToken);

                            if (conversation != null)
                            {
                                // Recipients marked as removed are left out, and a null IsRemoved
                                // counts as not removed. Only local recipients get the notice.
                                var adjRecipients = conversation.Recipients.Where(x => !(x.IsRemoved ?? false) && x.Recipient.RecipientType == ChatRecipientType.CRT_Local);

                                var resp = new NotificationChatRating
                                {
                                    Rating = new ChatRating
                                    {
                                        IdConversation = idCnv,
                                        Rating = message.Rating.Rating,
                                        Comments = message.Rating.Comments
                                    }
                                };

                                // The notice is serialized once, and the same bytes are passed to
                                // NotifyClient for every session of every recipient.
                                var b = serializer.Serialize(resp);
                                foreach (var er in adjRecipients)
                                {
                                    // A recipient may be logged in from several clients at once,
                                    // and each of them is notified. A recipient with no session is
                                    // skipped.
                                    var chs = FindLoggedInClient(er.Recipient.ExtNumber);
                                    if (chs.Length > 0)
                                    {
                                        foreach (var s in chs)
                                            NotifyClient(s, resp, b);
                                    }
                                }

                                return Acknowledges.Success();
                            }
                            else
                            {
                                return Acknowledges.InvalidOperation("Cannot find conversation");
                            }
                        }
                        else
                        {
                            Log.LogWarning("RequestChatRating is sent from unbound session");
                            return Acknowledges.InvalidOperation("Chat was not initialized yet");
                        }
                    }
                    else if (client.Session?.ClientType == ClientTypes.GatewayService)
                    {
                        //To have Feedback from different services
                        if (message.Rating.IdConversation != null)
                        {
                            await ChatManager.SaveRating(message.Rating.IdConversation.Value, message.Rating, args.CancellationToken);
                            return Acknowledges.Success();
                        }
                    }

                    return Acknowledges.NoPermission();
                }
                catch (Exception ex)
                {
                    Log.LogException(ex);
                    // Anonymous sessions get a plain OperationFailed, while other clients get
                    // ExceptionOccured built from the exception.
                    return client.Session?.ClientType == ClientTypes.Anonymous ? 
                        Acknowledges.OperationFailed() : 
                        Acknowledges.ExceptionOccured(ex);
                }
            }

            public Task<IExtensible> processRequestSendChatMessageToConversationCallback(
                RequestSendChatMessageToConversation message, CallbackArgs args)
            {
                //--Check chat enabled
                if (!ChatAllowed) return Task.FromResult<IExtensible>(Acknowledges.ChatIsDisabled);

                var client = args.Client;
                if (!IsRequestValid(args, message, out var r)) return Task.FromResult(r);

                // Sending is left to processSendChatToConversation, which gets the client, a true
                // flag and the cancellation token. This handler only checks chat and rights.
                return processSendChatToConversation(message, client, true, args.CancellationToken);
            }

            /// <summary>
            /// Finds the conversation by IdConversation or creates it for Party, so one of the two
            /// must be set. That check runs before the rights check, and processorFactory is passed
            /// on to ChatManager.
            /// </summary>
            public async Task<IExtensible> processRequestCreateConversationCallback(RequestCreateConversation message,
                CallbackArgs args, ICrmProcessorFactory processorFactory)
            {
                //--Check chat enabled
                if (!ChatAllowed) return Acknowledges.ChatIsDisabled;

                //External party is required
                if (string.IsNullOrEmpty(message.Party) && 
                    message.IdConversation == null)
                    return Acknowledges.RequiredFieldIsEmpty("Party or IdConversation should be set", nameof(RequestCreateConversation.Party));

                var client = args.Client;
                if (!IsRequestValid(args, message, out var r)) return r;

                return await ChatManager.GetOrCreateConversation(message, client, processorFactory,
                    args.CancellationToken);
            }

            /// <summary>
            /// Accepts a conversation info reply only from a Bridge session and forwards it through
            /// BridgeManager.RequestToPublisher. From any other session the reply is BridgeNotFound
            /// with the client's user ID.
            /// </summary>
            public Task<IExtensible> processResponseConversationInfoCallback(ResponseConversationInfo message,
                CallbackArgs args)
            {
                //--Check chat enabled
                if (!ChatAllowed) return Task.FromResult<IExtensible>(Acknowledges.ChatIsDisabled);

                var client = args.Client;
                if (!IsRequestValid(args, message, out var r)) return Task.FromResult(r);

                //--It can be an answer from bridge
                if (client.Session?.ClientType == ClientTypes.Bridge)
                {
                    return BridgeManager.RequestToPublisher(client, message);
                }

                return Task.FromResult<IExtensible>(Acknowledges.BridgeNotFound(client.UserID));
            }

            public Task<IExtensible> processRequestWhisperMessageCallback(RequestWhisperMessage message, CallbackArgs args)
            {
                //--Check chat enabled
                if (!ChatAllowed) return Task.FromResult<IExtensible>(Acknowledges.ChatIsDisabled);

                var client = args.Client;
                if (!IsRequestValid(args, message, out var r)) return Task.FromResult(r);

                // The whisper itself is handled by processWhisperMessage, which gets the client
                // and the cancellation token.
                return processWhisperMessage(message, client, args.CancellationToken);
            }

            #endregion

            /// <summary>
            /// Always answers InvalidOperation, without checking rights or reading the message.
            /// </summary>
            public Task<IExtensible> processRequestOneTimeLoginCallback(RequestOneTimeLogin message, CallbackArgs args)
            {
                return Task.FromResult<IExtensible>(Acknowledges.InvalidOperation("One time login generation disabled"));                
            }

            /// <summary>
            /// Marks the caller's own extension for a welcome e-mail and saves it. A null UserID is
            /// refused after the rights check.
            /// </summary>
            public Task<IExtensible> processRequestWelcomeEmailCallback(RequestWelcomeEmail msg, CallbackArgs args)
            {
                var client = args.Client;
                //-- check client rights
                if (!IsRequestValid(args, msg, out var r)) return Task.FromResult(r);

                if (client.UserID == null)
                    return Task.FromResult<IExtensible>(Acknowledges.OperationFailed());

                // ack starts as success and is replaced inside the callback or in the catch block,
                // so it holds the outcome of the step that ran last.
                var ack = Acknowledges.Success("Request to send welcome e-mail is successfully made");
                try
                {
                    ObjectModel.InvokeOnDNType<Extension>(client.UserID, (ext) =>
                    {
                        if (ext != null)
                        {
                            // An extension without an e-mail address cannot get the mail, so
                            // nothing is changed and ExtensionEmailRequired is returned.
                            if (string.IsNullOrEmpty(ext.EmailAddress))
                            {
                                ack = Acknowledges.ExtensionEmailRequired;
                                return;
                            }

                            // The extension is saved only when SetRequiredWelcomeEmail returns
                            // true. If it returns false, nothing is written.
                            if (ExtensionUtils.ExtensionExtensions.SetRequiredWelcomeEmail(ext))
                                ext.Save();
                        }
                        else
                        {
                            ack = Acknowledges.ExtensionNotFound(client.UserID);
                        }
                    });
                }
                catch (Exception ex)
                {
                    Log.LogException(ex);
                    ack = Acknowledges.ExceptionOccured(ex);
                }

                return Task.FromResult<IExtensible>(ack);
            }

            /// <summary>
            /// Login and logout run without IsRequestValid. Login needs the client to be an
            /// AbstractClient and the transport to be a RequestContext, and either cast throws if
            /// the runtime type is different.
            /// </summary>
            public Task<IExtensible> processLoginCallback(Login msg, CallbackArgs args)
            {
                //-- Setup client session for this object
                return Task.FromResult(ClientManager.ProcessLogin(msg, (AbstractClient)args.Client, (RequestContext)args.Transport, false));
            }

            /// <summary>
            /// Logout ends the session for whichever client sent it, and the result from
            /// ProcessLogout is returned as it is.
            /// </summary>
            public Task<IExtensible> processLogoutCallback(Logout msg, CallbackArgs args)
            {
                //-- End client session for this object
                return Task.FromResult<IExtensible>(ClientManager.ProcessLogout(args.Client));
            }

            /// <summary>
            /// The CRM processor factory is passed through to ProcessRequestMyInfo together with
            /// the message and the client.
            /// </summary>
            public Task<IExtensible> processRequestMyInfoCallback(RequestMyInfo msg, CallbackArgs args, ICrmProcessorFactory crmProcessorFactory)
            {
                //-- check client rights
                if (!IsRequestValid(args, msg, out var r)) return Task.FromResult(r);

                return Task.FromResult<IExtensible>(ClientManager.ProcessRequestMyInfo(msg, args.Client, crmProcessorFactory));
            }

            /// <summary>
            /// Status changes are checked for rights and then handed to ProcessRequestChangeStatus
            /// with the sending client.
            /// </summary>
            public Task<IExtensible> processRequestChangeStatusCallback(RequestChangeStatus msg, CallbackArgs args)
            {
                //-- check client rights
                if (!IsRequestValid(args, msg, out var r)) return Task.FromResult(r);

                return Task.FromResult<IExtensible>(ClientManager.ProcessRequestChangeStatus(msg, args.Client));
            }

            public Task<IExtensible> processRequestLookupContactCallback(RequestLookupContact msg, CallbackArgs args)
            {
                //-- check client rights
                if (!IsRequestValid(args, msg, out var r)) return Task.FromResult(r);

                return Task.FromResult<IExtensible>(ClientManager.ProcessLookupContact(msg, args.Client));
            }

            /// <summary>
            /// The newer lookup request follows the same path as the older one, but through
            /// ProcessLookupContactNew.
            /// </summary>
            public Task<IExtensible> processRequestLookupContactNewCallback(RequestLookupContactNew msg, CallbackArgs args)
            {
                //-- check client rights
                if (!IsRequestValid(args, msg, out var r)) return Task.FromResult(r);

                return Task.FromResult<IExtensible>(ClientManager.ProcessLookupContactNew(msg, args.Client));
            }

            public Task<IExtensible> processRequestContactsByRefCallback(RequestContactsByRef msg, CallbackArgs args)
            {
                //-- check client rights
                if (!IsRequestValid(args, msg, out var r)) return Task.FromResult(r);

                // Unlike the other lookups, ProcessContactsByRef gets only the message and not the
                // client.
                return Task.FromResult<IExtensible>(ClientManager.ProcessContactsByRef(msg));
            }
        }
    }
}
