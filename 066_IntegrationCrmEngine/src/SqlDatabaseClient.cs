/*
 * Runs one SQL statement through a connection supplied by a subclass and returns every row as a
 * JSON array of objects keyed by column name. The steps run in a fixed order: validate, open, bind
 * the parameters converted by the subclass, read, serialize. The connection, command and reader
 * are disposed when the method returns.
 */
using System.Data;
using System.Data.Common;
using Newtonsoft.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Integration.Crm.Engine
{
    abstract class SqlDatabaseClient : ISqlDatabaseClient
    {
        protected abstract DbConnection CreateConnection();
        protected abstract object CreateParameter(SqlQueryParameter sqlParameter);
        protected virtual void ValidateStatement(string statement) { }
        public async Task<string> Execute(string statement, SqlQueryParameter[] parameters, CancellationToken token)
        {
            // Validation runs before a connection is created, so a rejected statement never
            // reaches the server.
            ValidateStatement(statement);

            using var connection = CreateConnection();
            await connection.OpenAsync(token);
            using var command = connection.CreateCommand();

            command.CommandText = statement;
            // Each SqlQueryParameter passes through the subclass converter, which sets the
            // provider-specific parameter name.
            command.Parameters.AddRange(parameters.Select(CreateParameter).ToArray());
            command.CommandType = CommandType.Text;

            using var reader = await command.ExecuteReaderAsync(token);

            if (reader != null)
            {
                var dictionaryList = new List<IDictionary<string, Object>>();
                while (await reader.ReadAsync(token))
                {
                    IDictionary<string, Object> dictionary = new Dictionary<string, Object>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string columnName = reader.GetName(i);
                        object value = reader.GetValue(i);
                        // Add throws on a repeated column name, so a statement such as SELECT
                        // a.id, b.id fails here.
                        dictionary.Add(columnName, value);
                    }

                    dictionaryList.Add(dictionary);
                }
                // A row with id 1 and name "A" serializes as [{"id":1,"name":"A"}]; a statement
                // that returns no rows gives [].
                return JsonConvert.SerializeObject(dictionaryList);
            }

            return string.Empty;
        }
    }
}
