/*
 * Base for NoSQL clients: the public Filter and Insert entry points pass their arguments straight
 * to abstract operations that a database-specific subclass implements, and return its JSON text.
 * ConnectionString starts as null, and the MongoDB subclass assigns it in its constructor before
 * any operation reads it.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Integration.Crm.Engine
{
    abstract class NoSqlDatabaseClient : INoSqlDatabaseClient
    {
        protected string ConnectionString { get; set; } = null!;

        protected abstract Task<string> FilterToJson(string command, int skip, int limit, string database, string colection, CancellationToken token);
        public async Task<string> Filter(string commandData, int skip, int limit, string database, string collection, CancellationToken token)
        {
            return await FilterToJson(commandData, skip, limit, database, collection, token);
        }

        protected abstract Task<string> InsertJsonObject(string insertCommandData, string database, string collection, CancellationToken token);
        public async Task<string> Insert(string commandData, string database, string collection, CancellationToken token)
        {
            return await InsertJsonObject(commandData, database, collection, token);
        }
    }
}
