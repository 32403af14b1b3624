/*
 * Tests the SBC service as SbcModule wires it. Each Start call builds a new Autofac container over
 * the shared PhoneSystem.Root. Every record a test makes carries a link that starts with the
 * instance's random tag. Dispose finds those records by that prefix and deletes them, together
 * with their runtime data and push requests, and then restores any parameter changed through
 * SetParameter. Report writes fields straight into a stored record the way the core would. ModelOf
 * copies an entry into an update model, so that Edit can be given a changed copy.
 */
using _BRIVOLIA.SBC;
using _BRIVOLIA.SBC.Autofac;
using Autofac;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part061;

/// <summary>
/// The SBC service, tracker and items manager joined as the programs join them (SbcModule), over
/// the configuration stand-in: S_SBC statistics records, SbcRuntimeData records and parameters.
/// </summary>
public sealed class SbcServiceTests : IDisposable
{
    /// <summary>
    /// The tag is 8 hex characters from a new GUID. Only records whose link begins with it are
    /// deleted on Dispose, which leaves other records in the shared phone system alone.
    /// </summary>
    readonly string tag = "t061-" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// All containers are disposed in Dispose. containers[0] is the one built by the constructor,
    /// and the tracker test subscribes to its events because the service field came from it.
    /// </summary>
    readonly List<IContainer> containers = new();
    /// <summary>
    /// Holds the first value seen for each parameter name, with null meaning that the parameter was
    /// absent.
    /// </summary>
    readonly Dictionary<string, string> savedParameters = new();
    readonly List<OMObject> created = new();
    readonly ISbcService service;

    public SbcServiceTests()
    {
        service = Start().Resolve<ISbcService>();
    }

    IContainer Start()
    {
        var builder = new ContainerBuilder();
        builder.RegisterInstance<IPhoneSystem>(PhoneSystem.Root);
        // The open generic registration gives a null logger for any ILogger<T> the module asks
        // for.
        builder.RegisterGeneric(typeof(NullLogger<>)).As(typeof(ILogger<>));
        builder.RegisterModule<SbcModule>();
        var container = builder.Build();
        containers.Add(container);
        return container;
    }

    public void Dispose()
    {
        containers.ForEach(c => c.Dispose());
        var ps = PhoneSystem.Root;
        // InitializeStatistics returns the S_SBC records. Records with no link give null from
        // `?.StartsWith`, and the `== true` comparison drops them.
        var mine = ps.InitializeStatistics(SbcParameters.S_SBC).Where(s => s["link"]?.StartsWith(tag) == true).ToList();
        var ids = mine.Select(s => s.ID).ToHashSet();
        // Runtime data shares its ID with its statistics record, and push requests point at the
        // record through SbcId. That is why both are matched against the same ID set.
        foreach (var r in ps.GetAll<SbcRuntimeData>().Where(r => ids.Contains(r.ID))) r.Delete();
        foreach (var p in ps.GetAll<SbcPushRequest>().Where(p => ids.Contains(p.SbcId))) p.Delete();
        mine.ForEach(s => s.Delete());
        // Objects a test has already deleted are skipped, because GetByID no longer finds them.
        created.Where(o => ps.GetByID<OMObject>(o.ID) != null).ToList().ForEach(o => o.Delete());
        foreach (var (name, value) in savedParameters)
        {
            if (value == null) ps.DeleteParameter(name);
            else ps.SetParameter(name, value);
        }
    }

    void SetParameter(string name, string value)
    {
        // Only the first original value is kept. A later call for the same name must not replace
        // it with a value set by the test.
        if (!savedParameters.ContainsKey(name))
            savedParameters[name] = PhoneSystem.Root.GetParameterValue(name);
        if (value == null) PhoneSystem.Root.DeleteParameter(name);
        else PhoneSystem.Root.SetParameter(name, value);
    }

    /// <summary>
    /// Returns the stored record for the key when there is one. When there is none, the record has
    /// ID 0, which the delete test checks.
    /// </summary>
    static Statistics Record(string key) => PhoneSystem.Root.CreateStatistics(SbcParameters.S_SBC, key);

