/*
 * Supplies MySQL connections and parameters to the shared SQL execution path, taking every
 * connection from one data source passed in at construction.
 */
#nullable enable

using System.Data.Common;
using MySqlConnector;

namespace Integration.Crm.Engine
{
    class MySqlDatabaseClient : SqlDatabaseClient
    {
        private readonly MySqlDataSource _dataSource;

        public MySqlDatabaseClient(MySqlDataSource dataSource)
        {
            _dataSource = dataSource;
        }

        protected override object CreateParameter(SqlQueryParameter sqlParameter)
        {
            // Key "id" becomes parameter "@id", matching the placeholder in the statement.
            return new MySqlParameter("@" + sqlParameter.Key, sqlParameter.Value);
        }

        protected override DbConnection CreateConnection()
        {
            return (_dataSource.CreateConnection());
        }
    }
}
