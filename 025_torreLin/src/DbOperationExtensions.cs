/*
 * Builds a progress-reporting task that runs PostgreSQL maintenance over one connection. It can
 * run a vacuum command on each listed table, REINDEX TABLE on each table, and a whole-database
 * vacuum and reindex, each step optional. DoMaintenanceAsync does the work.
 * CreateMaintenanceTaskAsync wraps it in a BaseTask whose action waits on it and whose counter
 * advances once per statement.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Npgsql;
using ExtensionUtils;
using _BRIVOLIA.Tasks;

namespace _torreLin
{
    static public class DbOperationExtensions
    {
        static async Task DoMaintenanceAsync(this NpgsqlDataSource db, ILogger logger, BaseTask x, string[] tables, bool includeSystemTables, string? vacuumCommand, bool doReindex)
        {
            using NpgsqlConnection connDB = await db.OpenConnectionAsync();
            // A null or blank command skips the vacuum pass entirely. Otherwise the command text
            // is followed by a space and the table name, for example "VACUUM FULL FREEZE ANALYZE
            // cl_calls".
            if (!string.IsNullOrWhiteSpace(vacuumCommand))
            {
                foreach (var item in tables)
                {
                    logger.LogInformation("Vacuum is in progress for table {Value}", item);
                    using var cmd = connDB.CreateCommand();
                    cmd.CommandText = vacuumCommand + " " + item;
                    await cmd.ExecuteScalarAsync();
                    // Each completed statement moves progress by one and notifies listeners.
                    ++x.CurrentProgressValue;
                    x.FireProgressChanged();
                }
            }

            if (doReindex)
            {
                foreach (var item in tables)
                {
                    logger.LogInformation("Reindexing is in progress for table {Value}", item);
                    using var cmd = connDB.CreateCommand();
                    cmd.CommandText = "REINDEX TABLE " + item;
                    await cmd.ExecuteScalarAsync();
                    ++x.CurrentProgressValue;
                    x.FireProgressChanged();
                }
            }

            // The last two steps act on the whole database rather than on the listed tables.
            if (includeSystemTables)
            {
                logger.LogInformation("Vacuum of all system tables");
                using (var cmd = connDB.CreateCommand())
                {
                    cmd.CommandText = "VACUUM FULL FREEZE ANALYZE;";
                    await cmd.ExecuteScalarAsync();

                    ++x.CurrentProgressValue;
                    x.FireProgressChanged();
                }

                logger.LogInformation("Reindexing of all system tables");
                using (var cmd = connDB.CreateCommand())
                {
                    cmd.CommandText = "reindex database database_single;";
                    await cmd.ExecuteScalarAsync();
                    ++x.CurrentProgressValue;
                    x.FireProgressChanged();
                }
            }
        }
        static public BaseTask CreateMaintenanceTaskAsync(this NpgsqlDataSource db, ILogger logger, string[] tables, bool includeSystemTables, string? vacuumCommand, bool doReindex)
        {
            BaseTask _task = new BaseTask((x) =>
            {
                // The action blocks until every statement has finished; an exception from any
                // statement surfaces through Wait.
                DoMaintenanceAsync(db, logger, x, tables, includeSystemTables, vacuumCommand, doReindex).Wait();
            })
            {
                HasProgress = true,
                CurrentProgressValue = 0,
                MaxProgressValue = (string.IsNullOrWhiteSpace(vacuumCommand) ? 0 : tables.Length) + (doReindex ? tables.Length : 0) + (includeSystemTables ? 2 : 0),
                MaxProgressFixed = true,
                Name = "Maintenance task"
            };
            return _task;
        }


    }
}
