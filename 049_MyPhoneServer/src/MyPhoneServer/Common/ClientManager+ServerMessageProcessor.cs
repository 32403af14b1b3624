/*
 * Answers client requests on the server side. Each public handler first runs IsRequestValid,
 * returns its acknowledgement on failure and otherwise hands the message to a processing routine,
 * wrapping synchronous results in completed tasks. Chat handlers check ChatAllowed before anything
 * else. Queue-call handlers narrow the searched queues to those the caller manages when
 * HideQueueCalls is set. Bridge notifications are forwarded only for bridge sessions. The
 * monitoring handlers compare the caller's cached DN with the target DN, and an approved call
 * report records the caller's session in ActiveConnection2Session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MyPhone.Notifications;
using MyPhoneServer.Bridges;
using ProtoBuf;
using SOLLAVEX.Configuration;
using _BRIVOLIA.Filesystem;
using _BRIVOLIA.QualityMonitor;
using Graph.Access;
using Graph.Access.Configuration;
using Integration.Crm;
using Integration.Crm.Storing;
using LoggerNet;

namespace MyPhoneServer.Common
{
	static partial class ClientManager
	{
		internal partial class ServerMessageProcessor : MyPhone.Notifications.ServerMessageProcessor<CallbackArgs>
		{
			/// <summary>
			/// Validates the request, then passes the phone system and the storage factory
			/// unchanged to ProcessRequestGetFile, which does the actual file lookup.
			/// </summary>
			public Task<IExtensible> processRequestGetFileCallback(RequestGetFile msg, CallbackArgs args, IPhoneSystem phoneSystem,
				Func<RemoteStorageSubsystem, IRemoteStorageService> remoteStorageServiceFactory)
			{
				IClient client = args.Client;

				// On failure IsRequestValid supplies the acknowledgement through ack, and it is
				// sent back as the whole response.
				if (!IsRequestValid(args, msg, out var ack))
				{
					return Task.FromResult(ack);
				}

				return ProcessRequestGetFile(msg, client, phoneSystem, remoteStorageServiceFactory);
			}

			public Task<IExtensible> processRequestCallHistoryCallback(RequestCallHistory msg, CallbackArgs args)
			{
				IClient client = args.Client;

				if (!IsRequestValid(args, msg, out var ack))
				{
					return Task.FromResult(ack);
				}

				// The request's cancellation token goes to the history query so an abandoned
				// request can stop the database work.
				return ProcessCallHistory(msg, client, args.CancellationToken);
			}

			public Task<IExtensible> processRequestCallHistoryCountCallback(RequestCallHistoryCount msg, CallbackArgs args)
			{
				IClient client = args.Client;

				if (!IsRequestValid(args, msg, out var ack))
				{
					return Task.FromResult(ack);
				}

				return ProcessCallHistoryCount(msg, client, args.CancellationToken);
			}

			/// <summary>
			/// Returns one page of queue calls, chosen by offset and limit, from the queues the
			/// caller may see.
			/// </summary>
			public async Task<IExtensible> processRequestQueueCallsCallback(RequestQueueCalls msg, CallbackArgs args)
			{
				IClient client = args.Client;

				if (!IsRequestValid(args, msg, out var ack))
				{
					return ack;
				}

				// if HideQueueCalls param is set and "managers" role is missing,
				// show only the queues we manage #3012
				var searchInQueues = allQueues.GetAllQueues(client.DNHash);

				if (HideQueueCalls && !RoleAtLeast(client.DNHash, "managers"))
				{
					searchInQueues = allQueues.GetQueuesWhereIamManager(client.DNHash);
					// A caller who manages no queue gets NoPermission instead of an empty page, so
					// the client can tell refusal apart from no data.
					if (searchInQueues.Length == 0)
					{
						return Acknowledges.NoPermission();
					}
				}
			
				// query the database
				try
				{
					ResponseQueueCalls rez = new ResponseQueueCalls();
					// The query appends rows straight into rez.Records, so the response object is
					// filled in place and returned as is.
					await DBUtils.GetQueueCalls(client, msg.RecordOffset, msg.RecordLimit, searchInQueues, msg.TimeStart, msg.Search, rez.Records,
						args.CancellationToken);
					
					foreach (var record in rez.Records)
					{
						// Each row is marked with whether the caller manages its queue. A queue
						// number that no longer resolves to a Queue yields q == null and so
						// IsManager is false.
						ObjectModel.InvokeOnDNType(record.QueueNumber, (Queue q) => record.IsManager = q != null && allQueues.IsManagerOf(q, client.DNHash));
					}
					
					return rez;
				}
				catch (Exception ex)
				{
					// Any failure, including one raised inside the per-row manager check, is
					// logged and turned into an ExceptionOccured acknowledgement rather than being
					// thrown to the caller.
					Log.LogException(ex, "processRequestQueueCallsCallback");
					return Acknowledges.ExceptionOccured(ex);
				}
			}
		
			public async Task<IExtensible> processRequestQueueCallsCountCallback(RequestQueueCallsCount msg, CallbackArgs args)
			{
				var client = args.Client;

				if (!IsRequestValid(args, msg, out var ack))
				{
					return ack;
				}

				// if HideQueueCalls param is set and "managers" role is missing,
				// show only the queues we manage #3012
				var searchInQueues = allQueues.GetAllQueues(client.DNHash);

				// Same narrowing as the page request, so the count and the pages always cover the
				// same set of queues.
				if (HideQueueCalls && !RoleAtLeast(client.DNHash, "managers"))
				{
					searchInQueues = allQueues.GetQueuesWhereIamManager(client.DNHash);
					if (searchInQueues.Length == 0)
					{
						return Acknowledges.NoPermission();
					}
				}
				
				// query the database
				try
				{
					var cnt = await DBUtils.GetQueueCallsCount(searchInQueues, msg.TimeStart, msg.Search, args.CancellationToken);
					// A null count from the database becomes 0, and the count is sent in
					// ResponseCallHistoryCount.
					return new ResponseCallHistoryCount { Count = cnt != null ? Convert.ToInt32(cnt) : 0 };
				}
				catch (Exception ex)
				{
					Log.LogException(ex, "processRequestQueueCallsCountCallback");
					return Acknowledges.ExceptionOccured(ex);
				}
			}

			public async Task<IExtensible> processRequestSetQueueCallDataCallback(RequestSetQueueCallData msg, CallbackArgs args)
			{
				// The queue number is checked before IsRequestValid, so a blank number yields
				// QueueNumberRequired even when the request would also fail validation.
				if (string.IsNullOrWhiteSpace(msg.QueueNumber))
				{
					return Acknowledges.QueueNumberRequired;
				}

				IClient client = args.Client;

				if (!IsRequestValid(args, msg, out var ack))
				{
					return ack;
				}

				if (!msg.Id.HasValue) return Acknowledges.InvalidValue(nameof(msg.Id));

				// The lambda returns null to allow the update and an acknowledgement to refuse it.
				// A refusal is sent back before the database is touched.
				ResponseAcknowledge? result = ObjectModel.InvokeOnDNType(msg.QueueNumber, (Queue? q) =>
				{
					try
					{
						// Any caller with access to the queue may change DealStatus. A null
						// IsVisible or true is allowed for everyone, but hiding a call (false)
						// needs a manager. For example, a non-manager sending IsVisible=false gets
						// NoPermission, while IsVisible=true passes.
						if (q == null || !allQueues.HasAccess(q, client.DNHash)) return Acknowledges.NoPermission();
						if (!allQueues.IsManagerOf(q, client.DNHash))
						{
							if (msg.IsVisible != null)
							{
								if (!msg.IsVisible.Value) return Acknowledges.NoPermission();
							}
						}
						return null;
					}
					catch (Exception ex)
					{
						Log.LogException(ex, "processRequestSetQueueCallDataCallback");
						return Acknowledges.ExceptionOccured(ex);
					}
				});

				if (result != null) return result;

				// The write runs outside the try block above, so a database failure here is not
				// turned into an ExceptionOccured acknowledgement by this method.
				await DBUtils.SetQueueCallData(msg.Id.Value, msg.QueueNumber, msg.DealStatus, msg.IsVisible, args.CancellationToken);
				return Acknowledges.Success();
			}

			public async Task<IExtensible> processRequestSetQueueCallDataBulkCallback(RequestSetQueueCallDataBulk msg, CallbackArgs args)
			{
				// A null or empty queue list is refused before validation, in the same way as the
				// single-queue variant.
				if (msg.QueueNumbers == null || msg.QueueNumbers.Count == 0)
				{
					return Acknowledges.QueueNumberRequired;
				}

				IClient client = args.Client;

				if (!IsRequestValid(args, msg, out var ack))
				{
					return ack;
				}

				try
				{
					// Every queue is checked before any write, and the first refused queue aborts
					// the whole batch with its number in the message. No partial update is made.
					foreach (string qNumber in msg.QueueNumbers)
					{
						// Since && binds tighter than ||, refusal means the queue is unknown, or
						// access is missing, or the call is being hidden by a non-manager. A null
						// IsVisible counts as true, meaning no hiding.
						if (
							ObjectModel.InvokeOnDNType(qNumber,
								(Queue? q) => q == null || !allQueues.HasAccess(q, client.DNHash)
								              || !(msg.IsVisible ?? true)
								              && !allQueues.IsManagerOf(q, client.DNHash)))
						{
							return Acknowledges.NoPermission("Access Denied: you are not a manager of queue " + qNumber);
						}
					}

					// Null ids are dropped rather than rejected, so an IdList of {1, null, 3}
					// sends [1, 3]. Ids and queue numbers go to the database as two separate
					// arrays.
					await DBUtils.SetQueueCallDataBulk(msg.IdList.Where(x => x.HasValue).Cast<int>().ToArray(), msg.QueueNumbers.ToArray(),
						msg.DealStatus, msg.IsVisible,
						args.CancellationToken);
					
					return Acknowledges.Success();
				}
				catch (Exception ex)
				{
					Log.LogException(ex, "processRequestSetQueueCallDataBulkCallback");
					return Acknowledges.ExceptionOccured(ex);
				}
			}

			public Task<IExtensible> processRequestUpdateFwdProfileCallback(RequestUpdateFwdProfile msg, CallbackArgs args)
			{
				IClient client = args.Client;

				if (!IsRequestValid(args, msg, out var ack))
				{
					return Task.FromResult(ack);
				}

				// ProcessUpdateFwdProfiles runs synchronously, so its result is wrapped in a
				// completed task.
				return Task.FromResult<IExtensible>(ProcessUpdateFwdProfiles(msg, client));
			}

			public Task<IExtensible> processRequestGetExtensionsCallback(RequestGetExtensions msg, CallbackArgs args)
			{
				if (!IsRequestValid(args, msg, out var ack))
				{
					return Task.FromResult(ack);
				}

				// Even a valid request is answered with NoSuchRequest; nothing is looked up.
				return Task.FromResult<IExtensible>(Acknowledges.NoSuchRequest);
			}

			public Task<IExtensible> processRequestSendChatMessageCallback(RequestSendChatMessage msg, CallbackArgs args)
			{
				// ChatAllowed is checked first, so with chat disabled every chat request gets
				// ChatIsDisabled whether or not it is valid.
				if (!ChatAllowed)
					return Task.FromResult<IExtensible>(Acknowledges.ChatIsDisabled);
				IClient client = args.Client;

				if (!IsRequestValid(args, msg, out var ack))
				{
					return Task.FromResult(ack);
				}

				return processSendChatMessage(msg, client, args.CancellationToken);
			}

			public Task<IExtensible> processRequestUpdateConversationCallback(RequestUpdateConversation message, CallbackArgs args,
				ICrmProcessorFactory processorFactory)
			{
				if (!ChatAllowed)
					return Task.FromResult<IExtensible>(Acknowledges.ChatIsDisabled);
				IClient client = args.Client;

				if (!IsRequestValid(args, message, out var ack))
				{
					return Task.FromResult(ack);
				}

				return UpdateConversation(message, client, processorFactory, args.CancellationToken);
			}

			public Task<IExtensible> processRequestTransferChatToCallback(RequestTransferChatTo message, CallbackArgs args)
			{
				if (!ChatAllowed)
					return Task.FromResult<IExtensible>(Acknowledges.ChatIsDisabled);
				IClient client = args.Client;

				if (!IsRequestValid(args, message, out var ack))
				{
					return Task.FromResult(ack);
				}

				return TransferChatTo(message, client, args.CancellationToken);
			}

			public Task<IExtensible> processNotificationChatTransferredCallback(NotificationChatTransferred message, CallbackArgs args)
			{
				if (!ChatAllowed)
					return Task.FromResult<IExtensible>(Acknowledges.ChatIsDisabled);
				IClient client = args.Client;

				if (!IsRequestValid(args, message, out var ack))
				{
					return Task.FromResult(ack);
				}

				// Only a bridge session may send this notification on. It is passed to the
				// publisher side, and any other client gets BridgeNotFound naming its user id.
				if (client.Session?.ClientType == ClientTypes.Bridge)
				{
					return BridgeManager.RequestToPublisher(client, message);
				}

				return Task.FromResult<IExtensible>(Acknowledges.BridgeNotFound(client.UserID));
			}

			public Task<IExtensible> processRequestAgentTakesOverChatCallback(RequestAgentTakesOverChat message, CallbackArgs args)
			{
				if (!ChatAllowed)
					return Task.FromResult<IExtensible>(Acknowledges.ChatIsDisabled);
				IClient client = args.Client;

				if (!IsRequestValid(args, message, out var ack))
				{
					return Task.FromResult(ack);
				}

				return AgentTakesOverChat(message, client, args.CancellationToken);
			}

			public Task<IExtensible> processRequestSendChatFileCallback(RequestSendChatFile message, CallbackArgs args)
			{
				if (!ChatAllowed)
					return Task.FromResult<IExtensible>(Acknowledges.ChatIsDisabled);

				if (!IsRequestValid(args, message, out var ack))
				{
					return Task.FromResult(ack);
				}

				return ChatFilesManager.ProcessSendChaFile(message, args.Client, args.CancellationToken);
			}

			public Task<IExtensible> processNotificationChatFileProgressCallback(NotificationChatFileProgress message, CallbackArgs args)
			{
				// Unlike the chat handlers around it, this notification is not gated by
				// ChatAllowed.
				IClient client = args.Client;

				if (!IsRequestValid(args, message, out var ack))
				{
					return Task.FromResult(ack);
				}

				if (client.Session?.ClientType == ClientTypes.Bridge)
				{
					return BridgeManager.RequestToPublisher(client, message);
				}

				return Task.FromResult<IExtensible>(Acknowledges.BridgeNotFound(client.UserID));
			}

			public Task<IExtensible> processRequestGetMyMessagesCallback(RequestGetMyMessages msg, CallbackArgs args)
			{
				if (!ChatAllowed)
					return Task.FromResult<IExtensible>(Acknowledges.ChatIsDisabled);
				IClient client = args.Client;

				if (!IsRequestValid(args, msg, out var ack))
				{
					return Task.FromResult(ack);
				}

				return ProcessGetMyChat(msg, client, args.CancellationToken);
			}

			public Task<IExtensible> processRequestGetMyLastMessagesCallback(RequestGetMyLastMessages message, CallbackArgs args)
			{
				if (!ChatAllowed)
					return Task.FromResult<IExtensible>(Acknowledges.ChatIsDisabled);
				IClient client = args.Client;

				if (!IsRequestValid(args, message, out var ack))
				{
					return Task.FromResult(ack);
				}

				return ProcessGetMyLastMessages(message, client, args.CancellationToken);
			}

			public Task<IExtensible> processRequestSetChatReceivedCallback(RequestSetChatReceived msg, CallbackArgs args)
			{
				if (!ChatAllowed)
					return Task.FromResult<IExtensible>(Acknowledges.ChatIsDisabled);
				IClient client = args.Client;

				if (!IsRequestValid(args, msg, out var ack))
				{
					return Task.FromResult(ack);
				}

				// The received-state update and its response come from ChatMessageNotifications.
				return ChatMessageNotifications.ProcessSetChatReceived(msg, client);
			}

			public Task<IExtensible> processRequestPutFileCallback(RequestPutFile msg, CallbackArgs args)
			{
				IClient client = args.Client;

				if (!IsRequestValid(args, msg, out var ack))
				{
					return Task.FromResult(ack);
				}

				return Task.FromResult<IExtensible>(ProcessPutFile(msg, client));
			}

			public Task<IExtensible> processRequestUpdateContactCallback(RequestUpdateContact msg, CallbackArgs args,
				ICrmProcessorFactory crmProcessorFactory,
				IGraphServiceClientFactory graphServiceClientFactory, IPhoneSystem ps, IMicrosoft365ConfigurationRepository configurationRepository)
			{
				IClient client = args.Client;

				if (!IsRequestValid(args, msg, out var ack))
				{
					return Task.FromResult(ack);
				}

				return ProcessUpdateContact(msg, client, crmProcessorFactory, graphServiceClientFactory, ps, configurationRepository,
					args.CancellationToken);
			}

			public Task<IExtensible> processRequestCallReport(ICallMonitor callMonitor, RequestCallReport msg, CallbackArgs args)
			{
				if (!IsRequestValid(args, msg, out var ack))
				{
					return Task.FromResult(ack);
				}

				// The call monitor decides, from the user id, whether this user may get a report
				// for the connection.
				if (callMonitor.RequestReportForActiveConnection(msg.ActiveConnection.Value, args.Client.UserID))
				{
					// When the report is granted, the connection is mapped to the session that
					// asked, or to an empty string when the client has no session; a later request
					// for the same connection overwrites the entry.
					ActiveConnection2Session[msg.ActiveConnection.Value] = args.Client.Session?.SessionID ?? "";
					return Task.FromResult<IExtensible>(Acknowledges.Success());
				}

				return Task.FromResult<IExtensible>(Acknowledges.NoPermission(args.Client.UserID + " has no right to request call report"));
			}

			public Task<IExtensible> processRequestMonitor(ICallMonitor callMonitor, IPhoneSystem ps, RequestMonitor msg, CallbackArgs args)
			{
				if (!IsRequestValid(args, msg, out var ack) || args.Client.UserID == null)
				{
					return Task.FromResult(ack);
				}

				// The caller's DN comes from the object cache by DNHash, while the target is
				// looked up by number and disposed when the method returns.
				DN? monitoringDN = ObjectModel.GetCachedObject<DN, DNObject>(Entity<DN, DNObject>.EntityType,
					args.Client.DNHash);

				using DN? targetDN = ps.GetDNByNumber(msg.DN);

				// Monitoring is allowed when the caller targets its own number or
				// CallMonitor.CanMonitorUser permits the pair. A missing DN on either side
				// refuses.
				if (monitoringDN != null && targetDN != null && (monitoringDN.Number == msg.DN || CallMonitor.CanMonitorUser(monitoringDN, targetDN)))
				{
					// Days drives both arguments: Days=7 gives true and a 7-day span, while Days=0
					// gives false and a zero span.
					callMonitor.MonitorDNs(new[] { msg.DN }, msg.Days > 0, TimeSpan.FromDays(msg.Days ?? 0));
					return Task.FromResult<IExtensible>(Acknowledges.Success());
				}

				return Task.FromResult<IExtensible>(Acknowledges.NoPermission(args.Client.UserID + " has no right to request monitoring"));
			}

			public Task<IExtensible> processRequestRights(IPhoneSystem ps, RequestRights msg, CallbackArgs args)
			{
				if (!IsRequestValid(args, msg, out var ack) || args.Client.UserID == null)
				{
					return Task.FromResult(ack);
				}

				DN? monitoringDN = ObjectModel.GetCachedObject<DN, DNObject>(Entity<DN, DNObject>.EntityType, args.Client.DNHash);

				using DN? targetDN = ps.GetDNByNumber(msg.DN);
				ResponseRights response = new ResponseRights();
				// Uses the same rule as the monitoring request but only reports the result.
				// Monitor stays at its default when the rule fails.
				if (monitoringDN != null && targetDN != null && (monitoringDN.Number == msg.DN || CallMonitor.CanMonitorUser(monitoringDN, targetDN)))
				{
					response.Monitor = true;
				}

				return Task.FromResult<IExtensible>(response);
			}

			/// <summary>
			/// Decides whether a DN may edit a phone-book entry, based on who the entry belongs to.
			/// </summary>
			private static bool AllowedToChangeContact(DN dn, PhoneBookEntry contact)
			{
				DN? contactBelongsTo = contact.GetDN();

				if (contactBelongsTo == null)
				{
					// An entry with no owning DN is treated as company-wide. In single-group mode
					// it can never be changed. Otherwise one of the caller's group memberships
					// must grant allowToManageCompanyBook, and a missing value counts as false.
					return IsSingleGroupMode ? false : dn.GroupMembership.Any(x => x.CumulativeRights.allowToManageCompanyBook.GetValueOrDefault());
				}

				// An owned entry can be changed by its owner, or when one of the caller's groups
				// has the owner's ID.
				return dn.ID == contactBelongsTo.ID || dn.Groups.Any(x => x.ID == contactBelongsTo.ID);
			}
		}
	}
}
