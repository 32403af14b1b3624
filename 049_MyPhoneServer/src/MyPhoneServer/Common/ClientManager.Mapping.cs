/*
 * Works out which users can send and receive SMS through which external line numbers, and answers
 * per-session request checks, logout, forwarding-profile updates, call-history queries and contact
 * lookups. BuildNewMapping wakes a single background loop that rebuilds the user-to-provider
 * mapping off the request path. The rebuilt dictionaries are swapped in under _mappingSyncRoot,
 * and the logged-in clients whose provider set changed are told. GetProvidersFor and
 * GetProviderForExternalNumber read those dictionaries under the same lock, so readers never see
 * one dictionary replaced without the other. IsRequestValid acts as the gate that decides, by
 * session state and client type, which request kinds a session may send.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.Filesystem;
using _BRIVOLIA.Mail;
using _BRIVOLIA.QualityMonitor;
using _BRIVOLIA.Recordings;
using GenericUtilsNet;
using Integration.Crm.Engine;
using LoggerNet;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Kiota.Abstractions;
using MyPhone.Notifications;
using ProtoBuf;
using ProviderInfo = MyPhone.Notifications.ProviderInfo;
using Group = SOLLAVEX.Configuration.Group;

namespace MyPhoneServer.Common
{
	/// <summary>
	/// External numbers for Chat
	/// </summary>
	internal static partial class ClientManager
	{
		internal static bool RoleAtLeast(int dnId, string minimalRole)
		{
			// Group entries whose number starts with "FGRP" are skipped, and duplicate role names
			// are collapsed. The user qualifies if any remaining role's index is greater than or
			// equal to the index of minimalRole. An unknown dnId yields false.
			int userRoleIndex = ExtensionUtils.GroupHelper.RoleIndex(minimalRole);
			var ext = GetMyExtensionInfo(dnId);
			if (ext != null)
			{
				foreach (var roleName in ext.MyGroups.Items.Where(x => !x.Number.StartsWith("FGRP", StringComparison.Ordinal)).Select(x => x.RoleName).ToHashSet())
				{
					if (ExtensionUtils.GroupHelper.RoleIndex(roleName) >= userRoleIndex)
					{
						return true;
					}
				}
			}
			return false;
		}

		internal static ResponseAvailableProviders GetProvidersFor(string dn)
		{
			var availableProviders = new ResponseAvailableProviders();
			HashSet<string> encodedProviders = new();
			lock (_mappingSyncRoot)
			{
				// A DN with no entry gets an empty set, so the response has no providers rather
				// than failing. Each encoded key is resolved through _providers inside the same
				// lock, so both dictionaries come from the same rebuild.
				encodedProviders.UnionWith(_dnToProviders.TryGetValue(dn, out var providers) ? providers : new HashSet<string>());
				if (encodedProviders.Count > 0)
				{
					availableProviders.Providers.AddRange(encodedProviders.Select(x => _providers[x]));
				}
			}
			// The check keeps string.Join from running when debug logging is off.
			if (Log.IsEnabled(LogLevel.Debug))
			{
				Log.LogDebug("AvailableProviders: DN {Number} has {Data}", dn, string.Join(',', availableProviders.Providers.Select(x => x.EncodedProvider)));
			}
			return availableProviders;
		}

		internal static ProviderInfo GetProviderForExternalNumber(string number)
		{
			lock (_mappingSyncRoot)
			{
				// The key is the encoded provider string (number plus "." plus provider type), not
				// the bare number.
				if (_providers.TryGetValue(number, out var provider))
				{
					return provider;
				}
			}
			return null;
		}

		internal static void BuildNewMapping()
		{
			// Only the first call starts the loop. Every call, including the first, sets the event
			// so the loop rebuilds at least once more. Clearing _dnMappingRun lets the loop exit,
			// and the check after the wait stops a rebuild that was signalled during shutdown.
			if (_dnMappingBuilder == null)
			{
				_dnMappingBuilder = Task.Run(async () =>
				{
					while (_dnMappingRun)
					{
						await _dnMappingEvent.WaitAsync();
						if (_dnMappingRun)
						{
							BuildDNToProvidersMapping();
						}
					}
				});
			}
			_dnMappingEvent.Set();
		}

		private static void BuildDNToProvidersMapping()
		{
			Dictionary<string, HashSet<string>> tempMapping = new();
			var tempProviders = new Dictionary<string, ProviderInfo>();
			// When chat is not allowed, both temp dictionaries stay empty. The swap below then
			// clears every mapping and sends each affected client an empty provider list.
			if (ChatAllowed)
			{
				// Collect all queues to which SMS is going to be sent to
				using (var externalLines = PhoneSystem.Root.GetExternalLines().GetDisposer(x => (x.GetPropertyValue("MESSAGING_ENABLED") ?? "0") == "1"))
				{
					foreach (var extLine in externalLines)
					{
						var providerType = extLine.GetPropertyValue("MESSAGING_PROVIDER_TYPE")?.ToLowerInvariant();
						// Lines without a provider type, and WhatsApp or Facebook lines, produce
						// no SMS providers.
						if (string.IsNullOrEmpty(providerType) || providerType is "whatsapp" or "facebook")
							continue;
						foreach (var rule in extLine.RoutingRules.Where(x => x.Conditions.Condition.Type != RuleConditionType.SMS))
						{
							var targets = new HashSet<DN>();
							var out_of_off_dest = rule.ForwardDestinations.OutOfOfficeHoursDestination;
							var dn = out_of_off_dest.Internal;
							// The out-of-office and office-hours destinations are both collected,
							// but only when they point at an extension, queue, ring group, group
							// or IVR. Other destination kinds are ignored.
							if (out_of_off_dest.To != DestinationType.NO_DESTINATION && dn is Extension or Queue or RingGroup or Group or IVR)
							{
								targets.Add(dn);
							}

							out_of_off_dest = rule.ForwardDestinations.OfficeHoursDestination;
							dn = out_of_off_dest.Internal;
							if (out_of_off_dest.To != DestinationType.NO_DESTINATION && dn is Extension or Queue or RingGroup or Group or IVR)
							{
								targets.Add(dn);
							}
							HashSet<string> eps = new HashSet<string>();
							// When the rule carries its own number, only that number is published.
							// Otherwise every distinct DID on the line is published. For example,
							// DID "200" on a line of type "abc" gives the key "200.abc".
							if (!string.IsNullOrEmpty(rule.Data))
							{
								string did = rule.Data;

								var pi = new ProviderInfo() { ExternalNumber = did, UsePhoneNumbers = true, EncodedProvider = did + "." + providerType, Type = "sms", InstanceName = extLine.Gateway.Name };
								var encoded = did + "." + providerType;
								tempProviders.TryAdd(encoded, pi);
								eps.Add(encoded);
							}
							else
							{
								foreach (var site in new HashSet<string>(extLine.DIDNumbers.Split(',', StringSplitOptions.RemoveEmptyEntries)))
								{
									var did = site;
									var pi = new ProviderInfo() { ExternalNumber = did, UsePhoneNumbers = true, EncodedProvider = did + "." + providerType, Type = "sms", InstanceName = extLine.Gateway.Name };
									var encoded = did + "." + providerType;
									tempProviders.TryAdd(encoded, pi);
									eps.Add(encoded);
								}
							}

							var dest = new HashSet<string>();
							foreach (var dn2 in targets)
							{
								var dn3 = dn2;
								// An IVR is replaced by the DN named in its FORWARD_SMS_TO
								// property. It is skipped when that property is empty or names no
								// DN. If the replacement is itself an IVR, it matches none of the
								// branches below and adds nothing.
								if (dn3 is IVR)
								{
									// get forward destination
									var dnNum = dn2.GetPropertyValue("FORWARD_SMS_TO");
									if (string.IsNullOrEmpty(dnNum))
									{
										continue;
									}
									dn3 = PhoneSystem.Root.GetDNByNumber(dnNum);
									if (dn3 is null)
									{
										// IVR must point to extension number, but it is not
										continue;
									}
								}
								// Each target is expanded to extension numbers: an extension gives
								// itself, a ring group its members, a group its group members, and
								// a queue its agents.
								if (dn3 is Extension)
								{
									dest.Add(dn3.Number);
								}
								else
								{
									if (dn3 is RingGroup rg)
									{
										dest.UnionWith(rg.Members.Select(x => x.Number));
									}
									else
									{
										if (dn3 is Group gr)
										{
											dest.UnionWith(gr.GroupMembers.Select(x => x.DNRef.Number));
										}
										else
										{
											if (dn3 is Queue qu)
											{
												dest.UnionWith(qu.QueueAgentsSet.Select(x => x.DNRef.Number));
											}
										}
									}
								}
							}

							// A user reached through several rules or lines accumulates the union
							// of all their provider keys.
							foreach (var ep in dest)
							{
								if (tempMapping.TryGetValue(ep, out var providers))
								{
									providers.UnionWith(eps);
								}
								else
								{
									tempMapping.Add(ep, new HashSet<string>(eps));
								}
							}
						}
					}
				}
			}

			ResponseAvailableProviders emptyAvailableProviders = new ResponseAvailableProviders();
			// The empty response is serialized once, outside the lock, and shared by every removed
			// DN.
			var emptyAvailableProvidersBlob = serializer.Serialize(emptyAvailableProviders);
			lock (_mappingSyncRoot)
			{
				HashSet<string> reset = new HashSet<string>(_dnToProviders.Keys);
				HashSet<string> actual = new HashSet<string>(tempMapping.Keys);
				// removed holds DNs mapped before but not now. changed starts with the DNs that
				// are new. notexists holds DNs present in both, which are added to changed only
				// when their provider sets differ.
				IEnumerable<string> removed = reset.Except(actual);
				HashSet<string> changed = new HashSet<string>(actual.Except(reset));
				var notexists = actual.Except(changed);
				foreach (var dn in removed)
				{
					Log.LogDebug("DN {Number} has no providers anymore", dn);
					var clients = FindLoggedInClient(dn);
					if (clients.Length > 0)
					{
						clients.NotifyClientsAsync(emptyAvailableProviders, emptyAvailableProvidersBlob);
					}
				}

				foreach (var dn in notexists)
				{
					if (!tempMapping[dn].SetEquals(_dnToProviders[dn]))
					{
						changed.Add(dn);
					}
				}

				// The new dictionaries must be in place before the changed loop. GetProvidersFor
				// reads _dnToProviders, and the lock it takes is re-entered by this same thread.
				_providers = tempProviders;
				_dnToProviders = tempMapping;
				foreach (var dn in changed)
				{
					var clients = FindLoggedInClient(dn);
					if (clients.Length > 0)
					{
						var providers = GetProvidersFor(dn);
						var blob = serializer.Serialize(providers);
						clients.NotifyClientsAsync(providers, blob);
					}
				}
			}
		}

		private static bool IsRequestValid(CallbackArgs args, IExtensible request, out IExtensible response)
		{
			// NoPermission is the default answer for every false return, except the two LoginInfo
			// cases.
			response = Acknowledges.NoPermission();
			var sessionId = args.Client.Session?.SessionID;
			if (string.IsNullOrEmpty(sessionId)) return false;
			var clientType = args.Client.Session?.ClientType ?? ClientTypes.FullClient;
			if (!ConfigurationServerConnected)
			{
				response = new LoginInfo { IsAuthenticated = false, ValidationMessage = "Service temporarily unavailable" };
				return false;
			}

			try
			{
				// Login and Logout pass before authentication. The other requests need a
				// password-validated session, and a request made without one counts as a wrong
				// attempt for that client.
				if (request is Login or Logout) return true;
				if (args.Client.Session?.AuthPhase != LoginPhase.PwdValidated)
				{
					Log.LogError("SessionId: {SessionId} (IP: {Ip}): Request '{Name}' without logging in", sessionId, args.Client.Session?.UserHostAddress, request.GetType().Name);
					ProcessWrongAttempt(args.Client, args.Transport);
					response = new LoginInfo { IsAuthenticated = false, ValidationMessage = "Login is required" };
					return false;
				}

				if (request is RequestMyInfo)
				{
					return true;
				}
				response = Acknowledges.NoPermission();
				// The bridge gets an allow-list, and desktop and CRM clients get a deny-list.
				// Every other client type falls through: Anonymous sessions pass only for the chat
				// and WebRTC requests listed, the other logged-in clients (extensions) for all.
				switch (clientType)
				{
					// Web Meeting bridge
					case ClientTypes.WmBridge:
						return request is WmBridgeParameters
							or WebMeetingState
							or RequestPutWebMeetingReports2
							or RequestWebMeetingError
							or RequestRegisterWebRTCEndpoint
							or RequestWebRTCChangeSDPState
							or RequestChangeConference
							or ConferenceState
							or RequestUpdateMeetingDocuments
							or WmPollings
							or MeetingStateNotifications
							or RequestGetMeetingDetails
							or ResponseAudioTranscode;

					// Desktop
					case ClientTypes.FullClient:
					case ClientTypes.Crm:
						return request is not RequestPutWebMeetingReports
							and not RequestWebMeetingPrivateRoom
							and not RequestWebMeetingError
							and not RequestWmReinviteOrganizer
							and not ConferenceState and not RequestGetMeetingDetails;
				}

				// Web PBX
				return clientType != ClientTypes.Anonymous || request
					is RequestSendChatMessage
					or RequestGetMyMessages
					or RequestSetChatReceived
					or RequestSendChatMessageToConversation
					or ChatTyping
					or RequestGetMyLastMessages
					or RequestGetSystemParameters
					or RequestChatRating
					or RequestCloseConversation
					or RequestRegisterWebRTCEndpoint
					or RequestWebRTCChangeSDPState;
			}
			catch (Exception ex)
			{
				// On any exception the request is refused with the NoPermission response set
				// above.
				Log.LogException(ex, "IsRequestValid", 4921);
			}
			return false;
		}

		private static ResponseAcknowledge ProcessLogout(IClient client)
		{
			client.Disconnect();
			return Acknowledges.Success();
		}

		private static ResponseAcknowledge ProcessUpdateFwdProfiles(RequestUpdateFwdProfile request, IClient client)
		{
			// The whole update is rejected before any profile is touched if one message exceeds
			// 128 characters. Exactly 128 is accepted.
			if (request.Update.Items.Any(x => x.CustomMessage?.Length > 128))
			{
				return Acknowledges.InvalidValue(nameof(ForwardingProfile.CustomMessage), "CustomMessage is too long. Length of the message must not exceed 128 characters");
			}

			return ObjectModel.InvokeOnDNType<ResponseAcknowledge, Extension>(client.UserID, cxi =>
			{
				// Each item updates the extension's profile of its id (or name), and the custom message
				// goes with it; the exceptions item rebuilds the extension's forwarding rules.
				foreach (var x in request.Update.Items)
				{
					var dst = cxi.FwdProfiles.FirstOrDefault(p => p.ID == x.Id || p.Name == x.Name);
					if (dst != null)
					{
						if (x.CustomMessage != null)
							dst.CustomMessage = x.CustomMessage;
						x.Available?.UpdateFwdProfile(dst, cxi);
						x.Away?.UpdateFwdProfile(dst, cxi, RuleHoursType.OfficeHours);
					}
					x.Exceptions?.UpdateFwdProfile(cxi);
				}
				cxi.Save();
				return Acknowledges.Success();
			}) ?? Acknowledges.OperationFailed();
		}

		private static async Task<IExtensible> ProcessCallHistoryCount(RequestCallHistoryCount request, IClient client, CancellationToken cancellationToken)
		{
			// A client without a user ID gets OperationFailed before the database is queried.
			if (client.UserID is null)
			{
				return Acknowledges.OperationFailed();
			}
			try
			{
				var count = await DBUtils.GetCallHistoryCount(client.UserID, request, cancellationToken);
				// A long count is narrowed to int, for example 42L gives 42. A null count becomes
				// 0.
				return new ResponseCallHistoryCount { Count = count is long longCount ? (int)longCount : (int)(count ?? 0) };
			}
			catch (Exception ex)
			{
				Log.LogException(ex, nameof(ProcessCallHistoryCount), 5060);
				return Acknowledges.ExceptionOccured(ex, nameof(ProcessCallHistoryCount), 5061);
			}
		}

		private static async Task<IExtensible> ProcessCallHistory(RequestCallHistory request, IClient client, CancellationToken cancellationToken)
		{
			try
			{
				var resp = new ResponseCallHistory();
				await DBUtils.GetCallHistory(request, client, resp.Records, cancellationToken);
				return resp;
			}
			catch (Exception ex)
			{
				Log.LogException(ex, nameof(ProcessCallHistory), 5074);
				return Acknowledges.ExceptionOccured(ex, nameof(ProcessCallHistory), 5075);
			}
		}

		private static IExtensible ProcessLookupContactNew(RequestLookupContactNew request, IClient client)
		{
			Log.LogDebug("Lookup contact NEW: {Data}", request);
			try
			{
				// Both Sources and SearchByMask are required. Missing either returns
				// RequiredFieldIsEmpty before any lookup runs.
				if (request.Sources.Count == 0)
				{
					return Acknowledges.RequiredFieldIsEmpty("SourceMask must be specified", "SourceMask");
				}
				if (request.SearchByMask is null)
				{
					return Acknowledges.RequiredFieldIsEmpty("SearchByMask must be specified", nameof(request.SearchByMask));
				}
				var response = new ResponseLookup();
				var input = request.Input;
				HashSet<ContactSource?> sources = new HashSet<ContactSource?>();
				foreach (var x in request.Sources)
				{
					sources.Add(x);
				}

				var entries = LookupCollection.Lookup(input, sources, request.MustHaveMaskList.Cast<ContactFields>(), (ContactFields)request.SearchByMask,
														client.DNHash);
				// TotalCount is the size of the result before paging. A Count of 0 therefore
				// returns only the total, with no entries.
				response.TotalCount = entries.Count;
				if (request.Count is 0)
				{
					return response;
				}

				// A queue contact is marked available for transfer when at least one of its agents
				// is logged in. This is checked only when queues were among the requested sources.
				if (request.Sources.Contains(ContactSource.CS_Queue))
				{
					foreach (var c in entries.Where(x => (x.DnType & DnType.Queue) == DnType.Queue))
					{
						ObjectModel.InvokeOnDNType<bool?, Queue>(c.ExtensionNumber, q => c.AvailableForTransfer = q != null && q.QueueAgentsSet.Any(x => LoggedIn(x)));
					}
				}

				IOrderedEnumerable<Contact> resultList;
				// GroupBy uses its own comparer, which takes the sources and SortBy into account.
				// Otherwise contacts are sorted by name, case-insensitively, or by extension and
				// then number.
				if (request.GroupBy == true)
				{
					resultList = entries.OrderBy(x => x, new ContactGroupByComparer(request.Sources, request.SortBy));
				}
				else
				{
					switch (request.SortBy)
					{
						case SortContactsBy.FirstName:
							resultList = entries.OrderBy(x => x.DisplayFirstLast, StringComparer.OrdinalIgnoreCase);
							break;

						case SortContactsBy.LastName:
							resultList = entries.OrderBy(x => x.DisplayLastFirst, StringComparer.OrdinalIgnoreCase);
							break;

						default:
							resultList = entries.OrderBy(x => x.ExtensionNumber).ThenBy(x => x.Number);
							break;
					}
				}

				// Without Offset or Count, every sorted entry is returned.
				if (request.Offset is null && request.Count is null)
				{
					response.Entries.AddRange(resultList);
				}
				else
				{
					// Paging clamps a negative offset to 0 and returns nothing once the offset
					// reaches the entry count. For example, with 10 entries, Offset 8 and Count 5,
					// count becomes min(5, 10-8)=2, so the last two entries are returned. A
					// negative Count gives an empty page.
					int pos = Math.Max(0, Math.Max(0, request.Offset ?? 0));
					if (pos >= entries.Count)
					{
						return response;
					}
					int count = Math.Max(0, request.Count ?? entries.Count);
					count = Math.Min(count, entries.Count - pos);
					if (count <= 0)
					{
						return response;
					}

					response.Entries.AddRange(resultList.Skip(pos).Take(count));
				}
				Log.LogDebug("{Count} contacts are returned", response.Entries.Count);
				return response;
			}
			catch (Exception ex)
			{
				// Any failure is logged and returned as an exception acknowledgement instead of a
				// partial lookup.
				Log.LogException(ex, nameof(ProcessLookupContactNew), 5207);
				return Acknowledges.ExceptionOccured(ex, nameof(ProcessLookupContactNew), 5208);
			}
		}
	}
}
