/*
 * Restores the scheduled_reports table as a database restore task. It supplies the base class with
 * the table list, the table's id sequence and the database to use.
 */
using System;
using System.Collections.Generic;
using _BRIVOLIA.BackupRestore.RestoreTasks;
using _BRIVOLIA.Tasks;

namespace _BRIVOLIA.BackupRestore.RestoreTasks;

internal class RestoreScheduledReports : BaseRestoreDbTask
{
    private readonly _brivoliaRestore        _owner;

    protected override Dictionary<string, string[]> DependentTables => _dependencies;

    /// <summary>
    /// scheduled_reports is the only table restored, and it has no prerequisite tables.
    /// </summary>
    private readonly Dictionary<string, string[]> _dependencies = new()
    {
        {"scheduled_reports", Array.Empty<string>()}
    };

    protected override Dictionary<string, SequenceInfo> Sequences => _sequences;

    private readonly Dictionary<string, SequenceInfo> _sequences = new()
    {
        {"scheduled_reports", new SequenceInfo
        {
            IdField  = "id",
            Sequence = "sq_scheduled_reports"
        }}
    };

    /// <summary>
    /// Only tables listed in the dependencies map resolve to the DbMyPhone connection; any other
    /// name gets null.
    /// </summary>
    protected override global::ExtensionUtils.IDbOperationAsync GetDbFor(string name) => _dependencies.ContainsKey(name) ? _owner.DbMyPhone : null;

    public RestoreScheduledReports(_brivoliaRestore owner, params BaseTask[] depended) : base(owner, depended)
    {
        _owner = owner;
        Name = "Restoring Scheduled Reports";
        Description = "Restoring Scheduled Reports";
    }
}
