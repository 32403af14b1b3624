/*
 * Keeps in-memory copies of phone-system objects and live statistics, and registers one cache per
 * object type in the static constructor. Persistent caches get a loader that reads a full array
 * from PhoneSystem.Root. Virtual caches get an Update callback, called for each change with an
 * Operation and the event args, and a Reload callback that rebuilds state from
 * InitializeStatistics. The nested storage classes hold dictionaries keyed by name, extension id
 * or object id, which their Update handlers change on insert, update and delete. The meeting and
 * polling storages also push full or incremental row sets to connected clients through
 * WmBridge.NotifyAll.
 */
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using MyPhoneServer.Bridges;
using MyPhoneServer.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SOLLAVEX.Configuration;
using Group = SOLLAVEX.Configuration.Group;
using GroupMember = SOLLAVEX.Configuration.GroupMember;
using Queue = SOLLAVEX.Configuration.Queue;
using QueueAgent = SOLLAVEX.Configuration.QueueAgent;

namespace MyPhoneServer
{
    /// <summary>
    /// Static holder. Other code reads the cached data through the public nested storage classes,
    /// not through this class.
    /// </summary>
    internal static class ObjectModelCache
    {
        /// <summary>
        /// Assigned in the static constructor before any cache is created, so every loader and
        /// handler below can log.
        /// </summary>
        private static readonly ILogger Log;
        /// <summary>
        /// Loader for the DN cache. Any failure is logged and an empty array is returned, so the
        /// cache gets an empty set instead of an exception.
        /// </summary>
        private static DN[] GetDN()
        {
            try {
                return PhoneSystem.Root.GetDN();
            } catch (Exception ex) {
                Log.LogError(ex, "GetDN failed");
            }
            return Array.Empty<DN>();
        }

        /// <summary>
        /// Loader for the Parameter cache, with the same log-and-return-empty behaviour as GetDN.
        /// </summary>
        private static Parameter[] GetParameters()
        {
            try {
                return PhoneSystem.Root.GetParameters();
            } catch (Exception ex) {
                Log.LogError(ex, "GetParameters failed");
            }
            return Array.Empty<Parameter>();
        }

        /// <summary>
        /// Loader for the extension-group cache. A failure yields an empty array.
        /// </summary>
        private static Group[] GetExtensionGroups()
        {
            try {
                return PhoneSystem.Root.GetExtensionGroups();
            } catch (Exception ex) {
                Log.LogError(ex, "GetExtensionGroups failed");
            }
            return Array.Empty<Group>();
        }

        /// <summary>
        /// Shared no-op update handler, given to both the DN registration cache and the
        /// RegistrarRecord cache.
        /// </summary>
        private static void RegistrationUpdate(Operation op, NotificationEventArgs args)
        {
        }

        /// <summary>
        /// Shared no-op reload handler for the same two registration caches.
        /// </summary>
        private static void RegistrationReload()
        {
        }

        /// <summary>
        /// Loader for the phone book cache. A failure is logged and yields an empty array.
        /// </summary>
        private static PhoneBookEntry[] PhoneBookLoad()
        {
            try {
                return PhoneSystem.Root.GetPhoneBook();
            } catch (Exception ex) {
                Log.LogError(ex, "PhoneBookLoad failed");
            }
            return Array.Empty<PhoneBookEntry>();
        }

        /// <summary>
        /// The body is empty. Because the class declares an explicit static constructor, the first
        /// call to this method runs that constructor, which registers every cache.
        /// </summary>
        public static void Initialize()
        {
        }

