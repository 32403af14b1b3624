/*
 * Upgrades two PostgreSQL databases in one pass: one named masterprofiles and the one the
 * configured connection string points at. DoUpdate reads the stored version from the first, runs
 * the embedded global and instance scripts inside a transaction on each connection, and adds mail
 * templates on the instance connection. The transactions stay open after DoUpdate returns, so the
 * caller must follow with Commit or Rollback.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using _BRIVOLIACloudDBManager;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using Npgsql;
using XAPI;

namespace Updater2Db;

public interface IDbUpdate
{
    bool DoUpdate();
    void Commit();
    void Rollback();
}

public sealed class DbUpdate : IDbUpdate, IDisposable
{
    private ApplicationConfiguration applicationConfiguration;
    private ILogger<DbUpdate> logger;
    private ILoggerFactory loggerFactory;

    /// <summary>
    /// DoUpdate creates these, and Rollback disposes them and sets them back to null.
    /// </summary>
    private NpgsqlDataSource? masterDataSource;
    private NpgsqlDataSource? instanceDataSource;
    private NpgsqlConnection? masterConnection;
    private NpgsqlConnection? instanceConnection;
    private NpgsqlTransaction? masterTransaction;
    private NpgsqlTransaction? instanceTransaction;

    public DbUpdate(ApplicationConfiguration applicationConfiguration, ILogger<DbUpdate> logger,
        ILoggerFactory loggerFactory)
    {
        this.applicationConfiguration = applicationConfiguration;
        this.logger = logger;
        this.loggerFactory = loggerFactory;
    }

    /// <summary>
    /// A missing row, a non-string value, an empty string or text that isn't an unsigned integer
    /// all give 0. For example, "42" gives 42 and "v42" gives 0, so every versioned block then
    /// runs.
    /// </summary>
    private static ulong GetDbVersion(NpgsqlConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "select instanceparamvalue from masterprofile_template where instanceparamname='DB_VERSION'";

        if (cmd.ExecuteScalar() is not string currentDbVersionStr || string.IsNullOrEmpty(currentDbVersionStr))
        {
            return 0;
        }

        return ulong.TryParse(currentDbVersionStr, out var value) ? value : 0;
    }

    public bool DoUpdate()
    {
        try
        {
            // Uses the same server and credentials as the configured string, with only the
            // database switched to masterprofiles.
            var masterConnectionString = new NpgsqlConnectionStringBuilder(
                    applicationConfiguration.DBConnectionString
                )
                { Database = "masterprofiles" }
                .ToString();
            masterDataSource = new NpgsqlDataSourceBuilder(masterConnectionString)
                .UseLoggerFactory(loggerFactory)
                .Build();
            instanceDataSource = new NpgsqlDataSourceBuilder(applicationConfiguration.DBConnectionString)
                .UseLoggerFactory(loggerFactory)
                .Build();

            masterConnection = masterDataSource.OpenConnection();
            instanceConnection = instanceDataSource.OpenConnection();

            var currentDbVersion = GetDbVersion(masterConnection);
            logger.LogInformation("CurrentDbVersion={CurrentDbVersion}", currentDbVersion);

            logger.LogInformation("Updating global DB tables...");
            // Each transaction is begun before its scripts run, so Rollback can still undo them.
            masterTransaction = masterConnection.BeginTransaction();
            UpdateDb("sqlScriptglobal.xml", masterConnection, currentDbVersion);

            logger.LogInformation("Updating instance DB tables...");
            instanceTransaction = instanceConnection.BeginTransaction();
            UpdateDb("sqlScript.xml", instanceConnection, currentDbVersion);

            MailTemplates.AddTemplates(instanceConnection);


            return true;
        }
        catch (Exception ex)
        {
            // Any failure is logged and reported as false, and the transactions opened so far are
            // left for the caller to roll back.
            logger.LogError("Error DB Update: {Message}", ex.Message);
        }

        return false;
    }

    public void Commit()
    {
        // The master transaction commits before the instance one, and the Rollback that follows
        // only releases resources.
        masterTransaction?.Commit();
        instanceTransaction?.Commit();
        Rollback();
    }

    public void Rollback()
    {
        // In Npgsql, disposing an uncommitted transaction rolls it back, so this serves both as
        // undo and as cleanup. The fields are nulled so that repeated calls do nothing.
        masterTransaction?.Dispose();
        masterTransaction = null;
        instanceTransaction?.Dispose();
        instanceTransaction = null;
        masterConnection?.Dispose();
        masterConnection = null;
        instanceConnection?.Dispose();
        instanceConnection = null;
        masterDataSource?.Dispose();
        masterDataSource = null;
        instanceDataSource?.Dispose();
        instanceDataSource = null;
    }

    private static void UpdateDb(string resourceName, NpgsqlConnection connection, ulong currentDbVersion)
    {
        // A missing resource or a missing sql_scripts element raises an exception, which DoUpdate
        // turns into false.
        using var resourceStream =
            ResourceManager<DbUpdate>.GetManifestResourceStream(resourceName) ??
            throw new Exception(resourceName + " not found");
        var doc = XDocument.Load(resourceStream);
        var sqlScriptBlocks = doc.Root?.Element("sql_scripts");

        if (sqlScriptBlocks == null)
        {
            throw new Exception("sql_scripts element not found");
        }

        // Unversioned blocks sort first, because null is lowest, and the blocks are joined with no
        // separator. With current version 5 and blocks versioned 3, 5 and 7 plus one unversioned
        // block, the result is the unversioned, 5 and 7 scripts in that order.
        var script = sqlScriptBlocks
            .Elements()
            .Select(elm => new SqlScriptBlock(elm))
            .OrderBy(block => block.Version)
            .Where(block => !block.LinuxOnly || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            .Where(block => !block.Version.HasValue || block.Version.Value >= currentDbVersion)
            .Aggregate(string.Empty, ((acc, block) => acc + block.Script));

        if (string.IsNullOrEmpty(script))
            return;

        using var cmd = connection.CreateCommand();
        var updaterVersion = StaticVersion.FileVersion;
        // Scripts can refer to ProductVersion and ProductSP, which come from the updater's file
        // version text and its Build value.
        cmd.Parameters.Add(
            new NpgsqlParameter(parameterName: "ProductVersion", value: updaterVersion.ToString())
        );
        cmd.Parameters.Add(
            new NpgsqlParameter(parameterName: "ProductSP", value: updaterVersion.Build)
        );
        cmd.CommandText = script;
        // The whole joined text is sent as one command, and its result is ignored.
        cmd.ExecuteScalar();
    }

    public void Dispose()
    {
        Rollback();
    }
}
