/*
 * Creates a PostgreSQL database under a fresh name and fills it by running each .sql file of the
 * repository's db folder in ordinal name order. It exposes a data source and an IDbOperationAsync
 * over that database for the tests. Dispose closes the data source first and then force-drops the
 * database.
 */
using ExtensionUtils;
using Npgsql;

namespace Backend.Tests.Part006;

/// <summary>
/// A database of the test's own, loaded from db/*.sql like database_single, so that a restore's
/// truncations touch no table other tests use. Dropped at the end.
/// </summary>
internal sealed class BackupDatabase : IDisposable
{
    private const string Server = "Host=127.0.0.1;Port=5432;Username=phonesystem;Password=phonesystem;Pooling=false";

    public BackupDatabase()
    {
        // Twelve lowercase hex characters of a GUID make the name unique per instance and a plain
        // identifier, so CREATE and DROP can interpolate it unquoted.
        Name = "t006_" + Guid.NewGuid().ToString("N")[..12];
        Admin($"CREATE DATABASE {Name}");
        var db = AppContext.BaseDirectory;
        // Walks up from the build output folder until it reaches a folder whose db subfolder holds
        // setup.sh.
        while (!Directory.Exists(Path.Combine(db, "db")) || !File.Exists(Path.Combine(db, "db", "setup.sh")))
            db = Path.GetDirectoryName(db);
        DataSource = NpgsqlDataSource.Create(Server + ";Database=" + Name);
        // Ordinal ordering gives the scripts the same run order on every machine, whatever the
        // culture.
        foreach (var file in Directory.GetFiles(Path.Combine(db, "db"), "*.sql").Order(StringComparer.Ordinal))
            Execute(File.ReadAllText(file));
        Operation = new NpgsqlDbOperation(DataSource);
    }

    public string Name { get; }

    public NpgsqlDataSource DataSource { get; }

    public IDbOperationAsync Operation { get; }

    public void Execute(string sql)
    {
        using var command = DataSource.CreateCommand(sql);
        command.ExecuteNonQuery();
    }

    public T Scalar<T>(string sql)
    {
        using var command = DataSource.CreateCommand(sql);
        return (T)Convert.ChangeType(command.ExecuteScalar(), typeof(T));
    }

    private static void Admin(string sql)
    {
        // Connects to the postgres database, because a database cannot be created or dropped over
        // a connection to itself.
        using var connection = new NpgsqlConnection(Server + ";Database=postgres");
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    public void Dispose()
    {
        DataSource.Dispose();
        // FORCE ends any sessions still open on the database; Pooling=false in the server string
        // keeps closed connections from lingering in a pool.
        Admin($"DROP DATABASE IF EXISTS {Name} WITH (FORCE)");
    }
}