        /// <summary>
        /// The caches are constructed here and not stored in fields; each pairs a source type with
        /// an object type and the callbacks that fill it. Log must be set first because those
        /// callbacks use it.
        /// </summary>
        static ObjectModelCache()
        {
            Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone." + "ObjectModelCache");
            // Scheduled meetings also pass GetObject, so the cache can resolve a single object by
            // its integer id.
            new VirtualObjectCache<Statistics, ScheduledConfObject>(ScheduledConfStorage.Update, ScheduledConfStorage.Reload, ScheduledConfStorage.GetObject);
            new PersistentObjectCache<DN, DNObject>(GetDN);
            new PersistentObjectCache<PhoneBookEntry, PhoneBookEntryObject>(PhoneBookLoad);
            new VirtualObjectCache<DN, RegistrationObject>(RegistrationUpdate, RegistrationReload);
            new VirtualObjectCache<RegistrarRecord, RegistrarObject>(RegistrationUpdate, RegistrationReload);
            new VirtualObjectCache<ActiveConnection, ActiveConnectionObject>(CallStorage.ActiveConnectionUpdate, CallStorage.Reload);
            new PersistentObjectCache<Group, GroupObject>(GetExtensionGroups);
            new PersistentObjectCache<Parameter, ParameterObject>(GetParameters);
            new VirtualObjectCache<Statistics, ConferenceStateObject>(ConferenceStorage.Update, ConferenceStorage.Reload);
            new VirtualObjectCache<Statistics, StatisticsObject>(StatisticsStorage.Update, StatisticsStorage.Reload);
            new VirtualObjectCache<Statistics, RecordingDataEntryObject>(RecordingDataStorage.Update, RecordingDataStorage.Reload);
            new VirtualObjectCache<Statistics, MissedCallsObject>(MissedCalls.Update, MissedCalls.Reload);
            new VirtualObjectCache<Statistics, PushObject>(PushStorage.Update, PushStorage.Reload);
            // Group members, tenants and voicemail entries are registered with empty update and
            // reload lambdas, so no local state is kept for them.
            new VirtualObjectCache<GroupMember, GroupMemberObject>((Operation x, NotificationEventArgs y) => {
            }, () => {
            });
            new VirtualObjectCache<Tenant, TenantObject>((Operation x, NotificationEventArgs y) => {
            }, () => {
            });
            new VirtualObjectCache<Statistics, WmPollingConfObject>(WmPollingConfStorage.Update, WmPollingConfStorage.Reload, WmPollingConfStorage.GetObject);
            new VirtualObjectCache<Statistics, VoiceMailEntryObject>((Operation x, NotificationEventArgs y) => {
            }, () => {
            });
        }

        /// <summary>
        /// Holds active conferences keyed by the name of their statistics record. GetConference
        /// looks them up by pin, so the name is used as the pin. This dictionary has no lock,
        /// unlike the other storages.
        /// </summary>
        public static class ConferenceStorage
        {
            private static readonly Dictionary<string, Statistics> conferences = new Dictionary<string, Statistics>();
            /// <summary>
            /// Fetches a fresh snapshot and replaces the dictionary contents. If
            /// InitializeStatistics throws, Clear is never reached and the old entries remain.
            /// </summary>
            public static void Reload()
            {
                try {
                    Statistics[] statistics = PhoneSystem.Root.InitializeStatistics("S_CONFERENCESTATE");
                    // Clearing before refilling drops conferences that are missing from the new
                    // snapshot.
                    conferences.Clear();
                    foreach (Statistics statistics2 in statistics) {
                        // Each entry has its own try block, so one unreadable record is logged and
                        // skipped without stopping the rest of the load.
                        try {
                            conferences[statistics2.GetName()] = statistics2;
                            Log.LogDebug("Active Conference: {Name} {Data}", statistics2.GetName(), statistics2);
                        } catch (Exception ex) {
                            Log.LogError(ex, "Cannot load conference information");
                        }
                    }
                } catch (Exception ex2) {
                    Log.LogError(ex2, "ConferenceStorage.Reload failed");
                }
            }

            public static void Update(Operation op, NotificationEventArgs args)
            {
                // Reloaded is ignored here because Reload is its own callback. Any unlisted
                // operation falls to the default branch and is ignored too.
                switch (op) {
                    case Operation.Deleted:
                        if (args.ConfObject is Statistics statistics) {
                            // Remove on a name that is not present does nothing, so a repeated
                            // delete is harmless.
                            conferences.Remove(statistics.GetName());
                            Log.LogDebug("Deleted: {Name} (active={Count})", statistics.GetName(), conferences.Count);
                        }
                        break;
                    default:
                        break;
                    case Operation.Inserted:
                    case Operation.Updated:
                        if (args.ConfObject is Statistics statistics2) {
                            // Insert and update both upsert through the indexer, so a duplicate
                            // insert overwrites the existing entry instead of throwing.
                            conferences[statistics2.GetName()] = statistics2;
                            Log.LogDebug("Added: {Name} (active={Count})", statistics2.GetName(), conferences.Count);
                        }
                        break;
                    case Operation.Reloaded:
                        break;
                }
            }

