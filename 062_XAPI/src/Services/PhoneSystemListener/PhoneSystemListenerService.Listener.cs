/*
 * Keeps live totals of outbound rules, extensions, trunks and system extensions, how many of each
 * are online, and a map of active calls. The constructor fills every store from a full read of the
 * phone system, computes the online counters from that data, and only then hooks Updated and
 * Deleted into the base listener. Each notification is routed by entity name through the handlers
 * table: index 0 runs for updates and index 1 for deletions. REGISTRATION events only change the
 * state of IDs already stored, while DN events add and remove IDs. Call changes come through a
 * call monitor that the constructor adds and Dispose removes.
 */
using SOLLAVEX.Configuration;
using ExtensionUtils;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using XAPI.Extensions;

namespace XAPI.Services.PhoneSystemListener
{
	public sealed class PhoneSystemListenerService : PsArgsEventListener
	{
		/// <summary>
		/// Maps an entity name to exactly two actions: index 0 runs on update and index 1 on
		/// delete.
		/// </summary>
		private readonly Dictionary<string, Action<NotificationEventArgs>[]> handlers;

		#region counters (general)
		public int OutboundRules => outboundrules.Count;
		public int Extensions => extensions.Count;
		public int Trunks => trunks.Count;
		public int SystemExtensions => systemExtensions.Count;
		#endregion

		#region counters (online)
		/// <summary>
		/// Maps an object ID to whether it counts as online; each Up counter must equal the number
		/// of true values in its store, which the DN helpers keep by changing the counter only when
		/// an entry is added, removed or flips.
		/// </summary>
		private readonly Dictionary<int, bool> extensions = new();
		private readonly Dictionary<int, bool> trunks = new();
		private readonly Dictionary<int, bool> systemExtensions = new();
		private readonly HashSet<int> outboundrules = new();

		private int extensionsUp;
		private int systemExtensionsUp;
		private int trunksUp;

		public int ExtensionsUp => extensionsUp;
		public int TrunksUp => trunksUp;
		public int SystemExtensionsUp => systemExtensionsUp;

		private static void DNRegistrationUpdated(
															int objID,
															bool isUpNow,
															Dictionary<int, bool> store,
															ref int upCounter)
		{
			// IDs missing from the store are ignored, so a registration event never adds an entry.
			// Stored false with isUpNow true raises the counter by 1; the same state arriving
			// twice changes nothing.
			if (store.TryGetValue(objID, out var oldState) && isUpNow != oldState)
			{
				upCounter += isUpNow ? 1 : -1;
				store[objID] = isUpNow;
			}
		}
		private static void DNUpdated(
												int objID,
												bool isUpNow,
												Dictionary<int, bool> store,
												ref int upCounter)
		{
			// A new ID is stored with its state and adds to the counter only when it is up; a
			// known ID goes through the flip logic, so it is never counted twice.
			if (!store.TryGetValue(objID, out var oldState))
			{
				store[objID] = oldState = isUpNow;
				if (oldState) upCounter++;
			}
			else
				DNRegistrationUpdated(objID, isUpNow, store, ref upCounter);
		}
		private static void DNDeleted(
												int objID,
												Dictionary<int, bool> store,
												ref int upCounter)
		{
			// The counter drops only when the removed entry was up; removing an unknown ID does
			// nothing.
			if (store.Remove(objID, out var oldState) && oldState)
				upCounter--;
		}

		private void RegistrationHandler(DN update)
		{
			switch (update)
			{
				case Extension extension:
					DNRegistrationUpdated(extension.ID, extension.IsRegistered, extensions, ref extensionsUp);
					break;
				case ExternalLine trunk:
					// A trunk counts as up when it is registered or its gateway needs no
					// registration, the same rule DNHandler and the constructor use.
					DNRegistrationUpdated(trunk.ID, trunk.IsRegistered || trunk.Gateway.RequireRegistrationFor == RequireRegistrationForType.None, trunks, ref trunksUp);
					break;
				case RoutePoint:
					break;
				// Null comes from the as-cast when the notification object is not a DN.
				case null:
					break;
				default:
					DNRegistrationUpdated(update.ID, update.IsRegistered || (update is RingGroup ring && ring.RingStrategy != StrategyType.Sequentially), systemExtensions, ref systemExtensionsUp);
					break;
			}
		}

