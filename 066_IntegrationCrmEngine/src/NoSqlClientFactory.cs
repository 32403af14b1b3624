/*
 * Maps a NoSQL database type to a client bound to the given connection string and passes the
 * logger factory to it; only MongoDB is supported, and any other type throws.
 */
using Microsoft.Extensions.Logging;

namespace Integration.Crm.Engine
{
    class NoSqlClientFactory(ILoggerFactory loggerFactory) : INoSQLClientFactory
    {
        public INoSqlDatabaseClient CreateNoSQLDatabaseClient(NoSQLDatabaseType databaseType, string connectionString)
        {
            return databaseType switch
            {
                NoSQLDatabaseType.MongoDB => new MongoDatabaseClient(loggerFactory, connectionString),
                _ => throw new Exception($"Invalid database type: {databaseType}")
            };
        }
    }
}
