/*
 * Supplies PostgreSQL connections from a shared Npgsql data source and screens each statement
 * before it runs, rejecting any text that matches a COPY ... TO/FROM pattern.
 */
using System.Data.Common;
using System.Text.RegularExpressions;
using Npgsql;

namespace Integration.Crm.Engine
{
    partial class PostgresqlDatabaseClient : SqlDatabaseClient
    {
        private readonly NpgsqlDataSource _dataSource;

        public PostgresqlDatabaseClient(NpgsqlDataSource dataSource)
        {
            _dataSource = dataSource;
        }

        protected override object CreateParameter(SqlQueryParameter sqlParameter)
        {
            // Unlike the other SQL clients, the key is passed without an "@" prefix.
            return new NpgsqlParameter(sqlParameter.Key, sqlParameter.Value);
        }

        protected override void ValidateStatement(string statement)
        {
            // The pattern is matched case-insensitively anywhere in the text, so "copy orders to
            // stdout" is rejected; this runs before any connection is opened.
            if (CopyRegex().IsMatch(statement))
                throw new Exception("COPY TO/FROM statement is prohibited.");
        }

        protected override DbConnection CreateConnection()
        {
            return _dataSource.CreateConnection();
        }

        [GeneratedRegex("COPY.+(TO|FROM)", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline, "en-US")]
        private static partial Regex CopyRegex();
    }
}