            /// <summary>
            /// Returns null instead of throwing when no conference has that pin.
            /// </summary>
            public static Statistics GetConference(string pin)
            {
                if (!conferences.TryGetValue(pin, out Statistics value)) {
                    return null;
                }
                return value;
            }

            public static IEnumerable<Statistics> GetAllConferences()
            {
                // ToArray takes a snapshot, so later inserts or deletes do not disturb a caller
                // that is still enumerating.
                return conferences.Values.ToArray();
            }
        }

        /// <summary>
        /// Per-extension missed-call statistics, keyed by the integer value of the record's EXTID
        /// field. Every access goes through lockObj.
        /// </summary>
        public static class MissedCalls
        {
            private static readonly Dictionary<int, Statistics> statistics = new Dictionary<int, Statistics>();

            private static readonly object lockObj = new object();

            /// <summary>
            /// Returns 0 for an unknown hash, for a count that does not parse, and for any
            /// exception. For example, a MISSEDCALLSCOUNT of "3" gives 3, and "abc" gives 0.
            /// </summary>
            public static int GetMissedCallsCount(int hash)
            {
                lock (lockObj) {
                    try {
                        if (statistics.TryGetValue(hash, out Statistics value)) {
                            if (int.TryParse(value["MISSEDCALLSCOUNT"], out int result)) {
                                return result;
                            }
                            return 0;
                        }
                        return 0;
                    } catch {
                        return 0;
                    }
                }
            }

            /// <summary>
            /// The snapshot is fetched outside the lock, so readers are blocked only while the
            /// dictionary is being filled.
            /// </summary>
            public static void Reload()
            {
                try {
                    Statistics[] records = PhoneSystem.Root.InitializeStatistics("S_MISSEDCALLSSTAT");
                    lock (lockObj) {
                        foreach (Statistics statistics in records) {
                            try {
                                // A record whose EXTID is not numeric throws in int.Parse. It is
                                // logged and skipped; the other records still load.
                                MissedCalls.statistics[int.Parse(statistics["EXTID"])] = statistics;
                            } catch (Exception ex) {
                                Log.LogError(ex, "Cannot load MissedCalls");
                            }
                        }
                    }
                } catch (Exception ex2) {
                    Log.LogError(ex2, "StatisticsStorage.Reload failed");
                }
            }

            public static void Update(Operation op, NotificationEventArgs args)
            {
                switch (op) {
                    case Operation.Deleted:
                        if (args.ConfObject is Statistics statistics2) {
                            try {
                                // The id is parsed before the lock is taken. A bad EXTID throws,
                                // and the empty catch below swallows it, so the delete is silently
                                // ignored.
                                int extId = int.Parse(statistics2["EXTID"]);
                                lock (lockObj) {
                                    MissedCalls.statistics.Remove(extId);
                                }
                            } catch {
                            }
                        }
                        break;
                    case Operation.Inserted:
                    case Operation.Updated:
                    {
                        if (args.ConfObject is Statistics statistics) {
                            try {
                                // As with delete, a non-numeric EXTID ends the upsert without
                                // logging and leaves the cache unchanged.
                                int extId = int.Parse(statistics["EXTID"]);
                                lock (lockObj) {
                                    MissedCalls.statistics[extId] = statistics;
                                }
                            } catch {
                            }
                        }
                        break;
                    }
                    case Operation.Reloaded:
                        break;
                }
            }
        }

        /// <summary>
        /// Builds no cache. Reload requests the recording-data statistics and disposes the result
        /// right away, and Update ignores every change.
        /// </summary>
        private static class RecordingDataStorage
        {
            public static void Reload()
            {
                using (PhoneSystem.Root.InitializeStatistics("S_RECORDINGDATA").GetDisposer()) {
                }
            }

            public static void Update(Operation op, NotificationEventArgs args)
            {
            }
        }

        /// <summary>
        /// Queue and agent statistics, keyed by record name and guarded by lockObj. The lookup keys
        /// are built by concatenation. For example, queue 800 gives "T0.Q800", and agent extension
        /// 101 in that queue gives "T0.Q800.A101".
        /// </summary>
        public static class StatisticsStorage
        {
            private static readonly Dictionary<string, Statistics> statistics = new Dictionary<string, Statistics>();

