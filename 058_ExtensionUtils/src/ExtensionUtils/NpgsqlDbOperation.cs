/*
 * Runs PostgreSQL work through one Npgsql data source: scalar queries, row-by-row reads,
 * truncation, sequence resets, and CSV export and import of whole tables via COPY. Operations that
 * open their own connection go through the retrying CreateConnectionAsync and dispose that
 * connection when done; overloads taking a connection leave it open for the caller.
 * RestoreTableAsync reads the CSV header line off the input, checks it and uses it as the column
 * list, and adds any pv_ columns. It then replays the header and the rest of the stream into COPY.
 * Timeout is the command timeout in seconds and, times 1000, the COPY stream timeout in
 * milliseconds.
 */
using Npgsql;
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ExtensionUtils
{
    public class NpgsqlDbOperation : IDbOperationAsync
    {
        private NpgsqlDataSource _npgsqlData;

        public NpgsqlDbOperation(NpgsqlDataSource npgsqlData)
        {
            this._npgsqlData = npgsqlData;
            // 9999 seconds for commands; COPY streams get the same number in milliseconds.
            this.Timeout = 9999;
        }

        public static IDbOperationAsync Create(ApplicationConfiguration applicationConfiguration)
        {
            var dsBuilder = new NpgsqlDataSourceBuilder(applicationConfiguration.DBConnectionString);
            return new NpgsqlDbOperation(dsBuilder.Build());
        }

        public int Timeout { get; set; }

        public async Task<NpgsqlConnection> CreateConnectionAsync(CancellationToken cancellationToken = default)
        {
            Exception lastEx = null;
            // Up to 10 attempts with a 3-second wait after each failed one, about 30 seconds in
            // all; the wait also stops on cancellation.
            for (var i = 0; i < 10; i++)
            {
                try
                {
                    var conn = await _npgsqlData.OpenConnectionAsync(cancellationToken);
                    if (conn.State.HasFlag(ConnectionState.Open))
                        return conn;

                    // A connection that comes back but isn't in the Open state is closed, and the
                    // attempt counts as failed.
                    conn.Close();
                    conn = null;
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                }

                await Task.Delay(3000, cancellationToken);
            }

            if (lastEx != null)
            {
                // The last connection error is rethrown; the generic message is used only when no
                // attempt threw.
                throw lastEx;
            }

            throw new Exception("10 failed attempts to connect to DB during last 30 seconds");
        }

        public async Task BackupTableAsync(string fromTable, Stream outputStream, DbTransaction transactionObject = null)
        {
            // HEADER puts the column names on the first line, which RestoreTableAsync reads back
            // as its column list.
            string query = $"COPY {fromTable} TO STDOUT WITH CSV HEADER";
            if (transactionObject != null)
            {
                // A given transaction must be an Npgsql one with a connection; the export then
                // runs on that connection, which stays with the caller.
                var npgsqlTransaction = transactionObject as NpgsqlTransaction;
                if (npgsqlTransaction == null || npgsqlTransaction.Connection == null)
                {
                    throw new ArgumentException("Invalid transaction", nameof(transactionObject));
                }
                using var exporter = (StreamReader)npgsqlTransaction.Connection.BeginTextExport(query);
                await exporter.BaseStream.CopyToAsync(outputStream);
            }
            else
            {
                var connDB = await CreateConnectionAsync();
                await using (connDB)
                {
                    var exporter = (StreamReader)connDB.BeginTextExport(query);
                    using (exporter)
                    {
                        exporter.BaseStream.ReadTimeout = exporter.BaseStream.WriteTimeout = Timeout * 1000;
                        await exporter.BaseStream.CopyToAsync(outputStream);
                    }
                }
            }
        }

        public Task ResetSequenceAsync(string table, string idField, string sequence)
        {
            // Sets the sequence to the largest id in the table, or 1 when it's empty; with rows
            // setval marks the value as used, so with MAX 41 the next nextval returns 42, and for
            // an empty table the next nextval returns 1.
            var query =
                $"SELECT setval('{sequence}', (SELECT case when MAX({idField}) is null then 1 else MAX({idField}) end FROM {table}), (SELECT MAX({idField}) is not null FROM {table}))";
            return ExecuteScalarAsync(query, null);
        }

        public async Task<object> ExecuteScalarAsync(string sqlQuery, NpgsqlParameter[] parameters = null,
            NpgsqlConnection conn = null)
        {
            // The connection is disposed in finally only when this method opened it.
            var connDB = conn ?? await CreateConnectionAsync();
            try
            {
                await using var cmd = connDB.CreateCommand();
                cmd.CommandText = sqlQuery;
                cmd.CommandTimeout = Timeout;
                if (parameters != null)
                    cmd.Parameters.AddRange(parameters);
                return await cmd.ExecuteScalarAsync();
            }
            finally
            {
                if (conn == null)
                    await connDB.DisposeAsync();
            }
        }

        public async Task RestoreTableAsync(string toTable, Stream inputStream)
        {
            var ms = await GetColumnsAsync(inputStream);
            string columns = Encoding.UTF8.GetString(ms.ToArray()).Trim();
            // An empty first line means there's nothing to restore.
            if (string.IsNullOrEmpty(columns))
            {
                return;
            }

            // Each header name must be a plain identifier, because the list is put into ALTER
            // TABLE and COPY statements as text.
            if (columns.Split(',').Any(c => !Regex.IsMatch(c.Trim(), "^[A-Za-z_][A-Za-z0-9_$]*$")))
                throw new ArgumentException("Invalid column list", nameof(inputStream));

            var connDB = await CreateConnectionAsync();
            await using (connDB)
            {
                // The file's pv_ columns may not exist in the table yet, so they are added before
                // COPY names them.
                await AddDynamicColumnsAsync(connDB, toTable, columns);
                await using var importer = connDB.BeginTextImport($"COPY {toTable} ({columns}) FROM STDIN WITH CSV HEADER");
                var sw = (StreamWriter)importer;
                sw.BaseStream.ReadTimeout = sw.BaseStream.WriteTimeout = Timeout * 1000;
                // The header was already read off inputStream, so it's written first; COPY's
                // HEADER option skips it and the data rows follow.
                await ms.CopyToAsync(sw.BaseStream);
                await inputStream.CopyToAsync(sw.BaseStream);
            }
        }

        private async Task AddDynamicColumnsAsync(NpgsqlConnection connDB, string table, string columns)
        {
            // Names are taken as split, without trimming.
            var dynamicColumns = columns.Split(',').Where(x => x.StartsWith("pv_", StringComparison.Ordinal));
            foreach (var column in dynamicColumns)
            {
                // Each pv_ column is added as character varying on its own; any failure, such as
                // the column already existing, is swallowed so the other columns and the import go
                // on.
                try
                {
                    await using var command = connDB.CreateCommand();
                    command.CommandTimeout = Timeout;
                    command.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} character varying";
                    await command.ExecuteScalarAsync();
                }
                catch
                {
                }
            }
        }

        public async Task TruncateTablesAsync(params string[] tables)
        {
            using var connDB = await CreateConnectionAsync();
            await TruncateTablesAsync(connDB, tables);
        }

        public Task TruncateTablesAsync(NpgsqlConnection conn, params string[] tables)
        {
            // All tables go into one statement, e.g. truncate table a,b.
            return ExecuteScalarAsync($"truncate table {string.Join(",", tables)}", null, conn);
        }

        public async Task ExecuteReaderAsync(string sqlQuery, NpgsqlParameter[] parameters,
            Func<DbDataReader, Task> readAction, CancellationToken cancellationToken = default)
        {
            using var connDB = await CreateConnectionAsync(cancellationToken);
            await ExecuteReaderAsync(connDB, sqlQuery, parameters, readAction, cancellationToken);
        }

        public async Task ExecuteReaderAsync(NpgsqlConnection conn, string sqlQuery, NpgsqlParameter[] parameters,
            Func<DbDataReader, Task> readAction, CancellationToken cancellationToken = default)
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandTimeout = Timeout;
            cmd.CommandText = sqlQuery;
            if (parameters != null)
                cmd.Parameters.AddRange(parameters);
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            // readAction is awaited for each row before the next row is read.
            while (await reader.ReadAsync(cancellationToken))
                await readAction(reader);
        }

        /// <summary>
        /// Reads the input a byte at a time up to and including the first newline, or to end of
        /// stream, so the input is left at the first data row; the copy is rewound for reading.
        /// </summary>
        private static async Task<MemoryStream> GetColumnsAsync(Stream inputStream)
        {
            bool shouldBreak = false;
            MemoryStream ms = new MemoryStream();
            do
            {
                int b = inputStream.ReadByte();
                if (b == -1)
                {
                    shouldBreak = true;
                }
                else
                {
                    ms.WriteByte((byte)b);
                    if (b == '\n')
                    {
                        shouldBreak = true;
                    }
                }
            } while (!shouldBreak);

            await ms.FlushAsync();
            ms.Seek(0, SeekOrigin.Begin);
            return ms;
        }
    }
}
