/*
 * Async database contract over Npgsql. It opens connections, copies a table to or from a stream,
 * resets a sequence, truncates tables and runs scalar or reader queries. Overloads that take an
 * NpgsqlConnection let a caller run several operations on one connection it holds. The other
 * overloads leave the connection to the implementation.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;

namespace ExtensionUtils
{
    public interface IDbOperationAsync
    {
        Task<NpgsqlConnection> CreateConnectionAsync(CancellationToken cancellationToken = default);

        Task BackupTableAsync(string fromTable, Stream outputStream, DbTransaction transactionObject = null);

        Task RestoreTableAsync(string toTable, Stream inputStream);

        Task ResetSequenceAsync(string table, string idField, string sequence);

        Task TruncateTablesAsync(params string[] tables);

        Task TruncateTablesAsync(NpgsqlConnection conn, params string[] tables);

        Task<object> ExecuteScalarAsync(string sqlQuery, NpgsqlParameter[] parameters = null, NpgsqlConnection conn = null);

        Task ExecuteReaderAsync(string sqlQuery, NpgsqlParameter[] parameters, Func<DbDataReader, Task> readAction, CancellationToken cancellationToken = default);

        Task ExecuteReaderAsync(NpgsqlConnection conn, string sqlQuery, NpgsqlParameter[] parameters, Func<DbDataReader, Task> readAction, CancellationToken cancellationToken = default);
    }
}
