/*
 * Keeps the in-memory table of border-controller entries in step with the phone system and turns
 * changes into notifications. Statistics callbacks add, update or remove entries keyed by name,
 * and runtime-data callbacks attach or clear each entry's live connection. Both paths capture the
 * previous connection state first and hand it to CheckStatus. CheckStatus compares old and new
 * state, raises change events on the shared entries store and online or offline events on the
 * state notifier. A disconnect also schedules a delayed notice.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using SOLLAVEX.Configuration;
using ExtensionUtils;

namespace _BRIVOLIA.SBC
{
    internal class SbcEntriesManager : ISbcItemsManager, IDisposable
    {
        ILogger<SbcEntriesManager> Logger;
        private ISbcStateNotification stateNotification;
        private readonly IPhoneSystem PhoneSystem;
        /// <summary>
        /// Delay in seconds before the long-outage notice. It is read anew on every CheckStatus
        /// call, defaults to 60 and is disposed with the manager.
        /// </summary>
        private readonly IntParameter NotifyAfterSeconds;

        public SbcEntriesManager(ILogger<SbcEntriesManager> Logger, ISbcEntries sbcEntries, ISbcStateNotification NotificationState, IPhoneSystem PhoneSystem)
        {
            this.Logger = Logger;
            stateNotification = NotificationState;
            this.PhoneSystem = PhoneSystem;
            NotifyAfterSeconds = new IntParameter("TNL_CLIENT_NOTIFICATION", this.PhoneSystem, defValue: 60 );
            SbcItemStorage = sbcEntries;
        }

        public ISbcEntries SbcItemStorage { get; }

        public System.Collections.Generic.IEnumerable<SBC> GetAll()
        {
            return SbcItemStorage.SbcEntries.Values;
        }

        public void UpdateSBC(Statistics stat)
        {
            // Entries are keyed by the "__name" statistic, so updates for an unknown name or a
            // null entry are ignored.
            if (!SbcItemStorage.SbcEntries.TryGetValue(stat["__name"], out var sbg) || sbg == null)
                return;

            // Both values are captured before Load overwrites them, so old and new address and
            // connection state can be compared afterwards.
            var was_address = sbg.LocalIP;
            var was_active = sbg.HasConnection;

            Logger.LogDebug("Update SBC.{Id} '{Name}'", sbg.ID, sbg.DisplayName);
            sbg.Load(stat);

            var address_changed = !Equals(was_address, sbg.LocalIP);
            if (address_changed)
                Logger.LogInformation("SBC Local address has changed: {IpFrom} -> {IpTo}", was_address, sbg.LocalIP);

            CheckStatus(sbg, was_active, address_changed);
        }

        public void AddSBC(Statistics stat)
        {
            var name = stat["__name"];
            var display = stat["link"];

            Logger.LogInformation("Add SBC '{DisplayValue}'  and link {LinkValue}", display, name);

            // The matching runtime data is the one whose "client" value equals either the name or
            // the link value; with no match the entry starts without a connection.
            var conns = PhoneSystem.GetAll<SbcRuntimeData>();

            // Locate connection (if any)
            var conn = conns.FirstOrDefault(c => c["client"] == name || c["client"] == display);
            var new_sbc = new SBC(Logger, stat, conn);

            SbcItemStorage.SbcEntries[new_sbc.Name] = new_sbc;
        }

        public void RemoveSBC(Statistics stat)
        {
            SbcItemStorage.SbcEntries.TryRemove(stat.GetName(), out var _);
        }

        public void RemoveSBC(string name)
        {
            if (!SbcItemStorage.SbcEntries.TryRemove(name, out var _))
            {
                Logger.LogWarning("Can't remove SBC {Name}: not found", name);
            }
        }

        public void SetConnection(SbcRuntimeData conn)
        {
            var sbc = MapToSbc(conn);
            if (sbc == null)
                return;

            // Only a change from no connection raises the online event and goes through
            // CheckStatus; replacing the runtime data of an already connected entry is silent.
            var prev_conn = sbc.HasConnection;

            sbc.RunTimeData = new SBCConnection(conn, sbc);

            if (prev_conn == false)
            {
                stateNotification.Notify(sbc, new SbcStateChangedEventArgs(false));
                CheckStatus(sbc, prev_conn);
            }
        }

        public void RemoveConnection(SbcRuntimeData conn)
        {
            var sbc = MapToSbc(conn);
            if (sbc == null)
                return;
            // The previous state is read before RunTimeData is cleared, so CheckStatus sees active
            // to inactive when the entry had a connection.
            var prev_conn = sbc.HasConnection;
            sbc.RunTimeData = null;

            CheckStatus(sbc, prev_conn);

        }

        public SBC this[string index]
        {
            get { return SbcItemStorage.SbcEntries[index]; }
            set { SbcItemStorage.SbcEntries[index] = value; }
        }
        public SBC Get(string id)
        {
            if (id == null)
                return null;

            SbcItemStorage.SbcEntries.TryGetValue(id, out var res);
            return res;
        }

        SBC MapToSbc(SbcRuntimeData conn)
        {
            var sbc_id = ((IOMSnapshot)conn).ID;
            // Linear search by numeric ID. With no match, FirstOrDefault yields a default pair
            // whose Value is null, which callers treat as unknown.
            return SbcItemStorage.SbcEntries.FirstOrDefault(v => v.Value.ID == sbc_id).Value;
        }

        void CheckStatus(SBC sbc, bool was_active, bool address_changed = false)
        {
            var seconds = NotifyAfterSeconds.GetValue();

            // Reconnect path: the outage runs from LastDisconnect to now, or is zero when none was
            // recorded. With 60 seconds, a device back after 90 seconds gets true as the third
            // flag, and one back after 20 seconds gets false.
            if (was_active == false && sbc.HasConnection)
            {
                sbc.CancelNotification();

                if (sbc.LocalIP != null)
                {
                    var down_time = DateTime.UtcNow - (sbc.LastDisconnect ?? DateTime.UtcNow);
                    Logger.LogTrace("{Name} : inactive -> active, address changed = {Value}, local IP = {Ip}, down time = {Downtime}", sbc.DisplayName, address_changed, sbc.LocalIP, down_time);
                    SbcItemStorage.Notify(sbc, new SbcChangedEventArgs(true, address_changed, down_time >= TimeSpan.FromSeconds(seconds)));
                }
            }
            else if (was_active && sbc.HasConnection == false)
            {
                Logger.LogTrace("{Name} : active -> inactive, notify after {Value} seconds", sbc.DisplayName, seconds);
                // Disconnect path: an immediate change event with the third flag false, a delayed
                // one with it true after the configured seconds, then the offline event.
                SbcItemStorage.Notify(sbc, new SbcChangedEventArgs(true, address_changed, false));

                sbc.DelayedNotification(TimeSpan.FromSeconds(seconds), () =>
                {
                    Logger.LogTrace("{Name} : inactive for too long, disconnected at {Time}", sbc.DisplayName, sbc.LastDisconnect);
                    SbcItemStorage.Notify(sbc, new SbcChangedEventArgs(true, address_changed, true));
                });

                stateNotification.Notify(sbc, new SbcStateChangedEventArgs(true));
            }
            else if (address_changed)
            {
                Logger.LogTrace("{Name} : address changed", sbc.DisplayName);
                SbcItemStorage.Notify(sbc, new SbcChangedEventArgs(false, true, false));
            }
        }

        public void Dispose()
        {
            NotifyAfterSeconds.Dispose();
        }
    }
}
