/*
 * Tracks a set of entities, each with a UTC expiry time, and arms a one-shot timer for the
 * earliest one; when it fires, a DN update event is posted for every entity whose time has passed.
 * The dictionary gives lookup by entity, while the list holds the same Entry objects sorted by
 * time, so index 0 is always the next one due. Every change locks the instance and re-arms the
 * timer whenever the head may have changed. Reload seeds the set from extensions whose override is
 * active now.
 */
using SOLLAVEX.Configuration;
using LoggerNet;
using Microsoft.Extensions.Logging;

#nullable enable

namespace MyPhoneServer.Common
{
    internal class ScheduleOverrideUpdate : IDisposable
    {
        private static readonly Microsoft.Extensions.Logging.ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.ScheduleOverrideUpdate");

        public record Entry(string _entity, DateTime _timeStamp);

        private readonly Timer UpdateOverrideTimer;
        readonly Dictionary<string, Entry> _entries = new();
        readonly List<Entry> _internalList = new();

        public ScheduleOverrideUpdate()
        {
            // Created disarmed; nothing fires until ResetTimer schedules it.
            UpdateOverrideTimer = new Timer(ProcessProfileOverride, this, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Returns true only when the removed entry was the head of the list; an unknown entity
        /// returns false.
        /// </summary>
        public bool RemoveEntity(string entity, bool resettimer = true)
        {
            lock (this)
            {
                if (_entries.TryGetValue(entity, out var entry))
                {
                    Log.LogTrace("CHECK PROFILE OVERRIDE: Remove schedule for {Value}", entity);
                    // The entity was found in _entries, so the list is not empty and index 0
                    // exists.
                    var res = (_internalList[0]._entity == entity);
                    _entries.Remove(entity);
                    _internalList.Remove(entry);
                    if (resettimer & res)
                    {
                        ResetTimer();
                    }
                    return res;
                }
            }
            return false;
        }

        public void UpdateOrInsert(DateTime time, string entity)
        {
            lock (this)
            {
                // The lock is re-entrant, so this nested call is allowed; passing false delays
                // re-arming until the new entry is in place.
                var wasFirst = RemoveEntity(entity, false);

                Log.LogTrace("CHECK PROFILE OVERRIDE: UpdateOrInsert schedule for {Value}", entity);
                var entry = new Entry(entity, time);
                _entries[entity] = entry;
                _internalList.Add(entry);
                // Re-sorting puts the earliest time at index 0.
                _internalList.Sort((x, y) => x._timeStamp.CompareTo(y._timeStamp));

                // Re-arm when the old head was replaced or the new entry became the head, e.g.
                // adding 09:55 ahead of 10:00 and 10:05.
                if (wasFirst || _internalList[0]._entity == entity)
                {
                    // New schedule has the earliest time
                    ResetTimer();
                }
            }
        }

        public string? Pop()
        {
            var now = DateTime.UtcNow;
            lock (this)
            {
                // Hands out at most one due entry per call; the callback loops until null.
                if (_internalList.Count > 0 && _internalList[0]._timeStamp <= now)
                {
                    var entity = _internalList[0]._entity;
                    _internalList.RemoveAt(0);
                    _entries.Remove(entity);
                    return entity;
                }
                // When nothing is due, the timer is re-armed for the new head, or stopped when the
                // list is empty.
                ResetTimer();
            }
            return null;
        }

        void ResetTimer()
        {
            if (_internalList.Count == 0)
            {
                // -1 disables the timer.
                UpdateOverrideTimer.Change(-1, -1);
                Log.LogDebug("CHECK PROFILE OVERRIDE: Stop override check timer");
            }
            else
            {
                // Delay is clamped to at least 5 ms, so past-due entries fire almost at once, and
                // at most uint.MaxValue - 1 ms, the largest due time Timer.Change accepts; a head
                // due in 2 s gives 2000.
                var interval = Math.Min(uint.MaxValue - 1, Math.Max(5, (_internalList[0]._timeStamp - DateTime.UtcNow).TotalMilliseconds));
                UpdateOverrideTimer.Change((long)interval, -1);
                Log.LogDebug("CHECK PROFILE OVERRIDE: Scheduled in {Value} ms", interval);
            }
        }

        public void Clear()
        {
            lock (this)
            {
                _entries.Clear();
                _internalList.Clear();
                ResetTimer();
            }
        }

        public void Reload()
        {
            try
            {
                // Does not clear first; each active override replaces that extension's existing
                // entry.
                using (var res = PhoneSystem.Root.GetExtensions().GetDisposer())
                {
                    foreach (var d in res.Where(x => x.IsOverrideActiveNow))
                    {
                        UpdateOrInsert(d.OverrideExpiresAt, d.Number);
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogException(e);
            }
        }

        void ProcessProfileOverride(Object? state)
        {
            try
            {
                Log.LogDebug("CHECK PROFILE OVERRIDE: triggered check profile override");

                string? entity;
                // Drains every due entry; the last Pop, which finds nothing due, re-arms the
                // timer.
                while ((entity = Pop()) != null)
                {
                    Log.LogTrace("Generate update event for {Value}", entity);
                    // Generate DN Modified event
                    ObjectModel.PostDNUpdateEvent(entity);
                }
                
            }
            catch (Exception e)
            {
                Log.LogException(e);
            }
        }

        public void Dispose()
        {
            UpdateOverrideTimer.Dispose();
        }
    }
}