    /// <summary>Writes fields of the stored record as the phone system's core does (the tracker reloads the entry).</summary>
    static void Report(string key, params (string field, string value)[] values)
    {
        var stat = Record(key);
        foreach (var (field, value) in values) stat[field] = value;
        // update() reports whether the write succeeded, so a failed write stops the test here.
        Assert.True(stat.update());
    }

    class UpdateModel : ISbcUpdateModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public string Group { get; set; }
        public int AudioPort { get; set; }
        public int LogFileSize { get; set; }
        public SbcConfig.Security Security { get; set; }
        public SbcConfig.LogLevel Log { get; set; }
        public bool PassiveServerIsEnabled { get; set; }
        public string PassiveServer { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Id is taken from the entry's Name and Name from its DisplayName, and the group is carried as
    /// its number or null.
    /// </summary>
    static UpdateModel ModelOf(SBC sbc) => new()
    {
        Id = sbc.Name, Name = sbc.DisplayName, Password = sbc.Password, Group = sbc.Group?.Number, AudioPort = sbc.AudioPort,
        LogFileSize = sbc.LogFileSize, Security = sbc.Security, Log = sbc.LogLevel, PassiveServerIsEnabled = sbc.PassiveServerIsEnabled,
        PassiveServer = sbc.PassiveServer, Description = sbc.Description
    };

    [Fact]
    public void Create_stores_an_S_SBC_record_with_defaults_and_a_random_id_and_lists_it()
    {
        var group = new Group { Number = "G" + tag };
        group.Save();
        created.Add(group);
        // "0c" plus ten hex characters gives a 12-character MAC that differs in every run.
        var mac = "0c" + Guid.NewGuid().ToString("N")[..10];

        // The password is null, so one is generated. The assertions below expect a 12-character
        // alphanumeric Name and Password. "100" is stored as pv_phone_user.
        var sbc = service.Create(tag + "-branch", "branch office", null, group, mac, "100");

        Assert.Matches("^[A-Za-z0-9]{12}$", sbc.Name);
        Assert.Matches("^[A-Za-z0-9]{12}$", sbc.Password);
        var stored = Record(sbc.Name);
        Assert.NotEqual(0, stored.ID);
        // Besides the given values, the stored defaults are log level ERR, log size 100, security
        // mode "1", first RTP port 20000 and failover "0".
        Assert.Equal(
            (tag + "-branch", "branch office", sbc.Password, group.Number, mac, "100", "ERR", "100", "1", "20000", "0"),
            (stored["link"], stored["description"], stored["password"], stored["pv_owner_group"], stored["pv_phone_mac"], stored["pv_phone_user"],
             stored["pv_log_level"], stored["pv_log_size"], stored["pv_sec_mode"], stored["pv_rtp_first"], stored["pv_failover_enable"]));

        // the tracker loaded the stored record into the table
        var listed = service.Get(sbc.Name);
        // Read back, the stored ERR is LogLevel.Low, security "1" is Security.TLS, and the first
        // RTP port becomes AudioPort 20000.
        Assert.Equal((stored.ID, tag + "-branch", group.Number, SbcConfig.LogLevel.Low, SbcConfig.Security.TLS, 20000),
            (listed.ID, listed.DisplayName, listed.Group?.Number, listed.LogLevel, listed.Security, listed.AudioPort));
        Assert.Contains(service.Entries, e => e.Name == sbc.Name);

        // a second entry for the same phone is refused; one without a phone is not
        Assert.Null(service.Create(tag + "-again", null, "secret1234", null, mac, null));
        Assert.NotNull(service.Create(tag + "-nophone", null, "secret1234", null, null, null));
    }

    [Fact]
    public void ResolveSbcGeneric_finds_an_entry_by_id_or_by_its_only_local_address()
    {
        var a = service.Create(tag + "-a", null, null, null, null, null);
        var b = service.Create(tag + "-b", null, null, null, null, null);
        // Report sets each entry's local address the way the SBC would report it, and lookup by
        // address depends on it.
        Report(a.Name, ("local", "10.61.0.1"));
        Report(b.Name, ("local", "10.61.0.2"));

        Assert.Equal(a.Name, service.ResolveSbcGeneric(a.Name).Name);
        Assert.Equal(b.Name, service.ResolveSbcGeneric("10.61.0.2").Name);
        Assert.Null(service.ResolveSbcGeneric("10.61.0.9"));

        // two entries behind one address: ambiguous
        Report(a.Name, ("local", "10.61.0.2"));
        Assert.Null(service.ResolveSbcGeneric("10.61.0.2"));
    }

    [Fact]
    public void Edit_stores_the_changes_and_reports_each_changed_field()
    {
        var sbc = service.Create(tag + "-edit", "old", "secret1234", null, null, null);
        var model = ModelOf(service.Get(sbc.Name));
        model.Description = "new";
        model.Log = SbcConfig.LogLevel.Verbose;
        model.Password = "other12345";

        // Edit returns the changed fields keyed by property name. A changed password is reported
        // as "***" on both sides.
        var changes = service.Edit(service.Get(sbc.Name), model);

        Assert.Equal(new[] { "Description", "LogLevel", "Password" }, changes.Keys.Order());
        Assert.Equal(("old", "new"), (changes["Description"].OldValue, changes["Description"].NewValue));
        Assert.Equal(("***", "***"), (changes["Password"].OldValue, changes["Password"].NewValue));
        var stored = Record(sbc.Name);
        // LogLevel.Verbose is stored as the text "VERBOSE".
        Assert.Equal(("new", "VERBOSE", "other12345"), (stored["description"], stored["pv_log_level"], stored["password"]));
        Assert.Equal(SbcConfig.LogLevel.Verbose, service.Get(sbc.Name).LogLevel);

        // the same values again: nothing to report
        Assert.Null(service.Edit(service.Get(sbc.Name), model));
        model.Name = " ";
        Assert.Throws<ArgumentException>(() => service.Edit(service.Get(sbc.Name), model));
    }

    [Fact]
    public void Delete_removes_the_record_and_the_entry()
    {
        var sbc = service.Create(tag + "-del", null, null, null, null, null);

        service.Delete(sbc.Name);

        Assert.Null(service.Get(sbc.Name));
        // ID 0 from Record shows that no stored record is left for the key.
        Assert.Equal(0, Record(sbc.Name).ID);
    }

    [Fact]
    public void PushConfig_sends_the_generated_config_with_the_password_to_the_sbc()
    {
        var made = service.Create(tag + "-push", null, "secret1234", null, null, null);
        var sbc = service.Get(made.Name);

        service.PushConfig(sbc);

        // Exactly one push request is stored for the entry, with Update false. Its data is
        // GenerateConfig(true), which includes the password; the config test shows that
        // GenerateConfig(false) leaves it out.
        var push = Assert.Single(PhoneSystem.Root.GetAll<SbcPushRequest>(), p => p.SbcId == sbc.ID);
        Assert.False(push.Update);
        Assert.Contains("Password=\"secret1234\"", push.Data);
        Assert.Equal(sbc.GenerateConfig(true), push.Data);
    }

    [Fact]
    public void GenerateConfig_takes_the_settings_and_the_phone_system_parameters()
    {
        SetParameter("WEB_ROOT_EXT_SEC", "https://pbx.test:5001/");
        SetParameter("PBXPUBLICIP", "198.51.100.7");
        SetParameter("SIPDOMAIN", "pbx.test");
        SetParameter("SIPPORT", "5070");
        // With TNL_CLIENT_LISTEN_PORT deleted, TunnelPort falls back to 5090 in the generated
        // text.
        SetParameter("TNL_CLIENT_LISTEN_PORT", null);
        var sbc = service.Create(tag + "-cfg", null, "secret1234", null, null, null);
        var model = ModelOf(service.Get(sbc.Name));
        model.PassiveServerIsEnabled = true;
        model.PassiveServer = "192.0.2.9";
        // LogLevel.Medium is written as Level=DEBUG, and a LogFileSize of 20 as Size=20M.
        model.Log = SbcConfig.LogLevel.Medium;
        model.LogFileSize = 20;
        service.Edit(service.Get(sbc.Name), model);

        var text = service.Get(sbc.Name).GenerateConfig(false);

        // Lines end with "\n" only, so splitting on '\n' gives whole lines to compare.
        Assert.DoesNotContain("\r", text);
        var lines = text.Split('\n');
        Assert.DoesNotContain(lines, l => l.StartsWith("Password="));
        Assert.Contains("Level=DEBUG\t# optional: NONE, CRIT, ERR, WARNING, NOTICE, INFO, DEBUG, STACK, VERBOSE", lines);
        Assert.Contains(lines, l => l.StartsWith("Size=20M "));
        Assert.Contains("SecurityMode=1 # 0 - TCP, 1 - TLS", lines);
        // TunnelAddr comes from PBXPUBLICIP and TunnelAddr2 from the passive server. ProvLink
        // appends "sbc/" and the entry's Name to WEB_ROOT_EXT_SEC, which keeps its trailing slash.
        Assert.Contains("TunnelAddr=198.51.100.7 # remote BRIVOLIA Tunnel TCP address", lines);
        Assert.Contains("TunnelAddr2=192.0.2.9 # remote BRIVOLIA Tunnel TCP address", lines);
        Assert.Contains("TunnelPort=5090 # remote TCP port (default: 5090)", lines);
        Assert.Contains("PbxSipIP=pbx.test", lines);
        Assert.Contains("PbxSipPort=5070", lines);
        Assert.Contains("FirstRtpPort=20000", lines);
        Assert.Contains("ProvLink=https://pbx.test:5001/sbc/" + sbc.Name, lines);
    }

    [Fact]
    public void Tracker_follows_records_and_runtime_data_and_raises_status_events()
    {
        // Sets a delay of one second before the long-outage notice with SendEmail is raised.
        SetParameter("TNL_CLIENT_NOTIFICATION", "1");
        var container = containers[0];
        var status = new List<SbcChangedEventArgs>();
        var state = new List<SbcStateChangedEventArgs>();
        // StatusChanged can arrive on another thread, as the polling loop below assumes, so adding
        // to the list and reading it in Single both lock on it.
        container.Resolve<ISbcEntries>().StatusChanged += (_, e) => { lock (status) status.Add(e); };
        container.Resolve<ISbcStateNotification>().StateChanged += (_, e) => state.Add(e);

        // a record written by another program joins the table
        var key = tag + "-key";
        // The record is written directly rather than through the service, and the tracker still
        // picks it up as Down under the record's ID.
        var stat = Record(key);
        stat["link"] = tag + "-other";
        Assert.True(stat.update());
        var sbc = service.Get(key);
        Assert.Equal(("Down", stat.ID), (sbc.Status, sbc.ID));

        Report(key, ("local", "10.61.1.1"));
        // The tuple is (StatusChanged, AddressChanged, SendEmail). A new local address raises one
        // event with only AddressChanged set.
        Assert.Equal((false, true, false), Single(status));

        // the SBC connects
        var runtime = new SbcRuntimeData(stat.ID) { ["client"] = key, ["version"] = "20.0.3.7", ["udp_state"] = "Secure", ["tls_state"] = "1", ["call_stats"] = "2" };
        runtime.Save();
        Assert.Equal(("Up", "20.0.3"), (service.Get(key).Status, service.Get(key).RunTimeData.GetVersion()));
        Assert.False(Assert.Single(state).Offline);
        Assert.Equal((true, false, false), Single(status));

        // a program started now finds it connected
        var other = Start().Resolve<ISbcService>();
        // A container built now reads the existing runtime data, so its entry already shows 2
        // calls from call_stats.
        Assert.Equal(2u, other.Get(key).RunTimeData.Calls);

        // the SBC goes away: offline at once, the long-outage notice after TNL_CLIENT_NOTIFICATION seconds
        runtime.Delete();
        Assert.Equal("Down", service.Get(key).Status);
        Assert.True(state[^1].Offline);
        Assert.Equal((true, false, false), Single(status));
        for (var i = 0; i < 100 && status.Count == 0; i++) Thread.Sleep(50);
        Assert.Equal((true, false, true), Single(status));

        // the record is deleted
        stat.Delete();
        Assert.Null(service.Get(key));
    }

    /// <summary>
    /// Asserts that exactly one event arrived since the previous call, clears the list for the next
    /// step, and returns that event's three flags.
    /// </summary>
    static (bool, bool, bool) Single(List<SbcChangedEventArgs> events)
    {
        lock (events)
        {
            var e = Assert.Single(events);
            events.Clear();
            return (e.StatusChanged, e.AddressChanged, e.SendEmail);
        }
    }
}
