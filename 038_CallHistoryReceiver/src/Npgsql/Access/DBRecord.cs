/*
 * Base for a row that is written in two phases through an IDBAccess. The first ExecuteAsync lets
 * the subclass fill Params in OnFillData, runs the insert and stores the scalar it returns as
 * PrimaryKey. Each later call runs an update only when a non-null update statement is produced.
 */
namespace Npgsql.Access
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    internal abstract partial class DBRecord
    {
        public readonly string Table;
        private readonly string _pk_name;
        public int PrimaryKey { get; private set; } = 0;
        public readonly Dictionary<string, DBValue> Params = new();
        /// <summary>
        /// Cleared on the first call, before the insert runs, so even a failed insert sends later
        /// calls to the update path.
        /// </summary>
        bool _first_pass = true;
        public abstract Task OnFillData(IDBAccess db, object arg);

        public DBRecord(string table, string pk_name)
        {
            Table = table;
            _pk_name = pk_name;
        }

        public DBRecord(string table) : this(table, "id") { }

        public async Task<bool> ExecuteAsync(IDBAccess db, object arg)
        {
            if (_first_pass)
            {
                await OnFillData(db, arg);
                _first_pass = false;

                string sql = BuildInsertSQL();
                LoggerNet.Log.Trace("Executing SQL: {0}", sql);
                var cmd = await db.CreateCommand(sql)!;
                // A CommandTimeout of zero makes Npgsql wait indefinitely for the statement.
                cmd!.CommandTimeout = 0;
                var res = await cmd.ExecuteScalarAsync();
                if (res == null)
                    return false;
                // The cast needs the returned scalar to be a boxed int; a bigint key would throw
                // InvalidCastException.
                PrimaryKey = (int)res;
            }
            else
            {
                string? sql = BuildUpdateSQL();
                if (sql != null)
                {
                    LoggerNet.Log.Trace("Executing SQL: {0}", sql);
                    var cmd = await db.CreateCommand(sql)!;
                    cmd!.CommandTimeout = 0;
                    await cmd.ExecuteNonQueryAsync();
                }
            }
            return true;
        }
    }
}
