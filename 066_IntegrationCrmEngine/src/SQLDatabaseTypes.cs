/*
 * Declares the relational database kinds and the factory and client contract for them. A client
 * runs one statement with named parameters and returns the outcome as a string.
 */
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Integration.Crm.Engine;

public enum SQLDatabaseType
{
    [EnumMember(Value = "MsSQL")] 
    MsSQL,
    [EnumMember(Value = "MySQL")] 
    MySQL,
    [EnumMember(Value = "PostgreSQL")] 
    PostgreSQL
}

/// <summary>
/// A named value bound into a statement, keyed by parameter name.
/// </summary>
public record SqlQueryParameter(string Key, object Value);

public interface ISQLClientFactory
{
    ISqlDatabaseClient CreateSQLDatabaseClient(SQLDatabaseType databaseType, string connectionString);
}

public interface ISqlDatabaseClient
{
    Task<string> Execute(string statement, SqlQueryParameter[] parameters, CancellationToken token);
}