            private static readonly object lockObj = new object();

            public static Statistics GetQueueStat(Queue q)
            {
                lock (lockObj) {
                    if (statistics.TryGetValue("T0.Q" + q.Number, out Statistics value)) {
                        return value;
                    }
                    return null;
                }
            }

            /// <summary>
            /// Unlike GetAgentStat(QueueAgent), the queue and the extension are passed separately.
            /// Both overloads build the same key and return null when it is not cached.
            /// </summary>
            public static Statistics GetAgentStat(Queue q, Extension ext)
            {
                lock (lockObj) {
                    if (statistics.TryGetValue("T0.Q" + q.Number + ".A" + ext.Number, out Statistics value)) {
                        return value;
                    }
                    return null;
                }
            }

            /// <summary>
            /// The key is built from the agent's queue number and its DN number.
            /// </summary>
            public static Statistics GetAgentStat(QueueAgent qm)
            {
                lock (lockObj) {
                    if (statistics.TryGetValue("T0.Q" + qm.Queue.Number + ".A" + qm.DNRef.Number, out Statistics value)) {
                        return value;
                    }
                    return null;
                }
            }

            /// <summary>
            /// Calls InitializeStatistics without a filter name. A null result returns early and
            /// leaves the cache as it was.
            /// </summary>
            public static void Reload()
            {
                try {
                    Statistics[] records = PhoneSystem.Root.InitializeStatistics();
                    if (records == null) {
                        return;
                    }
                    lock (lockObj) {
                        foreach (Statistics statistics in records) {
                            try {
                                // Entries are upserted by name. One that throws is logged and
                                // skipped, so a single bad record does not abort the reload.
                                StatisticsStorage.statistics[statistics.GetName()] = statistics;
                            } catch (Exception ex) {
                                Log.LogError(ex, "Cannot load Statistics information");
                            }
                        }
                    }
                } catch (Exception ex2) {
                    Log.LogError(ex2, "StatisticsStorage.Reload failed");
                }
            }

            /// <summary>
            /// Deleted removes by name, and Inserted and Updated upsert by name, each under the
            /// lock. Reloaded needs no action here because Reload is a separate callback.
            /// </summary>
            public static void Update(Operation op, NotificationEventArgs args)
            {
                switch (op) {
                    case Operation.Deleted:
                        if (args.ConfObject is Statistics statistics2) {
                            lock (lockObj) {
                                StatisticsStorage.statistics.Remove(statistics2.GetName());
                            }
                        }
                        break;
                    case Operation.Inserted:
                    case Operation.Updated:
                        if (args.ConfObject is Statistics statistics) {
                            lock (lockObj) {
                                StatisticsStorage.statistics[statistics.GetName()] = statistics;
                            }
                        }
                        break;
                    case Operation.Reloaded:
                        break;
                }
            }
        }

        /// <summary>
        /// Scheduled meetings are kept in two dictionaries keyed by statistics ID. _cachebyid holds
        /// the raw records for GetObject, and _meetingRows holds the client-facing rows that are
        /// pushed to web clients.
        /// </summary>
        internal static class ScheduledConfStorage
        {
            private static readonly Dictionary<int, Statistics> _cachebyid = new Dictionary<int, Statistics>();

            private static readonly Dictionary<int, MeetingRow> _meetingRows = new Dictionary<int, MeetingRow>();

            /// <summary>
            /// Rebuilds both dictionaries from one snapshot, then sends every row as a FullUpdate.
            /// If the fetch throws, nothing is cleared and nothing is sent.
            /// </summary>
            public static void Reload()
            {
                try {
                    Statistics[] records = PhoneSystem.Root.InitializeStatistics("S_SCHEDULEDCONF");
                    _cachebyid.Clear();
                    _meetingRows.Clear();
                    foreach (Statistics statistics in records) {
                        _cachebyid[statistics.ID] = statistics;
                        _meetingRows[statistics.ID] = new MyPhone.Notifications.MeetingRow(statistics);
                    }
                    // Clients receive the whole set after every reload, so any incremental state
                    // they held is replaced.
                    WmBridge.NotifyAll(GetMeetingRows());
                } catch (Exception ex) {
                    Log.LogError(ex, "ScheduledConfStorage.Reload failed");
                }
            }

