using System.Xml.Linq;
using _BRIVOLIA.ServiceManager;
using Autofac;
using Backend.Tests.Part020;
using Backend.Tests.Part058;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using SOLLAVEX.Configuration;
using Updater2Db;
using Xunit;

namespace Backend.Tests.Part018;

/// <summary>The updater's own class, as the container that 041 builds hands it its parts.</summary>
public sealed class UpdaterProbe(IDbUpdate dbUpdate, IDbOperationAsync db, ApplicationConfiguration appConfig,
    IServiceManager serviceManager, ILogger<UpdaterProbe> logger)
{
    public IDbUpdate DbUpdate { get; } = dbUpdate;
    public IDbOperationAsync Db { get; } = db;
    public ApplicationConfiguration AppConfig { get; } = appConfig;
    public IServiceManager ServiceManager { get; } = serviceManager;
    public ILogger Logger { get; } = logger;
}

/// <summary>
/// The updater's database half on the local cluster: the management database masterprofiles (made
/// from db/masterprofiles when missing; its DB_VERSION put back after each test) and, for the
/// schema update, an instance database of the test's own (dropped after).
/// </summary>
public sealed class Updater2DbTests : IDisposable
{
    private const string Server = "Host=127.0.0.1;Port=5432;Username=phonesystem;Password=phonesystem;Pooling=false";
    private readonly string _instanceDb = "t018_" + Guid.NewGuid().ToString("N")[..8];
    private readonly string _oldVersion;

    public Updater2DbTests()
    {
        EnsureMasterProfiles();
        _oldVersion = DbVersion;
        Sql("postgres", $"CREATE DATABASE {_instanceDb}");
    }

    public void Dispose()
    {
        Sql("postgres", $"DROP DATABASE IF EXISTS {_instanceDb} WITH (FORCE)");
        EnsureMasterProfiles();
        DbVersion = _oldVersion;
    }

    private static void EnsureMasterProfiles()
    {
        if (Sql("postgres", "select 1 from pg_database where datname = 'masterprofiles'") != null)
            return;
        Sql("postgres", "CREATE DATABASE masterprofiles");
        foreach (var file in Directory.GetFiles(Path.Combine(RepoRoot, "db", "masterprofiles"), "*.sql").Order())
            Sql("masterprofiles", File.ReadAllText(file));
    }

