/*
 * Declares the document-database kinds and the command kinds a scenario can issue, plus the
 * factory and client contract for them. Filter pages its results by skip and limit. Both client
 * calls return their result as a string.
 */
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Integration.Crm.Engine;

public enum NoSQLDatabaseType
{
    [EnumMember(Value = "MongoDB")]
    MongoDB
}

public enum NoSQLDatabaseCommandType
{
    [EnumMember(Value = "Filter")]
    Filter,
    [EnumMember(Value = "Insert")]
    Insert
}

public interface INoSQLClientFactory
{
    /// <summary>
    /// Returns a client for the given kind, bound to the connection string.
    /// </summary>
    INoSqlDatabaseClient CreateNoSQLDatabaseClient(NoSQLDatabaseType databaseType, string connectionString);
}

public interface INoSqlDatabaseClient
{
    Task<string> Filter(string commandData, int skip, int limit, string database, string collection,
        CancellationToken token);
    Task<string> Insert(string commandData, string database, string collection, CancellationToken token);
}