            /// <summary>
            /// Builds a new FullUpdate payload each time. The rows are added from the current
            /// dictionary values, so later changes to the dictionary do not alter the payload's
            /// list.
            /// </summary>
            internal static MeetingRows GetMeetingRows()
            {
                MeetingRows meetingRows = new MeetingRows {
                    Action = MyPhone.Notifications.ActionType.FullUpdate
                };
                meetingRows.Rows.AddRange(_meetingRows.Values);
                return meetingRows;
            }

            internal static bool TryGetValue(int id, out MeetingRow row)
            {
                return _meetingRows.TryGetValue(id, out row);
            }

            internal static MeetingRow MeetingByExtension(string number)
            {
                // Returns the first row whose Target equals the number, or null if there is none.
                // Dictionary enumeration order is not defined, so when several rows share a
                // target, which one is returned is not fixed.
                return _meetingRows.FirstOrDefault(x => x.Value.Target == number).Value;
            }

            public static void Update(Operation op, NotificationEventArgs args)
            {
                switch (op) {
                    case Operation.Deleted:
                        if (args.ConfObject is Statistics statistics) {
                            _cachebyid.Remove(statistics.ID);
                            _meetingRows.Remove(statistics.ID);
                            // A delete is sent as an Updated payload holding one row marked
                            // Deleted with only its Id, which is enough for clients to drop it.
                            WmBridge.NotifyAll(new MeetingRows {
                                Action = MyPhone.Notifications.ActionType.Updated,
                                Rows = { new MyPhone.Notifications.MeetingRow {
                                        Action = MyPhone.Notifications.ActionType.Deleted,
                                        Id = statistics.ID
                                    } }
                            });
                            Log.LogDebug("ScheduledConfStorage.Deleted: {Name} (active={Count})", statistics.GetName(), _cachebyid.Count);
                        }
                        break;
                    case Operation.Inserted:
                    case Operation.Updated:
                    {
                        if (args.ConfObject is Statistics statistics2) {
                            // The raw record is always replaced, so GetObject returns the latest
                            // version even when no client notification follows.
                            _cachebyid[statistics2.ID] = statistics2;
                            MyPhone.Notifications.MeetingRow item = new MyPhone.Notifications.MeetingRow(statistics2);
                            var rowsPayload = new MeetingRows {
                                Action = MyPhone.Notifications.ActionType.Updated
                            };
                            // An existing row is not replaced in the dictionary here. Its non-null
                            // CompareAndUpdate result against the stored row is the change that
                            // gets sent.
                            if (_meetingRows.TryGetValue(statistics2.ID, out MyPhone.Notifications.MeetingRow value)) {
                                MyPhone.Notifications.MeetingRow meetingRow = item.CompareAndUpdate(value);
                                if (meetingRow != null) {
                                    rowsPayload.Rows.Add(meetingRow);
                                }
                            } else {
                                // A meeting seen for the first time is stored and sent in full.
                                _meetingRows[statistics2.ID] = item;
                                rowsPayload.Rows.Add(item);
                            }
                            // When CompareAndUpdate returns null and nothing is queued, no
                            // notification is sent, so a change with no effect does not reach
                            // clients.
                            if (rowsPayload.Rows.Count > 0) {
                                WmBridge.NotifyAll(rowsPayload);
                            }
                            Log.LogDebug("ScheduledConfStorage.Added: {Name} (active={Count})", statistics2.GetName(), _cachebyid.Count);
                        }
                        break;
                    }
                    case Operation.Reloaded:
                        break;
                }
            }

            /// <summary>
            /// Given to the scheduled-meeting cache as its by-id lookup. Returns the raw
            /// Statistics, or null for an unknown id.
            /// </summary>
            internal static object GetObject(int id)
            {
                if (!_cachebyid.TryGetValue(id, out Statistics value)) {
                    return null;
                }
                return value;
            }
        }

        /// <summary>
        /// Meeting polls, following the same two-dictionary and push pattern as
        /// ScheduledConfStorage: raw records for GetObject, and WmPolling rows for clients.
        /// </summary>
        internal static class WmPollingConfStorage
        {
            private static readonly Dictionary<int, Statistics> _cachebyid = new Dictionary<int, Statistics>();

