/*
 * Starts and stops live tracking of border-controller entries. Start builds the initial table from
 * the stored statistics and their runtime data and publishes it in one assignment. It then routes
 * statistics changes and runtime-data insert, update and delete events to the items manager. Stop
 * removes the subscriptions and empties the table.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.SBC
{
    internal class SbcFullTrakerService : ISbcTraker, IDisposable
    {
        readonly ILogger<SbcFullTrakerService> logger;

        /// <summary>
        /// Created on first access to Value, so the listener does not exist until Start or Stop
        /// touches it.
        /// </summary>
        readonly Lazy<PsTypeEventListener<Statistics>> Tracker = new(() => new("S_SBC"));

        public ISbcItemsManager SbcStateManager { get; }

        readonly ISbcEntries Entries;

        public SbcFullTrakerService(ILogger<SbcFullTrakerService> logger, ISbcItemsManager manager, ISbcEntries entries)
        {
            this.logger = logger;
            SbcStateManager = manager;
            Entries = entries;
        }

        public void Start()
        {
            var confs = PhoneSystem.Root.GetAll<SbcRuntimeData>();

            var firstFill = new ConcurrentDictionary<string, SBC>();

            using var withUsers = PhoneSystem.Root.InitializeStatistics("S_SBC").GetDisposer();

            foreach (var stat in withUsers)
            {
                // Statistics and runtime data are paired by their shared object ID; without a
                // match the entry starts disconnected.
                var conn = confs.FirstOrDefault(c => ((IOMSnapshot)c).ID == ((IOMSnapshot)stat).ID);
                var sbc = new SBC(logger, stat, conn);
                firstFill[sbc.Name] = sbc;
            }

            // The table is filled before handlers are attached, so change callbacks find every
            // initial entry.
            Entries.SbcEntries = firstFill;

            Tracker.Value.SetTypeHandler((stat) => { SbcStateManager.UpdateSBC(stat); },
                stat => { SbcStateManager.AddSBC(stat); },
                (stat, id) => { SbcStateManager.RemoveSBC(stat); });

            // Inserts and updates share one handler, which sets the entry's connection.
            PhoneSystem.Root.Inserted += Updated;
            PhoneSystem.Root.Updated += Updated;
            PhoneSystem.Root.Deleted += Deleted;
        }

        public void Stop()
        {
            // Pending delayed notices are cancelled before the table is cleared.
            foreach (var sbc in Entries.SbcEntries)
            {
                sbc.Value.CancelNotification();
            }

            PhoneSystem.Root.Inserted -= Updated;
            PhoneSystem.Root.Updated -= Updated;
            PhoneSystem.Root.Deleted -= Deleted;

            Tracker.Value.Dispose();

            Entries.SbcEntries.Clear();

            logger.LogInformation("Sbc traker service was stopped");
        }

        public void Dispose()
        {
            Stop();
            logger.LogInformation("Sbc traker service was disposed");
        }

        public void Updated(object sender, NotificationEventArgs e)
        {
            // Events for every entity type arrive here; only runtime-data objects are passed on.
            if (e.EntityName == "SBCRUNTIMEDATA")
            {
                if (e.ConfObject is SbcRuntimeData conn)
                {
                    SbcStateManager.SetConnection(conn);
                }
            }
        }

        public void Deleted(object sender, NotificationEventArgs e)
        {
            if (e.EntityName == "SBCRUNTIMEDATA")
            {
                if (e.ConfObject is SbcRuntimeData conn)
                {
                    SbcStateManager.RemoveConnection(conn);
                }
            }
        }
    }
}
