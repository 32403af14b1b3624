/*
 * Keeps one long counter per value of the enum T and pushes the counters to a named statistics
 * object once per batch of changes. Setters write counters under the _counters lock and call
 * Update, which schedules a single flush 900 ms after the first change. The flush copies the
 * counters, writes only those that differ from the last values sent, keyed by enum member name,
 * and commits. _sync keeps flushes apart from RecreateStatistics, which swaps in a fresh
 * statistics object of the same name.
 */
using System;

using SOLLAVEX.Configuration;
using _BRIVOLIA.ExtensionUtils;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace _BRIVOLIA.QueueManager
{
    // updates statistics counters indexed by enum values
    // async update with no delay results in inconsistent stats
    // so this is sending statistics not very often, like once in 900ms
    public class EnumBasedSnapshot<T>
    {
        private readonly object _sync = new();

        private Statistics _stat;

        private readonly long[] _counters;
        private readonly long[] _prevValues;
        private readonly long[] _countersCopy;

        private bool _willBeProcessed;

        public EnumBasedSnapshot(ILogger<EnumBasedSnapshot<T>> logger, IPhoneSystem phoneSystem, string stat_name)
        {
            this.logger = logger;
            this.phoneSystem = phoneSystem;
            this._stat = phoneSystem.CreateStatistics(stat_name);
            var vals = typeof(T).GetEnumValues();
            // Sized from T's values and indexed by casting them to int, so T must be an enum whose
            // values run from 0 to count-1.
            this._counters = new long[vals.Length];
            this._prevValues = new long[vals.Length];
            // Starting at -1 makes every counter, which begins at 0, differ on the first flush, so
            // all of them are written then.
            for (var i = 0; i < this._prevValues.Length; i++)
                this._prevValues[i] = -1;

            this._countersCopy = new long[vals.Length];
        }

        #region Stat update
        // recreate statistics object
        internal void RecreateStatistics()
        {
            lock (_sync)
            {
                // The new object takes over the old content, so counters not changed since the
                // last flush keep their values. Update then schedules a flush that writes into the
                // new object.
                var new_stat = phoneSystem.CreateStatistics(_stat.GetName());
                new_stat.Content = _stat.Content;
                _stat = new_stat;
                Update();
            }
        }

        internal void SetCounter(T name, long val)
        {
            lock (_counters)
            {
                var idx = (int)(object)name;

                _counters[idx] = val;

                Update();
            }
        }

        internal long GetCounter(T name)
        {
            lock (_counters)
            {
                return _counters[(int)(object)name];
            }
        }

        internal void IncCounter(T name)
        {
            AddCounter(name, 1);
        }

        internal void DecCounter(T name)
        {
            AddCounter(name, -1);
        }

        internal void AddCounter(T name, long val)
        {
            lock (_counters)
            {
                // GetCounter and SetCounter re-enter this lock. Holding it across both the read
                // and the write keeps concurrent increments from being lost.
                SetCounter(name, GetCounter(name) + val);
            }
        }

        // set max value
        internal void SetMaxValue(T name, long val)
        {
            lock (_counters)
            {
                // Keeps a running maximum: an equal or smaller value changes nothing and schedules
                // no flush.
                if (GetCounter(name) >= val)
                    return;

                SetCounter(name, val);
            }
        }

        // set update when counters changed (asynchronous)
        private void Update()
        {
            lock (_counters)
            {
                // Only the first change after a flush starts a timer. For example, 50 increments
                // within 900 ms produce one flush carrying the final totals.
                if (_willBeProcessed)
                    return;

                _willBeProcessed = true;
            }

            var delayedUpdate = Task.Delay(900);
            delayedUpdate.ContinueWith(t =>
            {
                try
                {
                    lock (_sync)
                    {
                        lock (_counters)
                        {
                            // Cleared in the same lock as the copy, so a change made after the
                            // copy schedules another flush rather than being missed.
                            _willBeProcessed = false;
                            Array.Copy(_counters, _countersCopy, _counters.Length);
                        }
                        var changed = false;

                        // The comparison works on the copy outside the counters lock, so setters
                        // are not blocked while the statistics object is written.
                        for (var i = 0; i < _countersCopy.Length; i++)
                        {
                            if (_prevValues[i] != _countersCopy[i])
                            {
                                _stat[((T)(object)i).ToString()] = _countersCopy[i].ToString();
                                changed = true;
                            }
                        }

                        // update real counters
                        if (changed)
                        {
                            _stat.update();
                            // _prevValues moves forward only after update succeeds. If update
                            // throws, those counters are sent again on the next flush.
                            Array.Copy(_countersCopy, _prevValues, _countersCopy.Length);
                        }
                    }
                }
                catch (Exception e)
                {
                    LogMessages.Exception(logger, "Stat.Update", e);

                    foreach (var i in _stat?.Content ?? [])
                    {
                        logger.LogTrace("** {Key} = {Value}", i.Key, i.Value);
                    }
                }
            });
        }
        #endregion

        private readonly ILogger<EnumBasedSnapshot<T>> logger;
        private readonly IPhoneSystem phoneSystem;
    }
}
