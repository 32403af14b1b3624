/*
 * Runs the audit writer and the query service against the local PostgreSQL table audit_log through
 * an Autofac container built the way the programs build it. The hosted service starts before each
 * test and stops after it, and cleanup removes every row whose object_name starts with the test's
 * tag. Rows come in two ways: through IAuditLog.Record, which the test polls for, or through
 * Insert, which writes them directly with fixed timestamps so that ordering and filtering can be
 * asserted.
 */
using System.Text;
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.AuditLog.Autofac;
using Autofac;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part042;

/// <summary>
/// The writer and the query service joined as the programs join them (AuditWriterModule,
/// AuditModule), over the local PostgreSQL table audit_log and the configuration stand-in.
/// </summary>
public sealed class AuditLogTests : IAsyncLifetime
{
    const string ConnectionString = "Host=127.0.0.1;Port=5432;Username=phonesystem;Password=phonesystem;Database=database_single";
    readonly NpgsqlDataSource dataSource = NpgsqlDataSource.Create(ConnectionString);
    readonly IContainer container;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own prefix. Hex digits and
    /// a dash hold no LIKE wildcards, so the cleanup pattern matches only that prefix.
    /// </summary>
    readonly string tag = "t042-" + Guid.NewGuid().ToString("N");

    public AuditLogTests()
    {
        var builder = new ContainerBuilder();
        // Audit settings live as parameters in this configuration root, which is why the service
        // and the writer see each other's changes.
        builder.RegisterInstance<IPhoneSystem>(PhoneSystem.Root);
        builder.RegisterInstance(dataSource);
        // An open generic registration lets any ILogger<T> resolve to a logger that discards its
        // output.
        builder.RegisterGeneric(typeof(NullLogger<>)).As(typeof(ILogger<>));
        builder.RegisterModule<AuditWriterModule>();
        builder.RegisterModule<AuditModule>();
        container = builder.Build();
    }

    IAuditLogService Service => container.Resolve<IAuditLogService>();

    /// <summary>
    /// The hosted service has to run, or recorded entries never reach the table.
    /// </summary>
    public Task InitializeAsync() => container.Resolve<IHostedService>().StartAsync(CancellationToken.None);

    public async Task DisposeAsync()
    {
        await container.Resolve<IHostedService>().StopAsync(CancellationToken.None);
        await using var cmd = dataSource.CreateCommand("DELETE FROM audit_log WHERE object_name LIKE @tag");
        cmd.Parameters.AddWithValue("tag", tag + "%");
        await cmd.ExecuteNonQueryAsync();
        container.Dispose();
        await dataSource.DisposeAsync();
    }

    async Task Insert(string user, string ip, AuditActionType action, int type, string name, DateTime? at = null)
    {
        await using var cmd = dataSource.CreateCommand(
            "INSERT INTO audit_log(time_stamp, user_name, ip, action, object_type, object_name) VALUES (coalesce(@at, now()), @user, @ip::inet, @action, @type, @name)");
        // The type is given explicitly because DBNull carries none. The timestamps passed in are
        // UTC, as timestamptz requires.
        cmd.Parameters.AddWithValue("at", NpgsqlTypes.NpgsqlDbType.TimestampTz, (object)at ?? DBNull.Value);
        cmd.Parameters.AddWithValue("user", user);
        cmd.Parameters.AddWithValue("ip", ip);
        cmd.Parameters.AddWithValue("action", (int)action);
        cmd.Parameters.AddWithValue("type", type);
        cmd.Parameters.AddWithValue("name", name);
        await cmd.ExecuteNonQueryAsync();
    }

    async Task<List<AuditEntry>> WaitForRows(int count)
    {
        // Up to 100 reads 50 ms apart, about five seconds, then one last read is returned even if
        // it is short, so the assertion shows what did arrive.
        for (int i = 0; i < 100; i++)
        {
            var rows = await Service.GetAsync(100, search: tag);
            if (rows.Count >= count) return rows;
            await Task.Delay(50);
        }
        return await Service.GetAsync(100, search: tag);
    }

    [Fact]
    public async Task Writer_stores_recorded_entries_and_skips_only_the_bad_one()
    {
        var writer = container.Resolve<IAuditLog>();
        writer.Record("100 Ann", "10.0.0.1", AuditActionType.Update, AuditCategory.User, tag + "-a", "{\"Name\":\"a\"}", "{\"Name\":\"b\"}");
        // "not-an-ip" cannot be cast to inet, so this row is expected to be missing while the rows
        // around it are still stored.
        writer.Record("100 Ann", "not-an-ip", AuditActionType.Delete, AuditCategory.User, tag + "-bad");
        writer.Record("101 Bob", "10.0.0.2", AuditActionType.CheckoutGuest, (int)AuditGenericType.EventLog, tag + "-c");
        // A null user fails at once in the caller, before anything is queued.
        Assert.Throws<ArgumentNullException>(() => writer.Record(null, "10.0.0.1", AuditActionType.Login, 1));

        var rows = await WaitForRows(2);
        // The newest row comes first, so -c, recorded last, comes before -a. AuditCategory.User is
        // stored as object type 7.
        Assert.Equal(new[] { tag + "-c", tag + "-a" }, rows.Select(r => r.ObjectName));
        var a = rows[1];
        Assert.Equal(("100 Ann", "10.0.0.1", AuditActionType.Update, 7, "{\"Name\":\"a\"}", "{\"Name\":\"b\"}"),
            (a.User, a.Ip, a.Action, a.ObjectType, a.PrevData, a.NewData));
        Assert.Equal(AuditActionType.CheckoutGuest, rows[0].Action);
    }

