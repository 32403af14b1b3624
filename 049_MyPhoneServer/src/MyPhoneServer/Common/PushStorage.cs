/*
 * Mirrors the phone system's S_PUSH statistics records in memory, grouped per extension number for
 * clients, and deletes each subscription once it has been idle longer than PushLifeTime. Reload
 * builds the whole state, and Update and UpdateDN apply later change notifications and send delta
 * messages to the affected extension. Each record's expiry, last_activity plus the lifetime, sits
 * in _allTimes, and a single one-shot timer is armed for the earliest one. All shared state is
 * guarded by locking _cachebyid, and because that lock is re-entrant, helpers lock again inside
 * callers that already hold it.
 */
using _BRIVOLIA.Push;
using ExtensionUtils;
using LoggerNet;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using SOLLAVEX.Configuration;

namespace MyPhoneServer.Common
{
    internal static class PushStorage
    {
        static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.PushStorage");
        /// <summary>
        /// Records keyed by the Statistics object's hash code. This dictionary is also the lock
        /// object for every field here.
        /// </summary>
        private static readonly Dictionary<int, Statistics> _cachebyid = [];
        /// <summary>
        /// Maps an extension number to its subscription list, which GetFullState clones; Reload
        /// replaces the whole dictionary.
        /// </summary>
        private static Dictionary<string, PushSubscriptions> _mapExtensionData = [];
        internal static TimeSpan PushLifeTime { get; set; } = TimeSpan.FromDays(7); // 7 days = 1 week is default
        /// <summary>
        /// Maps a record key to the UTC instant its subscription expires.
        /// </summary>
        static readonly Dictionary<int, DateTimeOffset> _allTimes = new();
        /// <summary>
        /// The instant the timer is armed for, or MaxValue when disarmed. When the timer fires,
        /// only entries equal to it are deleted, so entries added later with other times wait for
        /// their own trigger.
        /// </summary>
        static DateTimeOffset _timerSetTo = DateTimeOffset.MaxValue;
        /// <summary>
        /// Starts disarmed. The callback deletes, under the lock, every subscription due at
        /// _timerSetTo and re-arms for the next earliest expiry. DeleteSubscription touches only
        /// the stored record and the push transport, not _cachebyid or the extension lists.
        /// </summary>
        static readonly Timer _tmSubscriptionExpired = new(_ =>
        {
            lock(_cachebyid)
            {
                // since we have overlapping timer intervals, we have to remove ones that match TimerSetTo value
                foreach (var kvp in _allTimes.Where(x => x.Value == _timerSetTo).ToArray())
                {
                    _allTimes.Remove(kvp.Key);
                    // find an object
                    if (_cachebyid.TryGetValue(kvp.Key, out var obj))
                    {
                        DeleteSubscription(obj);
                    }
                }
                SetNextTrigger();
            }
        }, null, Timeout.Infinite, Timeout.Infinite);

        public static Statistics GetById(int id)
        {
            lock(_cachebyid)
            {
                // Returns null for an unknown key.
                return _cachebyid.TryGetValue(id, out var val) ? val : null;
            }
        }

