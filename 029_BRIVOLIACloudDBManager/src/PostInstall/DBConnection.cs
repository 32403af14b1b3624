/*
 * Opens PostgreSQL connections through Npgsql with a retry loop and a long statement timeout, then
 * runs scripts cut into separate commands at a marker comment. Each public call takes a fresh
 * connection from the Connection getter and runs every segment on it in order, with the same
 * parameter set. It then closes and clears that connection in a finally block. ExecuteScript
 * returns the scalar of the last segment, while Execute hands each row of each segment to a
 * callback through one MyRecord that wraps the live reader.
 */
using System;
using System.Collections.Generic;
using Npgsql;
using System.Threading;
using System.Data.Common;

namespace PostInstall
{
    public record DBConnectionParams(string host, int port, string dbName, string user, string password);

    public class DBConnection : _BRIVOLIACloudDBManager.IDBConnection
    {
        /// <summary>
        /// Built once in the constructor and turned into a string for every open attempt; pooling
        /// is off, so each open makes a new physical connection.
        /// </summary>
        private NpgsqlConnectionStringBuilder connectionstring;

        public DBConnection(DBConnectionParams config)
        {
            // Npgsql reads CommandTimeout in seconds, so the client lets a command run up to 6000
            // seconds.
            connectionstring = new NpgsqlConnectionStringBuilder
            {
                MinPoolSize = 0,
                MaxPoolSize = 0,
                Pooling = false,
                Host = config.host,
                Port = config.port,
                Database = config.dbName,
                Username = config.user,
                Password = config.password,
                CommandTimeout = 6000
            };
        }

        /// <summary>
        /// Each read opens and returns a new connection, which the caller owns and must dispose.
        /// </summary>
        public NpgsqlConnection Connection
        {
            get
            {
                NpgsqlConnection connection = null;
                bool isOpen = false;

                // Up to five attempts, with a one-second sleep after each failure, so a database
                // that is still starting gets about five seconds; errors in this loop are
                // swallowed.
                for (int i = 0; i < 5 && !isOpen; i++)
                {
                    try
                    {
                        connection = new NpgsqlConnection(connectionstring.ToString());
                        connection.Open();
                        isOpen = true;
                    }
                    catch
                    {
                        // Disposes the failed connection object before the next attempt, so no
                        // failed attempt leaves one behind.
                        connection?.Dispose();
                        Thread.Sleep(1000);
                    }
                }

                try
                {
                    // After five failures a sixth attempt is made outside the loop, so its
                    // exception reaches the caller instead of being swallowed.
                    if (!isOpen)
                    {
                        connection = new NpgsqlConnection(connectionstring.ToString());
                        connection.Open();
                    }

                    // PostgreSQL reads a unitless statement_timeout as milliseconds, so 6000000
                    // gives the server a 6000-second limit, the same as the client CommandTimeout.
                    using (var cmd = new NpgsqlCommand(string.Format("SET statement_timeout = {0}", 6000000), connection))
                    {
                        _ = cmd.ExecuteScalar();
                    }
                }
                catch
                {
                    // If the final open or the SET fails, the connection is closed, cleared from
                    // the pool and disposed before the rethrow, so the caller never gets a
                    // half-prepared connection.
                    if (connection != null)
                    {
                        connection.Close();
                        NpgsqlConnection.ClearPool(connection);
                        connection.Dispose();
                        connection = null;
                    }
                    throw;
                }

                return connection;
            }
        }

        public object ExecuteScript(string sqlQuery, IDictionary<string, object> parameters)
        {
            // Splits on the marker and drops empty pieces:
            // "A--SPLIT_INTO_COMMANDS--SPLIT_INTO_COMMANDSB" gives "A" and "B". An empty script
            // gives no pieces, and null is returned after a connection has been opened anyway.
            string[] words = sqlQuery.Split(new string[] { "--SPLIT_INTO_COMMANDS" }, StringSplitOptions.RemoveEmptyEntries);
            object scalarResult = null;

            using (var connection = Connection)
                try
                {
                    // Segments run in order on one connection, and each scalar overwrites the
                    // last, so only the final segment's result is returned; an exception stops the
                    // remaining segments.
                    foreach (string s in words)
                        scalarResult = ExecuteScriptInternal(connection, s, parameters);
                }
                finally
                {
                    // Close and ClearPool run even when a segment throws, before the using block
                    // disposes the connection.
                    connection.Close();
                    NpgsqlConnection.ClearPool(connection);
                }

            return scalarResult;
        }

        public void Execute(string sqlQuery, IDictionary<string, object> parameters, Action<_BRIVOLIACloudDBManager.IRecord> readAction)
        {
            // Splits the script the same way, but returns nothing; rows reach the caller only
            // through readAction.
            string[] words = sqlQuery.Split(new string[] { "--SPLIT_INTO_COMMANDS" }, StringSplitOptions.RemoveEmptyEntries);

            using (var connection = Connection)
                try
                {
                    foreach (string s in words)
                        ExecuteInternal(connection, s, parameters, readAction);
                }
                finally
                {
                    connection.Close();
                    NpgsqlConnection.ClearPool(connection);
                }
        }

        private object ExecuteScriptInternal(NpgsqlConnection connection, string sqlQuery, IDictionary<string, object> parameters)
        {
            string query = sqlQuery;

            using (var cmd = connection.CreateCommand())
            {
                // Every segment gets its own copy of the whole dictionary, bound by name; null
                // means the command has no parameters.
                if (parameters != null)
                    foreach (var kv in parameters)
                        cmd.Parameters.Add(new NpgsqlParameter(kv.Key, kv.Value));

                cmd.CommandText = query;
                return cmd.ExecuteScalar();
            }
        }

        private void ExecuteInternal(NpgsqlConnection connection, string sqlQuery, IDictionary<string, object> parameters, Action<_BRIVOLIACloudDBManager.IRecord> readAction)
        {
            using (var cmd = connection.CreateCommand())
            {
                if (parameters != null)
                    foreach (var kv in parameters)
                        cmd.Parameters.Add(new NpgsqlParameter(kv.Key, kv.Value));

                cmd.CommandText = sqlQuery;
                using (var reader = cmd.ExecuteReader())
                {
                    // One record wraps the reader for the whole result set, so the callback sees
                    // only the current row and must copy any values it wants to keep.
                    MyRecord r = new(reader);
                    try
                    {
                        // The callback runs once per row; if it throws, reading stops and the
                        // exception is rethrown after the reader closes.
                        while (reader.Read())
                            readAction(r);
                    }
                    catch
                    {
                        throw;
                    }
                    finally
                    {
                        reader.Close();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Exposes the reader's current row by column name, and the column count and names by index, so
    /// callers need no Npgsql types.
    /// </summary>
    public class MyRecord : _BRIVOLIACloudDBManager.IRecord
    {
        private DbDataReader reader;

        public MyRecord(DbDataReader r)
        {
            reader = r;
        }

        public object this [string key] => reader[key];

        public int FieldCount => reader.FieldCount;

        public string FieldName(int index) => reader.GetName(index);
    }
}