    [Fact]
    public void Settings_are_kept_in_parameters_that_the_writer_reads_too()
    {
        var writer = container.Resolve<IAuditLog>();
        try
        {
            // The writer's IsEnabled follows the service's SetEnable, which shows that both read
            // the same parameter.
            Service.SetEnable(false);
            Assert.False(Service.IsEnabled());
            Assert.False(writer.IsEnabled());
            Service.SetEnable(true);
            Assert.True(writer.IsEnabled());

            Service.SetBacklog(3);
            Assert.Equal(3, Service.GetBacklog());
            Assert.False(Service.ShowPasswords());
        }
        finally
        {
            // The parameters outlive the test, so enable and backlog are put back for the other
            // tests whatever fails.
            Service.SetEnable(true);
            Service.SetBacklog(12);
        }
    }

    [Fact]
    public async Task Reads_are_filtered_and_paged_newest_first()
    {
        await Insert("100 Ann", "10.0.0.1", AuditActionType.Create, 7, tag + "-ext", new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        await Insert("100 Ann", "10.0.0.1", AuditActionType.Update, 7, tag + "-ext", new DateTime(2020, 1, 2, 0, 0, 0, DateTimeKind.Utc));
        await Insert("200 Cid", "192.168.5.5", AuditActionType.Update, 16, tag + "-queue", new DateTime(2020, 1, 3, 0, 0, 0, DateTimeKind.Utc));
        await Insert("100 Ann", "10.0.0.1", AuditActionType.Delete, 7, tag + "-ext", new DateTime(2020, 1, 4, 0, 0, 0, DateTimeKind.Utc));

        // Total counts all three -ext rows of type 7. The expected page is the second and third of
        // them newest first: Update on Jan 2, then Create on Jan 1, with the Jan 4 Delete left
        // out.
        var page = await Service.GetRecordsAsync(2, 1, 7, tag + "-ext", null, null, null, null, tag, null);
        Assert.Equal(3, page.Total);
        Assert.Equal(new[] { AuditActionType.Update, AuditActionType.Create }, page.Records.Select(r => r.Action));

        // The search matches the start of an IP, so "192.168.5" finds Cid's 192.168.5.5.
        Assert.Equal("200 Cid", Assert.Single(await Service.GetAsync(10, search: "192.168.5", filterName: tag + "-queue")).User);
        // Cid's row is also an Update, but userOnly "100" keeps only Ann's.
        Assert.Equal(AuditActionType.Update, Assert.Single(await Service.GetAsync(10, action: (int)AuditActionType.Update, search: tag, userOnly: "100")).Action);
        var window = await Service.GetAsync(10, search: tag, filterFrom: new DateTime(2020, 1, 2, 0, 0, 0, DateTimeKind.Utc),
            filterTill: new DateTime(2020, 1, 4, 0, 0, 0, DateTimeKind.Utc), userName: "100 Ann");
        // Of Ann's rows on Jan 2 (Update) and Jan 4 (Delete), only the Update is expected, so the
        // From bound counts as inside the window and the Till bound does not.
        Assert.Equal(AuditActionType.Update, Assert.Single(window).Action);
    }

    [Fact]
    public async Task Delete_removes_only_rows_older_than_the_cutoff()
    {
        await Insert("100 Ann", "10.0.0.1", AuditActionType.Create, 7, tag + "-old", new DateTime(2001, 5, 1, 0, 0, 0, DateTimeKind.Utc));
        await Insert("100 Ann", "10.0.0.1", AuditActionType.Create, 7, tag + "-new", new DateTime(2001, 7, 1, 0, 0, 0, DateTimeKind.Utc));

        // The cutoff falls between May and July 2001, so only the May row goes.
        await Service.Delete(new DateTime(2001, 6, 1, 0, 0, 0, DateTimeKind.Utc));

        Assert.Equal(tag + "-new", Assert.Single(await Service.GetAsync(10, search: tag)).ObjectName);
    }

    [Fact]
    public async Task Export_writes_csv_with_translated_types_and_quoted_fields()
    {
        // The name holds a comma and quotes, so its CSV field must be quoted with the inner quotes
        // doubled: x, "y" becomes "x, ""y""".
        await Insert("100 Ann", "10.0.0.1", AuditActionType.Update, 7, tag + "-x, \"y\"", new DateTime(2020, 3, 4, 5, 6, 7, DateTimeKind.Utc));
        var stream = new MemoryStream();

        await Service.ExportAsync(stream, type => type == 7 ? "Extension" : "?", CancellationToken.None, search: tag);

        // The caller owns the stream, and ExportAsync must leave it open for reuse.
        Assert.True(stream.CanWrite); // the caller's stream stays open
        var lines = Encoding.UTF8.GetString(stream.ToArray()).TrimEnd().Split(Environment.NewLine);
        Assert.Equal("Date/Time,Performed By,IP Address,Section,Item Changed,Type of Change,Prev Data,Next Data", lines[0]);
        // Type 7 comes out as "Extension" through the translator passed in, the action is written
        // by name, and the empty prev and next data become empty trailing fields.
        Assert.Equal($"2020-03-04 05:06:07,100 Ann,10.0.0.1,Extension,\"{tag}-x, \"\"y\"\"\",Update,,", Assert.Single(lines.Skip(1)));
    }
}