        /// <summary>
        /// Opens or creates the record named from the extension and destination address, e.g. 101
        /// and abc give 101.abc, so one address keeps one record per extension. Only fields whose
        /// value differs are written. A null extension returns at once, and any exception is caught
        /// and discarded.
        /// </summary>
        public static void RefreshSubscription(string extNumber, MyPhone.Notifications.PushSubscriptionData data)
        {
            if (extNumber == null)
            {
                return;
            }

            try
            {
                string objectName = $"{extNumber}.{data.DestinationAddress}";
                using var oObj = PhoneSystem.Root.CreateStatistics("S_PUSH", objectName);
                if (oObj["extension"] != extNumber)
                {
                    oObj["extension"] = extNumber;
                }

                if (oObj["delivery_type"] != data.DeliveryType)
                {
                    oObj["delivery_type"] = data.DeliveryType;
                }

                if (oObj["destination_address"] != data.DestinationAddress)
                {
                    oObj["destination_address"] = data.DestinationAddress;
                }

                if (oObj["instance"] != data.Instance)
                {
                    oObj["instance"] = data.Instance;
                }

                if (oObj["model_name"] != data.ModelName)
                {
                    oObj["model_name"] = data.ModelName;
                }

                if (oObj["custom_name"] != data.CustomName)
                {
                    oObj["custom_name"] = data.CustomName;
                }

                if (oObj["options"] != data.Options)
                {
                    oObj["options"] = data.Options;
                }

                // always update, since we need to matain the lifespan of the object
                oObj["last_activity"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH\\:mm\\:ss", CultureInfo.InvariantCulture);
                // The timestamp above is UTC in the exact pattern LastActivityUpdated parses, so
                // the record's new expiry becomes this moment plus PushLifeTime.
                oObj.update(true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Callers must hold the lock on _cachebyid. Expiries that have already passed are handled
        /// here at once, one instant at a time, until the earliest remaining one lies in the
        /// future. The timer is then armed for that one, or stopped when none remain. Example: with
        /// expiries one hour ago and in two hours, the first subscription is deleted now and the
        /// timer is armed for two hours.
        /// </summary>
        private static void SetNextTrigger()
        {
            // we have overlapping triggers of the timer, while a timer listener could be already executing.
            // hence we have to skip subscriptions that expire at the same time. THey will be deleted
            // when the timer will be executed again (in the timer, we compare the time expiration with the one that we have set

            if (_allTimes.Count > 0)
            {
                _timerSetTo = _allTimes.Min(x => x.Value);
                while (_timerSetTo <= DateTimeOffset.UtcNow)
                {
                    foreach (var kvp in _allTimes.Where(x => x.Value == _timerSetTo).ToArray())
                    {
                        _allTimes.Remove(kvp.Key);
                        // find an object
                        if (_cachebyid.TryGetValue(kvp.Key, out var obj))
                        {
                            DeleteSubscription(obj);
                        }
                    }

                    if (_allTimes.Count > 0)
                    {
                        _timerSetTo = _allTimes.Min(x => x.Value);
                    }
                    else
                    {
                        _timerSetTo = DateTimeOffset.MaxValue;
                    }
                }
            }

            // next trigger must be run
            if (_allTimes.Count > 0)
            {
                // One-shot arming, so only the next call here arms it again.
                _tmSubscriptionExpired.Change(_timerSetTo - DateTimeOffset.UtcNow, Timeout.InfiniteTimeSpan);
                Log.LogInformation("Set next PUSH expiration trigger at: {Value}", _timerSetTo);
            }
            else
            {
                _timerSetTo = DateTimeOffset.MaxValue;
                _tmSubscriptionExpired.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                Log.LogInformation("No PUSH subscriptions left. Timer is stopped.");
            }
        }

        /// <summary>
        /// Deletes the record named extension.sessionid if one is stored. An ID of 0 is treated as
        /// no stored record, so nothing is deleted then.
        /// </summary>
        internal static void DeleteFakeSubscription(string ext, string sessionid)
        {
            string objectName = $"{ext}.{sessionid}";
            using var stat = PhoneSystem.Root.CreateStatistics("S_PUSH", objectName);
            if (stat.ID != 0)
            {
                stat.Delete();
            }
        }

        /// <summary>
        /// For delivery types other than V and F, first sends one urgent push whose content
        /// callback ignores its arguments and always returns "type":3; a null task sends nothing.
        /// It then logs, reports audit event 10030 under the extension's primary group with number,
        /// model and custom name, and deletes the stored record.
        /// </summary>
        private static void DeleteSubscription(Statistics stat)
        {
            string del_type = stat["delivery_type"];
            if (del_type != "V" && del_type != "F")
            {
                PushTask task = InjectionVariables.PushTransport.CreatePushTask(stat, (string t, int x) => "\"type\":" + 3, "normal", false, MessageTypes.Delete, CancellationToken.None);
                if (task != null)
                {
                    InjectionVariables.PushTransport.Run(task);
                }
            }

            string num = stat["extension"];
            Log.LogInformation("Deleting expired PUSH subscription of extension {Number}, device {ModelName}{CustomName}",
                num,
                stat["model_name"], stat["custom_name"]);
            string pgroup = PhoneSystem.Root.GetPrimaryGroupNumber(num);
            PhoneSystem.Root.ReportLogEvent(PhoneSystem.LogEventEntryType.SuccessAudit, "Web Manager", 10030, pgroup, new[]
            {
                num, stat["model_name"], stat["custom_name"]
            }, false);
            stat.Delete();
        }

        /// <summary>
        /// Replaces the key's expiry by removing the old one, then parsing last_activity as UTC and
        /// adding PushLifeTime. Example: activity at 08:00 UTC with a 7-day lifetime expires at
        /// 08:00 UTC seven days later. A null or malformed value leaves the key with no expiry, so
        /// the timer never deletes it. Both steps take the lock themselves, so this works whether
        /// or not the caller holds it.
        /// </summary>
        private static void LastActivityUpdated(int id, string newDt)
        {
            LastActivityDeleted(id);
            if (DateTimeOffset.TryParseExact(newDt, "yyyy-MM-dd HH\\:mm\\:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dt))
            {
                dt = dt.ToUniversalTime().Add(PushLifeTime);
                lock(_cachebyid)
                {
                    _allTimes.Add(id, dt);
                    SetNextTrigger();
                }
            }
        }

        /// <summary>
        /// Re-arms the timer only when an entry was actually removed; an unknown key changes
        /// nothing.
        /// </summary>
        private static void LastActivityDeleted(int id)
        {
            lock(_cachebyid)
            {
                if (_allTimes.TryGetValue(id, out _))
                {
                    if (_allTimes.Remove(id))
                    {
                        SetNextTrigger();
                    }
                }
            }
        }

        /// <summary>
        /// Returns a deep copy made with protobuf-net, so changes by callers never reach the shared
        /// list. An unknown extension throws inside the try, is logged, and yields an empty
        /// FullUpdate message instead.
        /// </summary>
        public static PushSubscriptions GetFullState(string extNumber)
        {
            try
            {
                lock(_cachebyid)
                {
                    return Serializer.DeepClone(_mapExtensionData[extNumber]);
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
            }

            return new PushSubscriptions
            {
                Action = ActionType.FullUpdate,
            };
        }

        /// <summary>
        /// A deleted DN loses its list, and every cached record with its number is dropped from the
        /// cache and the expiry schedule and deleted from storage. An inserted or updated Extension
        /// gets an empty list if it has none; other DN types and existing lists are left alone. A
        /// null DN or number does nothing.
        /// </summary>
        public static void UpdateDN(Operation op, DN obj)
        {
            try
            {
                string num = obj?.Number;
                if (num != null)
                {
                    lock(_cachebyid)
                    {
                        if (op == Operation.Deleted)
                        {
                            _mapExtensionData.Remove(num);
                            // delete all subscriptions
                            foreach(var kvp in _cachebyid.Where(x=>x.Value["extension"] == num).ToArray())
                            {
                                _cachebyid.Remove(kvp.Key);
                                LastActivityDeleted(kvp.Key);
                                kvp.Value.Delete();
                            }
                        }
                        else if(obj is Extension && !_mapExtensionData.ContainsKey(num))
                        {
                            _mapExtensionData.Add(num, new PushSubscriptions { Action = ActionType.FullUpdate });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
            }
        }

        public static void Reload()
        {
            try
            {
                lock(_cachebyid)
                {
                    // The lifetime is given in whole days, e.g. 30 gives 30 days. A missing or
                    // non-integer parameter gives 7.
                    if(int.TryParse(PhoneSystem.Root.GetParameterValue("PUSH_SUBSCRIPTION_LIFETIME"), out int val))
                    {
                        PushLifeTime = TimeSpan.FromDays(val);
                    }
                    else
                    {
                        PushLifeTime = TimeSpan.FromDays(7);
                    }

                    // Everything is cleared and the timer stopped before rebuilding, so no expiry
                    // from the previous state can fire against the new one.
                    _tmSubscriptionExpired.Change(Timeout.Infinite, Timeout.Infinite);
                    _allTimes.Clear();
                    _timerSetTo = DateTimeOffset.MaxValue;
                    _cachebyid.Clear();
                    _mapExtensionData.Clear();

                    using (var extBase = PhoneSystem.Root.GetExtensions().GetDisposer())
                    {
                        // Every extension starts with an empty FullUpdate list. A duplicate number
                        // makes ToDictionary throw, which is logged below and leaves the rebuild
                        // unfinished.
                        _mapExtensionData = extBase.ToDictionary(x => x.Number, x => new PushSubscriptions { Action = ActionType.FullUpdate });
                    }

                    foreach (Statistics snapshot in PhoneSystem.Root.InitializeStatistics("S_PUSH"))
                    {
                        _cachebyid[snapshot.GetHashCode()] = snapshot;
                        // Scheduling runs per record inside the loop, so records already idle past
                        // the lifetime are deleted through SetNextTrigger while loading. A record
                        // whose extension has no list is still cached and scheduled, only not
                        // listed.
                        LastActivityUpdated(snapshot.GetHashCode(), snapshot["last_activity"]);

                        // deal with data subscriptions
                        string ext = snapshot["extension"];
                        if (_mapExtensionData.TryGetValue(ext, out var data))
                        {
                            data.Items.Add(new PushSubscription(snapshot));
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Log.LogException(ex);
            }
        }

        /// <summary>
        /// Applies one record's change notification, then sends the affected extension a delta
        /// message outside the lock. The cache is keyed by GetHashCode but looked up here by RecID,
        /// and list entries are matched by Id against RecID, so these values must agree for a
        /// record.
        /// </summary>
        public static void Update(Operation op, NotificationEventArgs args)
        {
            switch (op)
            {
                case Operation.Deleted:
                    {
                        MyExtensionInfo deleteInfo = null;
                        lock (_cachebyid)
                        {
                            if (_cachebyid.TryGetValue(args.RecID, out var objOld))
                            {
                                _cachebyid.Remove(args.RecID);
                                string extOld = objOld["extension"];

                                LastActivityDeleted(args.RecID);

                                if (_mapExtensionData.TryGetValue(extOld, out var dataOld))
                                {
                                    var foundexis = dataOld.Items.FirstOrDefault(x => x.Id == args.RecID);
                                    if (foundexis != null)
                                    {
                                        using (var dn = PhoneSystem.Root.GetDNByNumber(extOld))
                                        {
                                            deleteInfo = new MyExtensionInfo
                                            {
                                                Action = ActionType.Updated,
                                                Id = dn.ID,
                                                Subscriptions = new PushSubscriptions
                                                {
                                                    Action = ActionType.Updated,
                                                }
                                            };
                                            deleteInfo.Subscriptions.Items.Add(new PushSubscription
                                            {
                                                Id = args.RecID,
                                                Action = ActionType.Deleted
                                            });
                                        }
                                        dataOld.Items.Remove(foundexis);
                                    }
                                }
                            }
                        }
                        // Set only when the extension's list held the record, so a record without
                        // a listed entry is removed without notifying anyone.
                        if (deleteInfo?.Id != null)
                        {
                            ClientManager.NotifyClientSync(deleteInfo.Id.Value, deleteInfo);
                        }
                    }
                    break;
                case Operation.Inserted:
                case Operation.Updated:
                    if (args.ConfObject is Statistics stat)
                    {
                        // Scheduled before the lock below; LastActivityUpdated takes the lock
                        // itself.
                        LastActivityUpdated(stat.GetHashCode(), stat["last_activity"]);

                        MyExtensionInfo foundNull = null;
                        lock (_cachebyid)
                        {
                            _cachebyid[stat.GetHashCode()] = stat;

                            // deal with data subscriptions
                            string ext = stat["extension"];
                            if (_mapExtensionData.TryGetValue(ext, out var data))
                            {
                                // An existing entry is replaced rather than edited, so the list
                                // keeps one entry per record and the message carries the
                                // subscription's new full state.
                                var found = data.Items.FirstOrDefault(x => x.Id == args.RecID);
                                if (found != null)
                                {
                                    data.Items.Remove(found);
                                }
                                PushSubscription psData = new PushSubscription(stat);
                                data.Items.Add(psData);
                                using (var dn = PhoneSystem.Root.GetDNByNumber(ext))
                                {
                                    foundNull = new MyExtensionInfo
                                    {
                                        Action = ActionType.Updated,
                                        Id = dn.ID,
                                        Subscriptions = new PushSubscriptions
                                        {
                                            Action = ActionType.Updated,
                                        }
                                    };
                                    foundNull.Subscriptions.Items.Add(psData);
                                }
                            }
                        }
                        // No message is sent when the record's extension has no list.
                        if (foundNull is not null && foundNull.Id is not null)
                        {
                            ClientManager.NotifyClientSync(foundNull.Id.Value, foundNull);
                        }
                    }
                    break;
            }
        }
    }
}
