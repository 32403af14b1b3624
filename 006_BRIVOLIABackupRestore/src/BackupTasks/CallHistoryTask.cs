/*
 * Saves the call-history tables to the archive unless the backup options exclude call history. The
 * five cl_ tables share transaction group "1", so they are read from one consistent snapshot. The
 * three callcent tables are read without a transaction.
 */
using _BRIVOLIA.Tasks;
using ExtensionUtils;

namespace _BRIVOLIA.BackupRestore.BackupTasks
{
    internal class CallHistoryTask : BaseDBTask
    {
        public CallHistoryTask(_brivoliaBackup owner) : base(owner)
        {
            this.Name = "Saving Call History";
            this.Description = "Saving Call History...";
            this.HasProgress = true;
            CurrentProgressValue = 0L;
            SkipTask = () => !owner.Options.IncludeCallHistory;

            Tables.Add("callcent_ag_dropped_calls");
            Tables.Add("callcent_ag_queuestatus");
            Tables.Add("callcent_queuecalls");
            Tables.Add("cl_calls");
            Tables.Add("cl_party_info");
            Tables.Add("cl_participants");
            Tables.Add("cl_segments");
            Tables.Add("cl_quality");

            // cl_calls is the first grouped table in list order, so it opens the shared
            // transaction and the other four tables reuse it.
            RequiresTransaction["cl_calls"] = "1";
            RequiresTransaction["cl_participants"] = "1";
            RequiresTransaction["cl_party_info"] = "1";
            RequiresTransaction["cl_segments"] = "1";
            RequiresTransaction["cl_quality"] = "1";

            // Each table adds one progress step, so the maximum is the eight tables listed above.
            MaxProgressValue = Tables.Count;
            MaxProgressFixed = true;
        }

        protected override IDbOperationAsync? DbOperation => Owner.DbCallHistory;
    }
}
