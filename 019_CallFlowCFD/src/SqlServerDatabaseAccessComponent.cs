/*
 * Supplies the SQL Server connection and parameter objects that the base database step asks for. A
 * connection comes either from the configured connection string or from separate server, port,
 * database and credential fields. Parameters get an @ prefix, so SQL text refers to them as @Name.
 */
using System.Data.Common;

using System.Net.Mail;
using System.Net.Http;
using Npgsql;
using Microsoft.Data.SqlClient;

namespace CallFlow.CFD
{
    public class SqlServerDatabaseAccessComponent : DatabaseAccessComponent
    {
        protected override DbConnection CreateConnection()
        {
            if (useConnectionString == true)
            {
                SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
                return new SqlConnection(connectionStringBuilder.ToString());
            }
            else
            {
                // The port follows a comma only when it is not -1: server db1 with port 1433 gives
                // tcp:db1,1433, and port -1 gives tcp:db1.
                SqlConnectionStringBuilder sqlConnectionStringBuilder = new SqlConnectionStringBuilder
                {
                    DataSource = $"tcp:{server}{(port == -1 ? string.Empty : "," + port)}",
                    InitialCatalog = database ?? string.Empty,
                    UserID = userName ?? string.Empty,
                    Password = password ?? string.Empty,
                    Pooling = true
                };
                return new SqlConnection(sqlConnectionStringBuilder.ToString());
            }
        }


        protected override DbParameter CreateParameter(Parameter parameter)
        {
            return new SqlParameter("@" + parameter.Name, parameter.Value);
        }

        public SqlServerDatabaseAccessComponent(string name, ICallflow callflow, ICall myCall, string logHeader) : base(name, callflow, myCall, logHeader)
        {
        }
    }
}
