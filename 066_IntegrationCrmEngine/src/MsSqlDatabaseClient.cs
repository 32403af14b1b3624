/*
 * Supplies SQL Server connections and parameters to the shared SQL execution path; each call
 * builds a new SqlConnection, which the caller opens and disposes.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace Integration.Crm.Engine
{
    class MsSqlDatabaseClient : SqlDatabaseClient
    {
        private readonly string _connectionString;

        public MsSqlDatabaseClient(string connectionString)
        {
            _connectionString = connectionString;
        }

        protected override object CreateParameter(SqlQueryParameter sqlParameter)
        {
            // The "@" prefix matches the placeholder in the statement, so key "id" binds to @id.
            return new SqlParameter("@" + sqlParameter.Key, sqlParameter.Value);
        }

        protected override DbConnection CreateConnection()
        {
            return new SqlConnection(_connectionString);
        }
    }
}
