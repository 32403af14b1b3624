/*
 * Supplies MySQL-specific connection and parameter objects to the DatabaseAccessComponent base
 * through its two factory overrides.
 */
using System.Data.Common;
using CallFlow;
using MySqlConnector;

namespace CallFlow.CFD
{
    public class MySqlDatabaseAccessComponent : DatabaseAccessComponent
    {
        #region Public methods
        public MySqlDatabaseAccessComponent(
            string name,
            ICallflow callflow,
            ICall myCall,
            string logHeader
        ) : base(name, callflow, myCall, logHeader)
        {
        }
        #endregion
        #region Public overrides
        protected override DbConnection CreateConnection()
        {
            // Uses the stored connection string when useConnectionString is set. Otherwise it
            // builds one from parts, and port -1 means MySQL's default, giving Port=3306.
            return new MySqlConnection(useConnectionString ? connectionString : string.Format(
                "Server={0};Port={1};Database={2};User Id={3};Password={4}",
                server, port == -1 ? 3306 : port, database, userName, password));
        }

        protected override DbParameter CreateParameter(Parameter parameter)
        {
            // Prefixes the name with @, so a parameter named id binds to @id in the command text.
            return new MySqlParameter("@" + parameter.Name, parameter.Value);
        }
        #endregion
    }
}
