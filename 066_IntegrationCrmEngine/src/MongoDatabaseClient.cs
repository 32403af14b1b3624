/*
 * Runs MongoDB finds and single-document inserts for scenarios and returns the documents as
 * shell-mode JSON text. Every operation builds a fresh client from the stored connection string,
 * then opens the named database and collection as raw BsonDocument.
 */
using Microsoft.Extensions.Logging;
using MongoDB.Driver;
using MongoDB.Bson;
using MongoDB.Driver.Core.Configuration;
using MongoDB.Bson.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Integration.Crm.Engine
{
    class MongoDatabaseClient : NoSqlDatabaseClient
    {
        private readonly ILoggerFactory loggerFactory;

        public MongoDatabaseClient(ILoggerFactory loggerFactory, string connectionString)
        {
            ConnectionString = connectionString;
            this.loggerFactory = loggerFactory;
        }

        /// <summary>
        /// A new client, with the logger factory attached to its logging settings, is built on
        /// every call; nothing is cached between operations.
        /// </summary>
        private MongoClient CreateClient()
        {
            var settings = MongoClientSettings.FromConnectionString(ConnectionString);
            settings.LoggingSettings = new LoggingSettings(loggerFactory);

            return new MongoClient(settings);
        }

        protected override async Task<string> FilterToJson(string command, int skip, int limit, string database, string collection, CancellationToken token)
        {
            var the_collection = CreateClient().GetDatabase(database).GetCollection<BsonDocument>(collection);

            // The command text is converted implicitly into a filter, so it must be a JSON query
            // document such as { "status": "open" }.
            var filter = (FilterDefinition<BsonDocument>)command;

            FindOptions<BsonDocument, BsonDocument>? findOptions = null;

            // -1 means "not set" for both values: with both at -1 the options stay null and the
            // driver defaults apply, while skip 10 and limit -1 sets only Skip = 10.
            if (skip != -1 || limit != -1)
            {
                findOptions = new FindOptions<BsonDocument>();

                if (skip != -1)
                {
                    findOptions.Skip = skip;
                }

                if (limit != -1)
                {
                    findOptions.Limit = limit;
                }
            }

            using var cursor = await the_collection.FindAsync(filter, findOptions, token);

            return (await cursor.ToListAsync(token)).ToJson(new JsonWriterSettings { OutputMode = JsonOutputMode.Shell });
        }

        protected override async Task<string> InsertJsonObject(string insertData, string database, string collection, CancellationToken token)
        {
            var the_collection = CreateClient().GetDatabase(database).GetCollection<BsonDocument>(collection);

            // insertData must parse as one JSON document; invalid JSON throws before anything is
            // sent to the server.
            var jsonObject = BsonDocument.Parse(insertData);

            await the_collection.InsertOneAsync(jsonObject, null, token);

            // Serialized after the insert, so an _id the driver assigned to the document appears
            // in the returned JSON.
            return jsonObject.ToJson(new JsonWriterSettings { OutputMode = JsonOutputMode.Shell });
        }
    }
}
