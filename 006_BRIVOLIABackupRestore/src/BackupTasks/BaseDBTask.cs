/*
 * Writes a group of database tables into the backup archive, one archive entry per table, and
 * moves progress forward once per table. A subclass fills the table lists and supplies the
 * database operation. RunAll walks the tables in list order. Tables that share a transaction group
 * key are read through one connection and one repeatable-read transaction. That transaction is
 * opened when the group's first table comes up and committed only after the loop ends. BackupTable
 * streams each table into the archive, using a custom script when one is mapped.
 */
using _BRIVOLIA.Tasks;
using System.Collections.Generic;
using ExtensionUtils;
using LoggerNet;
using System;
using Microsoft.Extensions.Logging;
using System.Data.Common;
using System.Data;

namespace _BRIVOLIA.BackupRestore.BackupTasks;

internal abstract class BaseDBTask : BaseTask
{
    public BaseDBTask(_brivoliaBackup owner)
    {
        Owner = owner;
        _action = RunAll;
    }

    protected abstract IDbOperationAsync? DbOperation { get; }

    protected List<string> Tables { get; } = new();
    /// <summary>
    /// Maps a table name to the text passed to BackupTableAsync in place of that name.
    /// </summary>
    protected Dictionary<string, string> CustomScript { get; } = new();
    /// <summary>
    /// Maps a table name to a group key. Tables with the same key share one transaction, and a
    /// table with no key is read with a null transaction.
    /// </summary>
    protected Dictionary<string, string> RequiresTransaction { get; } = new();

    protected _brivoliaBackup Owner { get; }

    public void RunAll(BaseTask ignore)
    {
        DateTime ts = DateTime.Now;

        // Returns before any connection is opened, so the finally block below has nothing to
        // release in this case.
        if (!CanContinue || DbOperation is null)
            return;

        Dictionary<string, DbTransaction> transactions = new(); 
        List<DbConnection> connections = new();

        try
        {
            foreach (string table in Tables)
            {
                if (!CanContinue)
                    break;

                DbTransaction? transaction = null;
                // A connection is opened only for the first table of a group. Later tables of that
                // group find the transaction in the dictionary and reuse it.
                if (RequiresTransaction.TryGetValue(table, out string? group) && !transactions.TryGetValue(group, out transaction))
                {
                    var con = DbOperation.CreateConnectionAsync(default).Result;
                    try
                    {
                        transaction = con.BeginTransaction(IsolationLevel.RepeatableRead);
                    }
                    catch
                    {
                        // The connection is not in the dictionary yet, so the finally block could
                        // not reach it and it has to be disposed here.
                        con.Dispose();
                        throw;
                    }
                    transactions[group] = transaction;
                    connections.Add(con);
                }
                try
                {
                    BackupTable(table, transaction);
                }
                catch (Exception ex)
                {
                    Owner.Log.LogException(ex);
                    FireError(ex);
                }
                CurrentProgressValue++;
                FireProgressChanged();
            }
            // Commits run after every table has been read, including after a break, so all tables
            // of a group see one snapshot. A failed commit is reported and the remaining commits
            // still run.
            foreach (DbTransaction t in transactions.Values)
            {
                try
                {
                    t.Commit();
                }
                catch (Exception ex)
                {
                    Owner.Log.LogException(ex);
                    FireError(ex);
                }
            }
        }
        finally
        {
            foreach (DbTransaction t in transactions.Values)
            {
                // Each transaction is disposed first, and the connections are disposed after them.
                t.Dispose();
            }
            foreach (DbConnection db in connections)
                db.Dispose();
        }

        Owner.Log.LogInformation("Task {Name} was processed for {TotalSeconds} seconds.", Name, (DateTime.Now - ts).TotalSeconds);
    }

    internal void BackupTable(string tableName, DbTransaction? transaction)
    {
        Owner.Log.LogInformation("Saving table {TableName}{Transaction}", tableName, transaction is null ? "" : " using transaction");
        // Exceptions thrown inside this callback are logged and swallowed here. A failing table is
        // therefore skipped without reaching RunAll's error handler.
        Owner.ZipDbTable(tableName, x =>
        {
            try
            {
                if (DbOperation is null)
                    throw new Exception("DbOperation is null");
                if (!CustomScript.TryGetValue(tableName, out string? script))
                    script = tableName;
                DbOperation.BackupTableAsync(script, x, transaction).Wait();
            }
            catch (Exception ex)
            {
                Owner.Log.LogException(ex);
                Owner.Log.LogWarning("Skip backup table {TableName}", tableName);
            }
        });
    }
}