    private static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "018_Updater2Db")))
                dir = dir.Parent;
            return dir.FullName;
        }
    }

    private static object Sql(string database, string sql, params object[] values)
    {
        using var conn = new NpgsqlConnection(Server + ";Database=" + database);
        conn.Open();
        using var cmd = new NpgsqlCommand(sql, conn);
        foreach (var v in values)
            cmd.Parameters.AddWithValue(v);
        return cmd.ExecuteScalar();
    }

    private static string DbVersion
    {
        get => (string)Sql("masterprofiles", "select instanceparamvalue from masterprofile_template where instanceparamname = 'DB_VERSION'");
        set
        {
            Sql("masterprofiles", "delete from masterprofile_template where instanceparamname = 'DB_VERSION'");
            if (value != null)
                Sql("masterprofiles", "insert into masterprofile_template (instanceparamname, instanceparamvalue) values ('DB_VERSION', $1)", value);
        }
    }

    private bool InstanceHas(string table) =>
        Sql(_instanceDb, "select to_regclass($1) is not null", table) is true;

    /// <summary>The update over the test's own instance database (the rest as the updater's settings give it).</summary>
    private DbUpdate NewUpdate(ListLogger log = null) =>
        new(new ApplicationConfiguration(new ConfigServiceInfo { ApplicationName = "Updater", Host = "127.0.0.1", Port = 5485, User = "u", Password = "p" })
        {
            LogFolder = Path.GetTempPath(),
            DBConnectionString = Server + ";Database=" + _instanceDb,
        }, new LoggerAdapter<DbUpdate>(log ?? new ListLogger()), NullLoggerFactory.Instance);

    [Fact]
    public void An_update_committed_brings_both_databases_to_the_scripts_and_records_the_schema_version()
    {
        DbVersion = null;
        using var update = NewUpdate();

        Assert.True(update.DoUpdate());
        // nothing is seen outside the open transactions before the commit
        Assert.Null(DbVersion);
        Assert.False(InstanceHas("recordings"));
        update.Commit();

        Assert.Equal("1", DbVersion);
        Assert.True(InstanceHas("recordings"));
        Assert.True(InstanceHas("private.jwt_signing_keys"));
        Assert.True((long)Sql(_instanceDb, "select count(*) from parameter where name like 'MAILTEMPLATE_%_DEFAULT'") > 0);
    }

    [Fact]
    public void Blocks_below_the_stored_version_are_left_out()
    {
        DbVersion = "2";
        using var update = NewUpdate();

        Assert.True(update.DoUpdate());
        update.Commit();

        Assert.Equal("2", DbVersion);
        Assert.True(InstanceHas("recordings"));
    }

    [Fact]
    public void An_update_rolled_back_leaves_both_databases_as_they_were()
    {
        DbVersion = null;
        using var update = NewUpdate();

        Assert.True(update.DoUpdate());
        update.Rollback();

        Assert.Null(DbVersion);
        Assert.False(InstanceHas("recordings"));
        Assert.False(InstanceHas("parameter"));
    }

    [Fact]
    public void Without_the_management_database_the_update_fails()
    {
        Sql("postgres", "DROP DATABASE IF EXISTS masterprofiles WITH (FORCE)");
        var log = new ListLogger();
        using var update = NewUpdate(log);

        Assert.False(update.DoUpdate());
        Assert.Contains(log.Errors, e => e.StartsWith("Error DB Update") && e.Contains("masterprofiles"));
        update.Rollback();
        Assert.False(InstanceHas("recordings"));
    }

    [Fact]
    public void A_script_block_reads_its_flags_and_version()
    {
        var linux = new SqlScriptBlock(XElement.Parse("<script linux=\"true\" applied_to_version=\"7\">select 1;</script>"));
        var other = new SqlScriptBlock(XElement.Parse("<script linux=\"True\" applied_to_version=\"v7\">select 2;</script>"));

        Assert.Equal((true, (ulong?)7, "select 1;"), (linux.LinuxOnly, linux.Version, linux.Script));
        Assert.Equal((false, (ulong?)null), (other.LinuxOnly, other.Version));
    }

    [Fact]
    public async Task The_updaters_container_holds_the_update_and_its_configuration_adjusts_the_configuration()
    {
        ExtensionUtilsHost.InstallSampleIni();
        var storeFile = Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "configuration.json");
        PhoneSystem.Root.GetTenant();
        var storeCopy = File.ReadAllText(storeFile);
        var logFile = Path.Combine(TestEnvironment.AppData, "updater018.log");
        try
        {
            using var container = UpdaterHost.BuildContainer<UpdaterProbe>(logFile);
            var probe = container.Resolve<UpdaterProbe>();

            Assert.IsType<DbUpdate>(probe.DbUpdate);
            Assert.Same(probe.DbUpdate, container.Resolve<IDbUpdate>());
            Assert.IsType<NpgsqlDbOperation>(probe.Db);
            Assert.Equal("database_single", new NpgsqlConnectionStringBuilder(probe.AppConfig.DBConnectionString).Database);

            var root = probe.AppConfig.PhoneSystemRoot;
            root.SetParameter("VERSION", "20.0.6.100");
            root.SetParameter("ADJUST_FROM_VERSION", "20.0.5.0");
            root.SetParameter(ParameterDefinitions.ExtNoLength, 4);

            await RunConfigAdjuster.Run(probe.AppConfig, probe.Db, probe.Logger);

            Assert.False(root.Connected);
            Assert.Equal("20.0.6.100", PhoneSystem.Root.GetParameterValue("ADJUST_FROM_VERSION"));
            container.Dispose();
            Assert.Contains("Configuration has been adjusted.", File.ReadAllText(logFile));
        }
        finally
        {
            File.WriteAllText(storeFile, storeCopy);
            PhoneSystem.Root.GetParameters();
        }
    }
}

/// <summary>An ILogger&lt;T&gt; over a test logger.</summary>
internal sealed class LoggerAdapter<T>(ILogger inner) : ILogger<T>
{
    public IDisposable BeginScope<TState>(TState state) where TState : notnull => inner.BeginScope(state);
    public bool IsEnabled(LogLevel logLevel) => inner.IsEnabled(logLevel);
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) =>
        inner.Log(logLevel, eventId, state, exception, formatter);
}
