using _BRIVOLIA.Adjuster;
using Backend.Tests.Part058;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using Npgsql;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part020;

/// <summary>Collects what a step logs.</summary>
internal sealed class ListLogger : ILogger
{
    /// <summary>
    /// Entries may be added from another thread while a test reads them, so every read and write of
    /// this list takes a lock on the list itself.
    /// </summary>
    private readonly List<(LogLevel Level, string Text)> entries = [];

    /// <summary>What was logged so far (a copy: a step's background work may still be logging).</summary>
    public List<(LogLevel Level, string Text)> Entries { get { lock (entries) return [.. entries]; } }

    public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

    /// <summary>
    /// Every level is enabled, so warnings and lower levels reach the list as well as errors.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    {
        // When there is an exception, its text is appended after a space to the formatted message.
        // Checks that search for a parameter name therefore also see text carried only by the
        // exception.
        lock (entries) entries.Add((logLevel, formatter(state, exception) + (exception == null ? "" : " " + exception)));
    }

    /// <summary>
    /// Error and Critical both count, since the filter is Level &gt;= Error. It reads through
    /// Entries and so works on a copy.
    /// </summary>
    public IEnumerable<string> Errors => Entries.Where(e => e.Level >= LogLevel.Error).Select(e => e.Text);
}

/// <summary>
/// The configuration adjuster as the updater (018 RunConfigAdjuster) and the post-install step
/// (016) run it: over the configuration store of this test run and database_single. Each test
/// puts the store back as it found it (the adjuster writes many objects and parameters).
/// </summary>
public sealed class AdjusterTests : IDisposable
{
    /// <summary>
    /// The constructor writes this as VERSION. An ADJUST_FROM_VERSION equal to it means no update
    /// happened, and after a full successful run the adjuster is expected to move
    /// ADJUST_FROM_VERSION to this value.
    /// </summary>
    private const string Current = "20.0.6.100";
    private readonly IPhoneSystem _ps = PhoneSystem.Root;
    /// <summary>
    /// This is the file behind the configuration store; its text is saved before each test and
    /// written back afterwards.
    /// </summary>
    private readonly string _storeFile = Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "configuration.json");
    private readonly string _storeCopy;
    /// <summary>
    /// A unique temp folder is handed to each adjuster; it is created per test and removed with its
    /// contents in Dispose.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "adj020-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// One data source serves both the adjuster and Scalar, and Dispose releases it.
    /// </summary>
    private readonly NpgsqlDataSource _source = NpgsqlDataSource.Create("Host=127.0.0.1;Port=5432;Username=phonesystem;Password=phonesystem;Database=database_single");
    private readonly ListLogger _log = new();

    public AdjusterTests()
    {
        ExtensionUtilsHost.InstallSampleIni();
        _ps.GetTenant();
        // If the store file is missing, the copy is null and Dispose restores nothing.
        _storeCopy = File.Exists(_storeFile) ? File.ReadAllText(_storeFile) : null;
        Directory.CreateDirectory(_folder);
        _ps.SetParameter("VERSION", Current);
        // The third test deletes the public address again to make an adjuster step throw, so at
        // least one step depends on this value.
        _ps.SetParameter(ParameterDefinitions.PbxPublicIp.Name, "pbx.test.local");
        _ps.SetParameter(ParameterDefinitions.ExtNoLength, 4);
    }

    public void Dispose()
    {
        if (_storeCopy != null)
        {
            // Once the file is restored, GetParameters is called to read the parameters again.
            File.WriteAllText(_storeFile, _storeCopy);
            _ps.GetParameters();
        }
        _source.Dispose();
        // The recursive delete also removes whatever the adjuster wrote into the folder.
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Each call makes a new adjuster sharing the folder, phone system, data source and logger, so
    /// log entries from several runs in one test add up in _log.
    /// </summary>
    private ConfigAdjuster NewAdjuster() => new(_folder, _ps, new NpgsqlDbOperation(_source), _log);

    private Extension NewExtension(params (string Name, string Value)[] properties)
    {
        // The tenant is asked for a free four-digit number with prefix '60', so extensions made by
        // repeated calls don't clash.
        var extension = _ps.GetTenant().CreateExtension(_ps.GetTenant().GetNextAvailableDN("60", 4));
        foreach (var (name, value) in properties)
            extension.SetProperty(name, value);
        extension.Save();
        return extension;
    }

    /// <summary>
    /// The DN is found again by number rather than using the object the test holds, so property
    /// changes the adjuster saved are seen.
    /// </summary>
    private string Property(DN dn, string name) => _ps.GetDNByNumber(dn.Number).GetPropertyValue(name);

    /// <summary>
    /// Runs one SQL statement with positional parameters bound as $1, $2 and so on, in the order
    /// given. It returns the first column of the first row; for a statement with no result set, the
    /// callers ignore the value.
    /// </summary>
    private object Scalar(string sql, params object[] values)
    {
        using var cmd = _source.CreateCommand(sql);
        foreach (var v in values)
            cmd.Parameters.AddWithValue(v);
        return cmd.ExecuteScalar();
    }

    [Fact]
    public async Task After_an_update_the_version_gated_steps_run_and_the_version_is_moved()
    {
        // An ADJUST_FROM_VERSION below Current marks an update, so the version-gated steps run.
        // RESTORED_FROM_VERSION is expected to be removed afterwards.
        _ps.SetParameter("ADJUST_FROM_VERSION", "18.0.0.0");
        _ps.SetParameter("RESTORED_FROM_VERSION", "20.0.0.0");
        var extension = NewExtension(("BLOCKREMOTETUNNEL", "1"));
        var park = _ps.GetTenant().CreateParkExtension("*" + Guid.NewGuid().ToString("N")[..6]);
        park.SetProperty("PARK_AUTOPICKUP", "1");
        park.Save();
        // a template in a replaced language moves to the kept one (chat languages step)
        var pt = Scalar("insert into chattemplate_language (name, locale_id) values ('t020', 'pt') returning id");
        var br = Scalar("insert into chattemplate_language (name, locale_id) values ('t020', 'br') returning id");
        var template = Scalar("insert into chattemplate (fkid_language) values ($1) returning id", br);
        try
        {
            await NewAdjuster().AdjustAll();

            // The joined errors are the assertion message, so a failure shows what the adjuster
            // logged.
            Assert.False(_log.Errors.Any(), string.Join("\n", _log.Errors));
            Assert.Equal(Current, _ps.GetParameterValue("ADJUST_FROM_VERSION"));
            Assert.Null(_ps.GetParameterValue("RESTORED_FROM_VERSION"));
            Assert.Null(Property(extension, "BLOCKREMOTETUNNEL"));
            // The park extension had only PARK_AUTOPICKUP set; the adjuster is expected to add
            // PARK_TIMEOUT_PICKUP with 30.
            Assert.Equal("30", Property(park, "PARK_TIMEOUT_PICKUP"));
            Assert.Equal("1", _ps.GetParameterValue("AUDITLOG_ENABLE"));
            Assert.Equal(pt, Scalar("select fkid_language from chattemplate where id = $1", template));
            // count(*) comes back as a boxed long, hence 0L; an int 0 would not be equal to it.
            Assert.Equal(0L, Scalar("select count(*) from chattemplate_language where id = $1", br));
            Assert.Equal("Português (BR)", Scalar("select name from chattemplate_language where id = $1", pt));
            // an always-step: the queue callback IVR is made
            Assert.IsType<IVR>(_ps.GetDNByNumber("QCB"));
        }
        finally
        {
            // Cleanup runs whether or not the adjuster moved the template. The template row goes
            // first, since its fkid_language refers to a language row.
            Scalar("delete from chattemplate where id = $1", template);
            // The ids come back boxed from Scalar and are cast to int to build the array bound to
            // any($1).
            Scalar("delete from chattemplate_language where id = any($1)", new[] { (int)pt, (int)br });
        }
    }

    [Fact]
    public async Task On_the_same_version_only_the_always_steps_run()
    {
        // An ADJUST_FROM_VERSION equal to Current means no update. AUDITLOG_ENABLE is deleted to
        // show that the gated step which sets it stays idle.
        _ps.SetParameter("ADJUST_FROM_VERSION", Current);
        _ps.SetParameter("RESTORED_FROM_VERSION", "20.0.0.0");
        _ps.DeleteParameter("AUDITLOG_ENABLE");
        var extension = NewExtension(("BLOCKREMOTETUNNEL", "1"));

        await NewAdjuster().AdjustAll();

        Assert.False(_log.Errors.Any(), string.Join("\n", _log.Errors));
        Assert.IsType<IVR>(_ps.GetDNByNumber("QCB"));
        // The property the update path removes is still present, showing the gated steps did not
        // run.
        Assert.Equal("1", Property(extension, "BLOCKREMOTETUNNEL"));
        Assert.Null(_ps.GetParameterValue("AUDITLOG_ENABLE"));
        Assert.Equal(Current, _ps.GetParameterValue("ADJUST_FROM_VERSION"));
        // RESTORED_FROM_VERSION is only cleared on the update path.
        Assert.Equal("20.0.0.0", _ps.GetParameterValue("RESTORED_FROM_VERSION"));
    }

    [Fact]
    public async Task A_step_that_throws_is_logged_and_leaves_the_version_for_the_next_start()
    {
        _ps.SetParameter("ADJUST_FROM_VERSION", "20.0.0.0");
        _ps.DeleteParameter(ParameterDefinitions.PbxPublicIp.Name);

        await NewAdjuster().AdjustAll();

        Assert.Contains(_log.Errors, e => e.Contains(ParameterDefinitions.PbxPublicIp.Name));
        // After a failed step the version is not moved, so the gated steps run again on the next
        // start.
        Assert.Equal("20.0.0.0", _ps.GetParameterValue("ADJUST_FROM_VERSION"));
    }

    [Fact]
    public async Task Reactivation_after_an_update_is_refused_without_a_licence_and_the_flag_is_removed()
    {
        _ps.SetParameter("ADJUST_FROM_VERSION", Current);
        // The flag asks for reactivation. No licence can be loaded here, so the adjuster logs the
        // failure, and the flag must still be gone afterwards.
        _ps.SetParameter("ACTIVATE_AFTER_UPDATE", "1");

        await NewAdjuster().AdjustAll();

        Assert.Contains(_log.Errors, e => e.StartsWith("Cannot load license"));
        Assert.DoesNotContain(_log.Entries, e => e.Text.Contains("reactivated successfully"));
        Assert.Null(_ps.GetParameterValue("ACTIVATE_AFTER_UPDATE"));
    }

    [Fact]
    public void The_older_Microsoft365_settings_become_per_user_switches()
    {
        // AdjustMS365 is called on its own, not through AdjustAll, so only the Microsoft 365
        // conversion runs.
        _ps.SetParameter("ADJUST_FROM_VERSION", "18.0.0.0");
        var alice = NewExtension(("AZURE_UPN", "alice@test.local"));
        var bob = NewExtension(("AZURE_UPN", "bob@test.local"));
        // From these sections, the asserts expect bob alone to get MS365_DISABLE_SSO and alice
        // alone to get MS365_DISABLE_EVENTS. Both get MS365_DISABLE_CONTACTS, since
        // PersonalContacts is not enabled.
        _ps.SetParameter("OFFICE365_CONFIG", """
            {"Public": {
              "ExtensionSignIn": {"IsEnabled": true, "SyncType": 1, "SelectedUsers": ["bob@test.local"]},
              "PersonalContacts": {"IsEnabled": false, "SyncType": 0, "SelectedUsers": []},
              "EventSync": {"IsEnabled": true, "SyncType": 2, "SelectedUsers": ["bob@test.local"]}}}
            """);

        NewAdjuster().AdjustMS365();

        Assert.Empty(_log.Entries.Where(e => e.Level >= LogLevel.Warning));
        Assert.Null(Property(alice, "MS365_DISABLE_SSO"));
        Assert.Equal("1", Property(bob, "MS365_DISABLE_SSO"));
        Assert.Equal("1", Property(alice, "MS365_DISABLE_EVENTS"));
        Assert.Null(Property(bob, "MS365_DISABLE_EVENTS"));
        Assert.Equal("1", Property(alice, "MS365_DISABLE_CONTACTS"));
        Assert.Equal("1", Property(bob, "MS365_DISABLE_CONTACTS"));
        // After conversion, the stored config carries one switch per feature under Public.ADUsers,
        // matching each old section's IsEnabled.
        var stored = Newtonsoft.Json.Linq.JObject.Parse(_ps.GetParameterValue("OFFICE365_CONFIG"));
        Assert.True((bool)stored["Public"]["ADUsers"]["EnableSSO"]);
        Assert.False((bool)stored["Public"]["ADUsers"]["SyncPersonalContacts"]);
        Assert.True((bool)stored["Public"]["ADUsers"]["SyncEvents"]);
    }

    [Fact]
    public void The_older_Google_settings_set_each_extensions_sign_in()
    {
        _ps.SetParameter("ADJUST_FROM_VERSION", "18.0.0.0");
        var listed = NewExtension();
        var other = NewExtension();
        // other starts with Google sign-in off, while listed keeps whatever a new extension has.
        other.SetGoogleSSOEnabled(false);
        other.Save();
        // The $$ raw string keeps the JSON braces literal, and only the doubled braces insert the
        // number.
        _ps.SetParameter("GOOGLE_CONFIG", $$"""{"SyncType": "SkipNumbers", "Extensions": ["{{listed.Number}}"]}""");

        NewAdjuster().AdjustGoogle();

        // With SkipNumbers, the listed extension ends with sign-in off and the unlisted one with
        // it on, overriding the off set above.
        Assert.False(_ps.GetExtensions().Single(e => e.Number == listed.Number).IsGoogleSSOEnabled());
        Assert.True(_ps.GetExtensions().Single(e => e.Number == other.Number).IsGoogleSSOEnabled());

        // listed only
        _ps.SetParameter("GOOGLE_CONFIG", $$"""{"SyncType": "SyncSelected", "Extensions": ["{{listed.Number}}"]}""");
        NewAdjuster().AdjustGoogle();
        Assert.True(_ps.GetExtensions().Single(e => e.Number == listed.Number).IsGoogleSSOEnabled());
        Assert.False(_ps.GetExtensions().Single(e => e.Number == other.Number).IsGoogleSSOEnabled());

        // nothing synchronized: nothing changes
        _ps.SetParameter("GOOGLE_CONFIG", $$"""{"SyncType": "NoSync", "Extensions": []}""");
        // With NoSync, both extensions stay as the previous run left them.
        NewAdjuster().AdjustGoogle();
        Assert.True(_ps.GetExtensions().Single(e => e.Number == listed.Number).IsGoogleSSOEnabled());
        Assert.False(_ps.GetExtensions().Single(e => e.Number == other.Number).IsGoogleSSOEnabled());
    }
}
