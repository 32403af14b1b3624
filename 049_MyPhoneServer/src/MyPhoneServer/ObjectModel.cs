/*
 * Carries configuration server change notifications to per-entity object caches. Connect attaches
 * insert, update and delete handlers that put each notification onto a RefQueue. AfterConnect
 * reloads every cache and then starts a background thread that takes queued events and hands each
 * one to the cache registered under its entity name. Entities whose processing threw are tracked
 * until a later event for them succeeds. Commands and conference changes go to the phone system,
 * with one retry if it reports that it is not connected. Deinitialize sets the stop flag, stops
 * the queue and waits for the thread. CallStorage passes active-connection events to one shared
 * call collector.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using SOLLAVEX.Configuration;
using MyPhoneServer.Common;
using ILoggerFactory = Microsoft.Extensions.Logging.ILoggerFactory;
using LoggerNet;
using GenericUtilsNet;

namespace MyPhoneServer
{
	/// <summary>
	/// Helper object model
	/// </summary>
	internal static class ObjectModel
	{
		/// <summary>The phone system this server serves: it runs on the same machine, so its clock is this one.</summary>
		internal static class Server
		{
			internal static TimeSpan ServerTimeOffset => TimeSpan.Zero;
		}

		/// <summary>
		/// Common signature that lets Generic wrap different operations with the same retry;
		/// arguments travel untyped in args and are cast back by position.
		/// </summary>
		public delegate void ACMethod(ActiveConnection ac, params object[] args);

		/// <summary>
		/// Created when the type first initializes, so InjectionVariables.LoggerFactory must
		/// already be set by then.
		/// </summary>
		private static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.ObjectModel");

		static RefQueue refQueue = new RefQueue();

		/// <summary>
		/// Shared by Deinitialize and the event thread, and passed by ref into refQueue.Get.
		/// </summary>
		static bool bStop = false;

		static IPhoneSystem _phoneSystem;

		/// <summary>
		/// Maps an entity name to the one cache that handles it; AddObjectCache overwrites any
		/// earlier cache under the same name.
		/// </summary>
		static Dictionary<string, IObjectCache> typedStorage = new Dictionary<string, IObjectCache>();

		/// <summary>
		/// Holds, per entity name, the record IDs whose last dispatched event threw. Sets are never
		/// removed, only emptied.
		/// </summary>
		static Dictionary<string, HashSet<int>> incompleteObjects = new Dictionary<string, HashSet<int>>();

		/// <summary>
		/// Falls back to PhoneSystem.Root until Connect has stored a phone system.
		/// </summary>
		static IPhoneSystem Phonesystem { get => _phoneSystem ?? PhoneSystem.Root; }

		static string PrintIncomplete()
		{
			// Example: entity E with failed IDs 3 and 7, plus entity F whose set has emptied,
			// gives "Incomplete objects:\nE=[3,7]\nF=[]".
			return "Incomplete objects:\n" + string.Join("\n", incompleteObjects.Select(x => x.Key + "=[" + string.Join(",", x.Value.Select(y => (string)$"{y}")) + "]"));
		}

		static void ReportIncomplete(int ID, string entity)
		{
			if (!incompleteObjects.TryGetValue(entity, out var col))
				col = incompleteObjects[entity] = new HashSet<int>();

			// HashSet.Add returns false for an ID that is already pending, so only its first
			// failure is logged.
			if (col.Add(ID) && Log.IsEnabled(LogLevel.Information))
				Log.LogInformation("Incomplete {Entity}.{Id}:\n{Status}", entity, ID, PrintIncomplete());
		}

		static void RemoveIncomplete(int ID, string entity)
		{
			// Logs only when the ID really was pending; success for an object that never failed
			// stays silent.
			if (incompleteObjects.TryGetValue(entity, out var col) && col.Remove(ID))
				if (Log.IsEnabled(LogLevel.Information))
					Log.LogInformation("Competed {Entity}.{Id}:\n{Status}", entity, ID, PrintIncomplete());
		}

		static void HandleObjModelEvents()
		{
			Stopwatch sw = Stopwatch.StartNew();
			while (!bStop)
			{
				// The 1000 timeout lets the loop wake up to recheck bStop; a null result is simply
				// skipped.
				QueueRef de = refQueue.Get(1000, ref bStop);
				try
				{
					if (de != null)
					{
						if (de.args.EntityName != null)
						{
							var t = sw.Elapsed;
							if (typedStorage.TryGetValue(de.args.EntityName, out var os))
							{
								try
								{
									// Verification-only entries give the listener just the
									// configuration object; normal entries give it the operation
									// and the full event arguments.
									if (de.verification_only == true)
									{
										os.EventListener(de.args.ConfObject);
										if (Log.IsEnabled(LogLevel.Debug))
											Log.LogDebug("Processed verification of {Name}.{Code}", de.args.EntityName, de.args.ConfObject?.GetHashCode() ?? 0);
									}
									else
									{
										os.EventListener(de.operation, de.args);
									}

									var ts = (sw.Elapsed - t).TotalMilliseconds;
									// Dispatches over 10 ms are prefixed with "!" in the debug
									// log, for example "!Processed Updated.E.5: 12.3ms".
									if (Log.IsEnabled(LogLevel.Debug))
										Log.LogDebug("{AttentionStatus}Processed {Operation}.{Name}.{Id}: {Time}ms", ts > 10 ? "!" : "", de.operation, de.args.EntityName, de.args.RecID, ts);

									RemoveIncomplete(de.args.RecID, de.args.EntityName);
								}
								catch
								{
									// The ID is marked incomplete and the exception rethrown to
									// the outer catch, which logs it; the loop then continues with
									// the next event.
									ReportIncomplete(de.args.RecID, de.args.EntityName);
									throw;
								}
							}
							else
								if (Log.IsEnabled(LogLevel.Debug))
								Log.LogDebug("Skipped {Name}.{Id}", de.args.EntityName, de.args.RecID);
						}
						else
							if (Log.IsEnabled(LogLevel.Debug))
							Log.LogDebug("Malformed event (No entity specified)");

					}
				}
				catch (Exception ex)
				{
					Log.LogError(ex, "Exception occured in HandleObjModelEvents");
				}
			}
			// Written at error level whenever the loop ends, including after a normal stop.
			Log.LogError("Exit HandleObjModelEvents");
		}

		/// <summary>
		/// Runs method once and, only on PBXIsNotConnected, once more; a second failure or any
		/// other exception reaches the caller.
		/// </summary>
		internal static void Generic(ACMethod method, ActiveConnection ac, params object[] args)
		{
			try
			{
				method(ac, args);
			}
			catch (SOLLAVEX.PBXAPI.PBXIsNotConnected)
			{
				method(ac, args);
			}
		}

		internal static void Invoke(string command, Dictionary<string, string> parameters)
		{
			// The command and parameters become args[0] and args[1]; the private overload unpacks
			// them by position.
			Generic(Invoke, null, command, parameters);
		}

		internal static void ChangeConference(string pin, string method, string member, string mute, string hold)
		{
			Generic(InvokeConference, null, pin, method, member, mute, hold);
		}

		private static void Invoke(ActiveConnection ac, params object[] args)
		{
			Phonesystem.InvokeCommand((string)args[0], (Dictionary<string, string>)args[1]);
		}

		private static void InvokeConference(ActiveConnection ac, params object[] args)
		{
			// The order pin, method, member, mute, hold must match the argument order that
			// ChangeConference passes in.
			var parameters = new Dictionary<string, string>() { { "pin", (string)args[0] }, { "method", (string)args[1] }, { "member", (string)args[2] }, { "mute", (string)args[3] }, { "hold", (string)args[4] } };
			// Only the first conference place extension is used; if there is none, or it has no
			// number, no call is made and nothing is reported.
			using (var queue = Phonesystem.GetConferencePlaceExtensions().ExtractFirstOrDefault())
			{
				var cf = queue?.Number;
				if (cf != null)
					Phonesystem.MakeCall(cf, parameters);
			}
		}

		internal static void Deinitialize()
		{
			// The flag is set before the queue stops, so the loop ends once its current Get
			// returns.
			bStop = true;
			refQueue.Stop();
			Log.LogInformation("Stop the MyPhone ObjectModel event thread");
			try
			{
				// Join has no timeout; if AfterConnect never started the thread, the field is null
				// and nothing is awaited.
				currentEventThread?.Join(); // Wait for queue.Get timeout to occur
			}
			catch
			{
				Log.LogInformation("cannot stop");
			}

			Log.LogInformation("MyPhone ObjectModel event thread has been stopped");
		}

		internal static void Initialize(object subscriber)
		{
			// The queue starts before the caches are built and the client is subscribed.
			refQueue.Start();

			// ServerEvents and ServerReload are passed in as this cache's event and reload
			// callbacks.
			new VirtualObjectCache<PhoneSystem, ServerConnectionObject>(ServerEvents, ServerReload);
			ObjectModelCache.Initialize();

			// Throws ArgumentException if no cache accepts the subscriber; by then the queue has
			// already been started.
			SubscribeClient(subscriber);
		}

		/// <summary>
		/// Subscribe to the configuration server
		/// </summary>
		/// <param name="ps">Phone system whose insert, update and delete notifications are queued</param>
		internal static IPhoneSystem Connect(IPhoneSystem ps)
		{
			_phoneSystem = ps;
			// An exception while attaching the handlers detaches them again, is logged, and the
			// attach is retried after a second.
			while (true)
			{
				try
				{
					ps.Inserted += psInserted;
					ps.Updated += psUpdated;
					ps.Deleted += psDeleted;
					return ps;
				}
				catch (Exception ex)
				{
					ps.Inserted -= psInserted;
					ps.Updated -= psUpdated;
					ps.Deleted -= psDeleted;
					Log.LogError(ex, "Failed to attach configuration server handlers");
					Thread.Sleep(1000);
				}
			}
		}

		internal static void AfterConnect()
		{
			try
			{
				// The first cache that throws stops the remaining reloads, but the event thread is
				// started anyway.
				foreach (var v in typedStorage)
				{
					v.Value.Reload();
				}
			}
			catch (Exception ex)
			{
				Log.LogError(ex, "Failed to reload data. No connection to configuration server");
			}

			Log.LogTrace("Connected to {Host}:{Port}", PhoneSystem.CfgServerHost, PhoneSystem.CfgServerPort);
			// A background thread, so it does not keep the process alive on its own.
			currentEventThread = new Thread(HandleObjModelEvents) { IsBackground = true };
			currentEventThread.Start();
		}

		private static void psInserted(object sender, NotificationEventArgs e)
		{
			// Inserted and updated arguments are cloned before they are queued, while deleted
			// arguments are queued as received.
			refQueue.Put(e.Clone(), false);
		}

		private static void psUpdated(object sender, NotificationEventArgs e)
		{
			refQueue.Put(e.Clone(), false);
		}

		private static void psDeleted(object sender, NotificationEventArgs e)
		{
			refQueue.Put(e, false);
		}

		internal static void AddObjectCache<T, U>(Subscription<T, U> objectCache) where T : class where U : Entity<T, U>, new()
		{
			typedStorage[Subscription<T, U>.EntityName] = objectCache;
		}

		private static void SubscribeClient(object theObject)
		{
			// Counts the caches that accept the subscriber.
			int r = 0;
			foreach (var v in typedStorage)
			{
				if (v.Value.SubscribeIfAccepted(theObject))
					r++;
			}

			if (r == 0)
				throw new ArgumentException("No available subscriptions for the type " + theObject.GetType());
		}

		/// <summary>
		/// Set by the first Deleted event for the server; after that, every Updated event reloads
		/// all caches except CFGSERVER. Nothing shown ever resets it.
		/// </summary>
		static bool _reloadOnServerEvent = false;

		private static void ServerEvents(Operation op, NotificationEventArgs args)
		{
			switch (op)
			{
				case Operation.Updated:
					if (_reloadOnServerEvent)
					{
						foreach (var v in typedStorage)
						{
							if (v.Key != "CFGSERVER")
								v.Value.Reload();
						}
					}
					break;

				case Operation.Deleted:
					_reloadOnServerEvent = true;
					break;
			}
		}

		static Thread currentEventThread;

		private static void ServerReload()
		{

		}

		internal static Extension FindExtension(string user)
		{
			// A number that resolves to a non-Extension DN has that DN disposed and returns null;
			// an Extension is returned undisposed to the caller.
			var dn = Phonesystem.GetDNByNumber(user);
			if (dn is Extension ext)
				return ext;

			dn?.Dispose();
			return default;
		}

		internal static Extension FindExtensionByEmail(string email)
		{
			// The first extension whose email matches is cloned before arr is disposed at method
			// exit; no match returns null.
			using var arr = Phonesystem.GetExtensions().GetDisposer(x => x.EmailAddress.EmailEquals(email));
			return arr.FirstOrDefault()?.Clone() as Extension;
		}

		internal static Tout InvokeOnDNType<Tout, T>(string user, Func<T, Tout> toCall) where T : class
		{
			if (user == null)
				return default(Tout);

			// dn is disposed when toCall returns, so toCall must not keep it. A DN of another type
			// reaches toCall as null, and exceptions are logged and turned into default.
			using var dn = Phonesystem.GetDNByNumber(user);
			try
			{
				return toCall(dn as T);
			}
			catch (Exception ex)
			{
				Log.LogException(ex, nameof(InvokeOnDNType));
				return default(Tout);
			}
		}

		internal static async Task<Tout> InvokeOnDNType<Tout, T>(string user, Func<T, Task<Tout>> toCall) where T : DN
		{
			if (user == null)
				return default(Tout);

			// A missing DN or one of the wrong type returns default without calling toCall.
			// Exceptions from toCall propagate, and dn is disposed only after the awaited task
			// completes.
			using var dn = Phonesystem.GetDNByNumber(user) as T;
			if (dn == null)
				return default(Tout);

			return await toCall(dn);
		}

		internal static void InvokeOnDNType<T>(string user, Action<T> toCall) where T : class
		{
			// As in the first overload, toCall gets null for a DN of another type, and its
			// exceptions are logged and swallowed.
			using var dn = Phonesystem.GetDNByNumber(user);
			try
			{
				toCall(dn as T);
			}
			catch (Exception ex)
			{
				Log.LogException(ex, nameof(InvokeOnDNType));
			}
		}

		internal static T GetCachedObject<T, U>(Entity<T, U> a, int hashCode) where T : class where U : Entity<T, U>, new()
		{
			// An unregistered entity name, or any failure in the lookup, returns default instead
			// of throwing.
			try { return typedStorage[Entity<T, U>.EntityName].GetObject(hashCode) as T; }
			catch { return default(T); }
		}

		/// <summary>The cached DN with the given hash (its id), or null.</summary>
		internal static DN GetDNByHash(int hashCode) => GetCachedObject<DN, DNObject>(DNObject.EntityType, hashCode);

		internal static void PostDNUpdateEvent(string DNNumber)
		{
			// DN updates go onto the same queue that carries configuration events.
			refQueue.putDNUpdate(DNNumber);
		}
	}

	public static class CallStorage
	{
		/// <summary>
		/// A single collector shared by all callers; Reload and every lookup go through it.
		/// </summary>
		public static OMCallCollector CallCollector { get; } = new OMCallCollector();

		public static void Reload()
		{
			CallCollector.Reload();
		}

		public static void ActiveConnectionUpdate(Operation op, NotificationEventArgs args)
		{
			// ConfObject is cast with as, so an object that is not an ActiveConnection reaches the
			// collector as null; other operations are ignored.
			switch (op)
			{
				case Operation.Inserted:
					CallCollector.Insert(args.ConfObject as ActiveConnection);
					break;

				case Operation.Updated:
					CallCollector.Update(args.ConfObject as ActiveConnection);
					break;

				case Operation.Deleted:
					CallCollector.Delete(args.ConfObject as ActiveConnection);
					break;
			}
		}

		internal static OMCallCollector.CallStateSnapshot GetCallState(int callID)
		{
			return CallCollector.GetCallState(callID);
		}

		internal static ActiveConnection[] GetOnBehalfConnections(int v)
		{
			return CallCollector.GetOnBehalfConnections(v);
		}

		internal static ActiveConnection GetActiveConnection(int? callid, int? legid)
		{
			return CallCollector.GetActiveConnection(callid, legid);
		}

		internal static ActiveConnection GetActiveConnection(int localConnectionId)
		{
			return CallCollector.GetActiveConnection(localConnectionId);
		}
	}
}