            private static readonly Dictionary<int, MyPhone.Notifications.WmPolling> _pollings = new Dictionary<int, MyPhone.Notifications.WmPolling>();

            /// <summary>
            /// Clears both dictionaries and refills them from the snapshot, then pushes all polls
            /// to clients as a FullUpdate. A failed fetch leaves both dictionaries unchanged.
            /// </summary>
            public static void Reload()
            {
                try {
                    Statistics[] records = PhoneSystem.Root.InitializeStatistics("S_WMPOLLING");
                    _cachebyid.Clear();
                    _pollings.Clear();
                    foreach (Statistics statistics in records) {
                        _cachebyid[statistics.GetHashCode()] = statistics;
                        _pollings[statistics.GetHashCode()] = new MyPhone.Notifications.WmPolling(statistics);
                        Log.LogDebug("Added WmPolling: {Name} {Data}", statistics.GetName(), statistics);
                    }
                    WmBridge.NotifyAll(GetPollings());
                } catch (Exception ex) {
                    Log.LogError(ex, "ScheduledConfStorage.Reload failed");
                }
            }

            /// <summary>
            /// Returns a new FullUpdate payload holding every cached poll.
            /// </summary>
            internal static MyPhone.Notifications.WmPollings GetPollings()
            {
                MyPhone.Notifications.WmPollings wmPollings = new MyPhone.Notifications.WmPollings {
                    Action = MyPhone.Notifications.ActionType.FullUpdate
                };
                wmPollings.Pollings.AddRange(_pollings.Values);
                return wmPollings;
            }

            /// <summary>
            /// Deleted removes the poll by ID and sends a single Deleted entry. Inserted and
            /// Updated upsert the raw record, then send either the new poll or the non-null
            /// CompareAndUpdate result. Nothing is sent when there is no difference.
            /// </summary>
            public static void Update(Operation op, NotificationEventArgs args)
            {
                switch (op) {
                    case Operation.Deleted:
                        if (args.ConfObject is Statistics statistics) {
                            _cachebyid.Remove(statistics.ID);
                            _pollings.Remove(statistics.ID);
                            WmBridge.NotifyAll(new MyPhone.Notifications.WmPollings {
                                Action = MyPhone.Notifications.ActionType.Updated,
                                Pollings = { new MyPhone.Notifications.WmPolling {
                                        Action = MyPhone.Notifications.ActionType.Deleted,
                                        Id = statistics.ID
                                    } }
                            });
                            Log.LogDebug("ScheduledConfStorage.Deleted: {Name} (active={Count})", statistics.GetName(), _cachebyid.Count);
                        }
                        break;
                    case Operation.Inserted:
                    case Operation.Updated:
                    {
                        if (args.ConfObject is Statistics statistics2) {
                            _cachebyid[statistics2.ID] = statistics2;
                            MyPhone.Notifications.WmPolling item = new MyPhone.Notifications.WmPolling(statistics2);
                            var pollingsPayload = new MyPhone.Notifications.WmPollings {
                                Action = MyPhone.Notifications.ActionType.Updated
                            };
                            if (_pollings.TryGetValue(statistics2.ID, out MyPhone.Notifications.WmPolling value)) {
                                MyPhone.Notifications.WmPolling wmPolling = item.CompareAndUpdate(value);
                                if (wmPolling != null) {
                                    pollingsPayload.Pollings.Add(wmPolling);
                                }
                            } else {
                                _pollings[statistics2.ID] = item;
                                pollingsPayload.Pollings.Add(item);
                            }
                            if (pollingsPayload.Pollings.Count > 0) {
                                WmBridge.NotifyAll(pollingsPayload);
                            }
                            Log.LogDebug("ScheduledConfStorage.Added: {Name} (active={Count})", statistics2.GetName(), _cachebyid.Count);
                        }
                        break;
                    }
                    case Operation.Reloaded:
                        break;
                }
            }

            /// <summary>
            /// By-id lookup given to the polling cache. Returns null when the id is not cached.
            /// </summary>
            internal static object GetObject(int id)
            {
                if (!_cachebyid.TryGetValue(id, out Statistics value)) {
                    return null;
                }
                return value;
            }
        }
    }
}
