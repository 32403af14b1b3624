/*
 * Wraps an NpgsqlDataSource and keeps one open connection plus at most one current transaction,
 * which every command from CreateCommand is bound to. BeginTransaction starts that transaction;
 * EndTransaction commits it, and CancelTransaction disposes it without committing. EnsureIsOpen
 * runs before each transaction or command and reopens a dropped connection through the retrying
 * OpenConnection. Reopening forgets the old transaction, so later commands run outside it.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Npgsql.Access
{
    internal class DBAccess : IDBAccess
    {
        private readonly NpgsqlDataSource _data_source;
        private NpgsqlConnection? _db_conn = null;
        private NpgsqlTransaction? _curr_transact = null;

        public DBAccess(NpgsqlDataSource dataSource)
        {
            this._data_source = dataSource;
        }

        public async Task<bool> OpenConnection()
        {
            for (int retry = 0; retry < 10; ++retry)
            {
                try
                {
                    _db_conn = await _data_source.OpenConnectionAsync();

                    // A connection that comes back without the Open flag is disposed and cleared,
                    // then the loop tries again.
                    if (_db_conn.State.HasFlag(System.Data.ConnectionState.Open))
                        return true;

                    await _db_conn.DisposeAsync();
                    _db_conn = null;
                }
                catch (Exception ex)
                {
                    LoggerNet.Log.Exception(ex);
                }
                // The pause follows both exceptions and non-open results, so ten failed attempts
                // wait about twenty seconds before returning false.
                await Task.Delay(2000);
            }
            return false;
        }

        public void CloseConnection()
        {
            if (_db_conn != null)
            {
                _db_conn!.Dispose();
                _db_conn = null;
            }
        }

        public async Task<bool> EnsureIsOpen()
        {
            if (_db_conn == null || _db_conn.State.HasFlag(System.Data.ConnectionState.Open) == false)
            {
                if (_db_conn != null)
                {
                    // The transaction belonged to the broken connection, so it is dropped rather
                    // than reused; commands created after reconnecting are not part of it.
                    _curr_transact = null;
                    await _db_conn.DisposeAsync();
                    _db_conn = null;
                }
                if (!await OpenConnection())
                    return false;
                else
                    return _db_conn!.State.HasFlag(System.Data.ConnectionState.Open);
            }
            return true;
        }

        public async Task BeginTransaction()
        {
            if (!await EnsureIsOpen())
                return;
            // If the connection cannot be opened, no transaction starts and _curr_transact keeps
            // its previous value.
            _curr_transact = await _db_conn!.BeginTransactionAsync();
        }

        public async Task<NpgsqlCommand?> CreateCommand(string sql)
        {
            if (!await EnsureIsOpen())
                return null;
            // When no transaction is active, _curr_transact is null and the command runs on the
            // connection without one.
            return new NpgsqlCommand(sql, _db_conn, _curr_transact);
        }

        public async Task EndTransaction()
        {
            if (_curr_transact != null)
            {
                await _curr_transact.CommitAsync();
                await _curr_transact.DisposeAsync();
                _curr_transact = null;
            }
        }

        public async Task CancelTransaction()
        {
            if (_curr_transact != null)
            {
                // Disposing an uncommitted Npgsql transaction rolls it back, so nothing written
                // since BeginTransaction is kept.
                await _curr_transact.DisposeAsync();
                _curr_transact = null;
            }
        }
    }

}
