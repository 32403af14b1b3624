/*
 * Creates SQL clients by database type. MySQL and PostgreSQL clients share one data source per
 * distinct connection string, built on first request with the logger factory and cached in
 * concurrent dictionaries, while each SQL Server client only holds the string. Disposing the
 * factory disposes every cached data source and empties the caches, so clients created before that
 * still hold the disposed sources.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using MySqlConnector;

namespace Integration.Crm.Engine
{
    class SqlClientFactory : ISQLClientFactory, IDisposable
    {
        private readonly ILoggerFactory _loggerFactory;

        private readonly ConcurrentDictionary<string, Npgsql.NpgsqlDataSource> npgsqlDataSources = [];
        private readonly ConcurrentDictionary<string, MySqlDataSource> mySqlDataSources = [];

        public SqlClientFactory(ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
        }
        /// <summary>
        /// Cache keys are the exact connection string text, so requests with identical strings
        /// reuse one data source and any difference in the text creates another.
        /// </summary>
        public ISqlDatabaseClient CreateSQLDatabaseClient(SQLDatabaseType databaseType, string connectionString)
        {
            return databaseType switch
            {
                SQLDatabaseType.MsSQL => new MsSqlDatabaseClient(connectionString),
                SQLDatabaseType.MySQL => new MySqlDatabaseClient(mySqlDataSources.GetOrAdd(connectionString, p => new MySqlDataSourceBuilder(p).UseLoggerFactory(_loggerFactory).Build())),
                SQLDatabaseType.PostgreSQL => new PostgresqlDatabaseClient(npgsqlDataSources.GetOrAdd(connectionString, p => new Npgsql.NpgsqlDataSourceBuilder(p).UseLoggerFactory(_loggerFactory).Build())),
                _ => throw new Exception($"Invalid database type: {databaseType}")
            };
        }

        public void Dispose()
        {
            foreach (var dbDataSource in npgsqlDataSources.Values)
                dbDataSource.Dispose();
            npgsqlDataSources.Clear();

            foreach (var dbDataSource in mySqlDataSources.Values)
                dbDataSource.Dispose();
            mySqlDataSources.Clear();
        }
    }
}