		private void DNHandler(
										bool deleted,
										DN update,
										int objID)
		{
			switch (update)
			{
				case Extension _:
					if (deleted)
						DNDeleted(objID, extensions, ref extensionsUp);
					else
						DNUpdated(objID, update.IsRegistered, extensions, ref extensionsUp);
					break;
				case ExternalLine exLine:
					if (deleted)
						DNDeleted(objID, trunks, ref trunksUp);
					else
						DNUpdated(objID, update.IsRegistered
																		|| exLine.Gateway.RequireRegistrationFor == RequireRegistrationForType.None,
													trunks, ref trunksUp);
					break;
				case RingGroup ring:
					if (deleted)
						DNDeleted(objID, systemExtensions, ref systemExtensionsUp);
					else
						DNUpdated(objID, update.IsRegistered || ring.RingStrategy != StrategyType.Sequentially,
										systemExtensions, ref systemExtensionsUp);
					break;
				case RoutePoint:
				case Group _:
					break;
				case null:
					// With no typed object the store holding the ID is unknown, so deletion is
					// tried on all three; stores without it are left unchanged.
					if (deleted)
					{
						DNDeleted(objID, extensions, ref extensionsUp);
						DNDeleted(objID, trunks, ref trunksUp);
						DNDeleted(objID, systemExtensions, ref systemExtensionsUp);
					}
					break;
				default:
					// Updates for any DN type not matched above go to the system extension store.
					if (!deleted)
						DNUpdated(objID, update.IsRegistered, systemExtensions, ref systemExtensionsUp);
					else
					{
						DNDeleted(objID, extensions, ref extensionsUp);
						DNDeleted(objID, trunks, ref trunksUp);
						DNDeleted(objID, systemExtensions, ref systemExtensionsUp);
					}
					break;
			}
		}
		#endregion

		#region active calls
		/// <summary>
		/// The calls are copied into a new list stamped with the current UTC time.
		/// </summary>
		public ActiveCallsList GetCalls() => new() { Now = DateTimeOffset.UtcNow, list = [.. Calls.Select(x => x.Value.Json)] };
		private void CallUpdated(int callid, OMCallCollector.CallStateSnapshot snapshot)
		{
			// A new call ID gets a new CallInformation; an existing entry keeps its object and
			// only its snapshot is replaced. The add value is built on every call, even when the
			// entry already exists.
			Calls.AddOrUpdate(callid,
				new CallInformation(PS) { Id = callid, CallSnapshot = snapshot },
				(_, oldvalue) => { oldvalue.CallSnapshot = snapshot; return oldvalue; });
		}

		private void CallRemoved(int callid, OMCallCollector.CallStateSnapshot snapshot)
		{
			_ = Calls.TryRemove(callid, out _);
		}

		private readonly ConcurrentDictionary<int, CallInformation> Calls = new();
		#endregion


		public PhoneSystemListenerService(IPhoneSystem phoneSystem) : base(phoneSystem)
		{
			phoneSystem.CallStorage.AddCallMonitor(CallUpdated, CallRemoved);

			handlers = new()
			{
				{
					"OUTBOUNDRULE",
					new Action<NotificationEventArgs>[] {
						x => {
							// Emergency rules, and notifications whose object is not an
							// OutboundRule (the ?? true case), are removed from the count rather
							// than added.
							if ((x.ConfObject as OutboundRule)?.IsEmergencyRule() ?? true)
								outboundrules.Remove(x.RecID);
							else
								outboundrules.Add(x.RecID);
						},
						x => outboundrules.Remove(x.RecID)
					}
				},
				{
					"REGISTRATION",
					new Action<NotificationEventArgs>[] {
						x => RegistrationHandler(x.ConfObject as DN),
						x => RegistrationHandler(x.ConfObject as DN)
					}
				},
				{
					"DN",
					new Action<NotificationEventArgs>[] {
						x => DNHandler(false, x.ConfObject as DN, x.RecID),
						x => DNHandler(true, x.ConfObject as DN, x.RecID)
					}
				}
			};

			// Replaces the empty stores from the field initializers with the current
			// configuration; the outbound rule seed takes every non-emergency rule ID.
			outboundrules = PS.GetAll<OutboundRule>().Where(x => !x.IsEmergencyRule()).Select(x => x.ID).ToHashSet();

			extensions = PS.GetAll<Extension>().ToDictionary(x => x.ID, x => x.IsRegistered);
			trunks = PS.GetAll<ExternalLine>().ToDictionary(x => x.ID, x => x.IsRegistered || x.Gateway.RequireRegistrationFor == RequireRegistrationForType.None);
			systemExtensions = PS.GetAll<DN>().Where(dn => dn.IsSystemExtension())
					.ToDictionary(x => x.ID, x => x.IsRegistered || (x is RingGroup ring && ring.RingStrategy != StrategyType.Sequentially));
			trunksUp = trunks.Count(x => x.Value);
			extensionsUp = extensions.Count(x => x.Value);
			systemExtensionsUp = systemExtensions.Count(x => x.Value);
			// Runs last, so the handlers and stores are ready before any notification arrives.
			SetArgsHandler(Updated, Updated, Deleted);
		}

		public override void Dispose()
		{
			// Removes the same delegate pair that the constructor added.
			PS.CallStorage.RemoveCallMonitor(CallUpdated, CallRemoved);
			base.Dispose();
		}

		private void Updated(NotificationEventArgs args)
		{
			if (handlers.TryGetValue(args.EntityName, out var actions))
				actions[0](args);
		}
		private void Deleted(NotificationEventArgs args)
		{
			if (handlers.TryGetValue(args.EntityName, out var actions))
				actions[1](args);
		}
	}
}
