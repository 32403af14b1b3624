/*
 * Supplies the PostgreSQL-specific connection and parameter objects, through Npgsql, for the
 * shared database access component.
 */
using System.Data.Common;
using Npgsql;

namespace CallFlow.CFD
{
    public class PostgresqlDatabaseAccessComponent : DatabaseAccessComponent
    {
        protected override DbConnection CreateConnection()
        {
            // Uses the full connection string when useConnectionString is set. Otherwise it builds
            // one from the fields, and a port of -1 becomes the PostgreSQL default 5432.
            return new NpgsqlConnection(useConnectionString ? connectionString : string.Format("Server={0};Port={1};Database={2};User Id={3};Password={4}", server, port == -1 ? 5432 : port, database, userName, password));
        }

        protected override DbParameter CreateParameter(Parameter parameter)
        {
            return new NpgsqlParameter(parameter.Name, parameter.Value);
        }

        public PostgresqlDatabaseAccessComponent(string name, ICallflow callflow, ICall myCall, string logHeader)
            : base(name, callflow, myCall, logHeader)
        {
        }
    }
}
