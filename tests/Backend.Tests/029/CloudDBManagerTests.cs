/*
 * Runs the installer's database jobs against a live local PostgreSQL cluster as the superuser. It
 * then checks what those jobs leave behind in the databases, in the INI file and in the service
 * layer. Each test object picks a random eight-character suffix for its customer database, roles
 * and folders. The constructor clears the management database, and Dispose drops what the tests
 * create. The main test follows the order the manager needs: management database, then instance
 * table, then customer database, then binding, and finally removal, with a recording Platform
 * standing in for the OS layer.
 */
using System.Text;
using _BRIVOLIACloudDBManager;
using IpUpdater;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using PostInstall;
using Xunit;

namespace Backend.Tests.Part029;

/// <summary>
/// The installer's database jobs on the local cluster: the management database (`masterprofiles`,
/// dropped after), the instance table, a customer database and a database role of the test's own
/// (the removal drops both).
/// </summary>
public class CloudDBManagerTests : IDisposable
{
    private const string Host = "127.0.0.1";
    private const int Port = 5432;
    private const string Super = "phonesystem";
    /// <summary>
    /// The first eight hex digits of a new GUID. The "N" format has no dashes and is lowercase, so
    /// adding this to database, role and folder names keeps them valid unquoted SQL identifiers and
    /// separate from other runs.
    /// </summary>
    private readonly string suffix = Guid.NewGuid().ToString("N")[..8];
    private readonly string appData;
    private string CustomerDb => "cdbm_customer_" + suffix;
    private string CustomerUser => "cdbm_user_" + suffix;
    private string InstanceUser => "cdbm_inst_" + suffix;

    public CloudDBManagerTests()
    {
        // Per-test folder under the shared app data root. Bin must exist because the binding step
        // writes the INI file there, and the test reads it back.
        appData = Path.Combine(TestEnvironment.AppData, "029-" + suffix);
        Directory.CreateDirectory(Path.Combine(appData, "Bin"));
        // the installer makes the management database: start without the one db/setup.sh made
        Sql("DROP DATABASE IF EXISTS masterprofiles WITH (FORCE)");
    }

    /// <summary>
    /// Runs after every test, pass or fail. IF EXISTS turns each drop into a no-op when a test
    /// never made the object or removal already dropped it.
    /// </summary>
    public void Dispose()
    {
        Sql($"DROP DATABASE IF EXISTS {CustomerDb}");
        Sql($"DROP ROLE IF EXISTS {CustomerUser}");
        Sql("DROP DATABASE IF EXISTS masterprofiles");
    }

    /// <summary>
    /// Opens a connection with the superuser name and password unless others are given. The failure
    /// tests pass a wrong password so that every step using that connection fails.
    /// </summary>
    private static DBConnection Connect(string db, string user = Super, string password = Super) =>
        new(new DBConnectionParams(Host, Port, db, user, password));

    /// <summary>
    /// Runs one statement on the given database, postgres by default, with no bound values. The
    /// assertions below expect null when a query matches no row.
    /// </summary>
    private static object? Sql(string sql, string db = "postgres") => Connect(db).ExecuteScript(sql, null);

    [Fact]
    public void Instance_is_brought_up_from_the_management_database_and_removed_again()
    {
        // Makes the customer role up front, as a superuser with a known password, so the customer
        // connection below can log in as it.
        Sql($"CREATE ROLE {CustomerUser} LOGIN SUPERUSER PASSWORD 'pw{suffix}'");
        var platform = new Platform();
        // Points at masterprofiles, which the constructor dropped. The first manager call creates
        // it, so that call must come before any call that uses this connection.
        var master = Connect("masterprofiles");
        var manager = new CloudDBManager(master, platform, NullLogger.Instance);
        var instance = Instance();
        var customer = Customer();
        // The prompt set must be on disk before binding, which loads it into the customer
        // database; the prompt count below checks this.
        WritePromptSet(instance.PromptPath);

        // Goes through the postgres connection because the target database does not exist yet. The
        // mail host given here is what MLSRVADDR holds afterwards.
        manager.CreateCloudServerManagementDatabase(Connect("postgres"), new CloudServerManagementDatabaseConfiguration
        {
            CloudServerManagementDatabase = "masterprofiles", MailServerHost = "127.0.0.1", MailServerPort = "2525", MailServerUseTLS = "0",
            MailServerUser = "", MailServerPassword = "", MailFromAddress = "pbx@example.com", CloudServerAdminUser = "admin",
            CloudServerAdminPassword = "x", NetworkInstallation = "NONAT", CloudWebService = "127.0.0.1", Sep = "/",
        });
        // Makes the instance's table in the management database. Binding later names that table
        // through InstanceMasterProfileTableName.
        manager.CreateInstanceConfigurationTable(instance);
        // Logs in as the customer role to the customer database that the next call makes and
        // loads.
        var customerConnection = Connect(CustomerDb, CustomerUser, "pw" + suffix);
        manager.CreateCustomerDatabase(customerConnection, customer);
        // Binding fills the customer parameters, writes the INI file, copies the provisioning
        // defaults and, with startServices, drives the platform. An empty return means no
        // warnings.
        string warnings = manager.UpdateInstanceConfigurationTable(instance, customer, customerConnection, new BindingConfiguration
        {
            InstanceId = "Instance1", InstanceMasterProfileTableName = instance.InstanceDBConfigurationTable, CustomerId = "c1",
            HttpsPort = "5001", UserWebPathLocal = "pbx.local", UserWebPathExternal = "pbx.example.com", CustomerProvisingFolder = "prov" + suffix,
            SingleInstance = 1, AppDataFolder = appData,
        }, startServices: true);

        Assert.Equal("", warnings);
        // Reads one parameter row by name, binding :n from the dictionary. A missing row gives
        // null, which fails the Equal.
        string Param(string name) => (string)Connect(CustomerDb).ExecuteScript("select value from parameter where name = :n", new Dictionary<string, object> { ["n"] = name })!;
        Assert.Equal("https://pbx.example.com:5001/", Param("WEB_ROOT_EXT_SEC"));
        // The provisioning root joined by Sep "/" with the customer folder, for example
        // <root>/prov1a2b3c4d.
        Assert.Equal(instance.ProvisioningFolderRoot + "/prov" + suffix, Param("PROVISIONING_FOLDER"));
        Assert.Equal("127.0.0.1", Param("MLSRVADDR"));
        // Comes from WebRTCGatewaySIPPort (5062), not from SIPPort (5060).
        Assert.Equal("5062", Param("INST_WRTC_SIPPORT"));
        // The stored mail template keeps its placeholder unfilled.
        Assert.Contains("%%EXCEPTIONS%%", Param("MAILTEMPLATE_RECSYNC_FAILED_DEFAULT"));
        // Two rows: prompts P1 and P2 of the EN set that WritePromptSet wrote.
        Assert.Equal(2L, Connect(CustomerDb).ExecuteScript("select count(*) from prompt join promptlang on idpromptlang = fkidpromptlang where folder = 'EN'", null));
        // to_regclass gives null for a missing relation, so true means the customer schema created
        // cl_segments.
        Assert.Equal(true, Connect(CustomerDb).ExecuteScript("select to_regclass('cl_segments') is not null", null));

        var ini = Path.Combine(appData, "Bin", "BRIVOLIAPhoneSystem.ini").ReadIniData(NullLogger.Instance);
        Assert.Equal("127.0.0.1", ini["CfgServerProfile"]["DBHost"]);
        // MasterDBUser is the instance role, not the superuser the test connects with.
        Assert.Equal(InstanceUser, ini["CfgServerProfile"]["MasterDBUser"]);
        // 5485 comes from ConfigurationServerBindingPort.
        Assert.Equal("5485", ini["ConfService"]["ConfPort"]);
        Assert.Equal("5432", ini["QMDatabase"]["DBPort"]);
        // The read-only admin entry reuses InstanceDBPassword, "ipw".
        Assert.Equal("ipw", ini["DbAdminREADONLY"]["Password"]);
        Assert.Equal("Instance1", ini["General"]["tenants"]);
        // pbxpass holds CallManagerAPIPassword, in a section named after the tenant id Instance1.
        Assert.Equal("cm-secret", ini["Instance1"]["pbxpass"]);
        // phone.cfg is the single file the Platform put in its default provisioning folder, now
        // copied into the customer's folder.
        Assert.True(File.Exists(Path.Combine(instance.ProvisioningFolderRoot, "prov" + suffix, "phone.cfg")));
        Assert.True(Directory.Exists(Path.Combine(instance.DataFolder, "Data", "Backups")));
        // Exactly these three calls, in this order: the media server is notified, both services
        // are set to Automatic, then both are started. No stop call is made.
        Assert.Equal(new[] { "notify", "Automatic:a,b", "start:a,b" }, platform.Calls);

        // Removal drops the customer database and role, clears the tenant from the INI file and
        // sets the services back to Manual.
        warnings = manager.RemoveCustomer(appData, instance, customer);

        // Only warnings that mention a drop fail the test; warnings about other matters are
        // tolerated.
        Assert.DoesNotContain("drop", warnings, StringComparison.OrdinalIgnoreCase);
        Assert.Null(Sql($"select datname from pg_database where datname = '{CustomerDb}'"));
        Assert.Null(Sql($"select rolname from pg_roles where rolname = '{CustomerUser}'"));
        Assert.Equal("", Path.Combine(appData, "Bin", "BRIVOLIAPhoneSystem.ini").ReadIniData(NullLogger.Instance)["General"]["tenants"]);
        Assert.Contains("Manual:a,b", platform.Calls);
    }

    [Fact]
    public void Customer_database_is_dropped_again_when_its_schema_cannot_be_loaded()
    {
        // Here the manager's own connection is to postgres; only the customer connection is
        // broken.
        var manager = new CloudDBManager(Connect("postgres"), new Platform(), NullLogger.Instance);

        // ConfigurationDatabaseUser is switched to the superuser, so this test needs no customer
        // role. The wrong password makes the schema load fail.
        Assert.ThrowsAny<Exception>(() => manager.CreateCustomerDatabase(Connect(CustomerDb, Super, "wrong"), Customer() with { ConfigurationDatabaseUser = Super }));

        // The database must be gone afterwards, so the manager has to drop it when the load fails.
        Assert.Null(Sql($"select datname from pg_database where datname = '{CustomerDb}'"));
    }

    [Fact]
    public void Management_database_is_dropped_again_when_its_template_cannot_be_made()
    {
        // The management connection has a wrong password, so anything the manager does through it
        // fails.
        var manager = new CloudDBManager(Connect("masterprofiles", Super, "wrong"), new Platform(), NullLogger.Instance);

        Assert.ThrowsAny<Exception>(() => manager.CreateCloudServerManagementDatabase(Connect("postgres"),
            new CloudServerManagementDatabaseConfiguration { CloudServerManagementDatabase = "masterprofiles" }));

        // masterprofiles must not survive the failure.
        Assert.Null(Sql("select datname from pg_database where datname = 'masterprofiles'"));
    }

    [Fact]
    public void Only_a_single_instance_is_supported()
    {
        var manager = new CloudDBManager(Connect("masterprofiles"), new Platform(), NullLogger.Instance);
        // A SingleInstance of 2 is refused with NotSupportedException.
        Assert.Throws<NotSupportedException>(() => manager.CreateInstanceConfigurationTable(Instance() with { SingleInstance = 2 }));
    }

    [Fact]
    public void Script_names_must_be_defined_and_values_are_bound_not_spliced()
    {
        var connection = Connect("postgres");
        // The name contains a quote and a semicolon. Bound as a value, it must come back unchanged
        // rather than alter the statement.
        var customer = Customer() with { CustomerName = "O'Brien; drop table x" };

        // :{Name} placeholders are looked up among the configuration's properties. A name with no
        // match throws, and the exception text names the placeholder.
        var ex = Assert.Throws<UndefinedParametersInScriptException>(() => connection.ExecuteScript(customer, "select * from :{NoSuchTable}", false));
        Assert.Contains("NoSuchTable", ex.ToString());
        // :Name binds the property value as a query parameter, so the text is returned exactly as
        // given.
        Assert.Equal("O'Brien; drop table x", connection.ExecuteScript(customer, "select :CustomerName", false));
        // :{Name} is replaced as text, so inside quotes it yields the literal database name.
        Assert.Equal(CustomerDb, connection.ExecuteScript(customer, "select ':{ConfigurationDatabaseName}'", false));
    }

    /// <summary>
    /// Builds a record of the customer's settings; tests derive variants with "with". The database,
    /// role, password and provisioning folder carry the suffix so they match what Dispose drops.
    /// </summary>
    private CustomerDBConfiguration Customer() => new()
    {
        SingleInstance = 1, CustomerId = "c1", CustomerName = "Customer", ConfigurationDatabaseServerHost = Host, ConfigurationDatabaseServerPort = Port,
        ConfigurationDatabaseName = CustomerDb, ConfigurationDatabaseUser = CustomerUser, ConfigurationDatabasePassword = "pw" + suffix,
        ConfigurationServerUser = "cfguser", ConfigurationServerPassword = "cfgpass", ProvisioningFolder = "prov" + suffix,
        LocalWebPath = "pbx.local", ExternalWebPath = "pbx.example.com", ProductVersion = "20.0", Sep = "/",
    };

    /// <summary>
    /// Data, recording, voicemail and web paths all share appData/Instance1. Prompts and
    /// Provisioning are its subfolders, and the assertions above look there.
    /// </summary>
    private InstanceConfiguration Instance()
    {
        string data = Path.Combine(appData, "Instance1");
        return new InstanceConfiguration
        {
            SingleInstance = 1, InstanceId = "Instance1", InstanceDBUser = InstanceUser, InstanceDBPassword = "ipw", InstanceDbHost = Host, InstanceDbPort = Port,
            InstanceComponentsInstallationPath = appData, InstanceWebInstallationPath = data, DataFolder = data, RecordingPath = data, RecordingWebAccessURL = "",
            PromptPath = Path.Combine(data, "Prompts"), PromptWebAccessURL = "", VoiceMailBoxPath = data, VoiceMailBoxWebAccessURL = "",
            ProvisioningFolderRoot = Path.Combine(data, "Provisioning"), CallManagerAPIBindingInterface = Host, CallManagerAPIHost = Host, CallManagerAPIPort = 5482,
            CallManagerAPIUser = "cm", CallManagerAPIPassword = "cm-secret", ConfigurationServerBindingInterface = Host, ConfigurationServerBindingPort = 5485,
            ConfigurationServerApplicationName = "cfg", SIPLocalIP = Host, SIPLocalDomain = "pbx.local", SIPPort = 5060, SIPExternalIP = Host,
            SIPExternalDomain = "pbx.example.com", Use3cxFqdn = "0", WebRTCGatewayIP = Host, WebRTCGatewaySIPPort = 5062, WebRTCGatewayInteface = Host,
            WebRTCGatewayExternalAddress = "", CallHistoryReceiverListenIP = Host, CallHistoryReceiverConnectionIP = Host, ClientTunnelListenInterface = Host,
            BackupRepository = "", BackupRepositoryUser = "", BackupRepositoryPass = "", MailServerHost = "", MailServerPort = "", MailServerUseTLS = "",
            MailServerUser = "", MailServerPassword = "", MailFromAddress = "", CloudAdminEmail = "", NotifyServicesDown = "1", NetworkInstallation = "NONAT",
            CloudWebService = "", Sep = "/",
        };
    }

    /// <summary>
    /// Writes the one prompt set that binding loads: a SetInfo.xml declaring language EN with
    /// prompts P1 and P2. Only the XML is written; no wav files are created.
    /// </summary>
    private static void WritePromptSet(string promptPath)
    {
        string folder = Path.Combine(promptPath, "Sets", "8210986B-9412-497f-AD77-3A554F4A9BDB");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "SetInfo.xml"),
            "<promptset><info id=\"EN\" name=\"English\" language=\"EN\" version=\"1\"><description>Default</description></info>" +
            "<prompts><prompt id=\"P1\" file=\"p1.wav\"><description>One</description></prompt><prompt id=\"P2\" file=\"p2.wav\"><description>Two</description></prompt></prompts></promptset>");
    }

    /// <summary>The installer's platform layer as far as these jobs use it: INI through 056, services and the media server recorded.</summary>
    private sealed class Platform : IPlatformSpecific
    {
        /// <summary>
        /// Each Platform gets its own defaults folder, so tests running in parallel never share
        /// files.
        /// </summary>
        private readonly string folders = Path.Combine(TestEnvironment.AppData, "029-defaults-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Calls = [];

        public Platform()
        {
            // The default provisioning folder holds only phone.cfg, which binding copies into the
            // customer folder. The templates folder stays empty.
            Directory.CreateDirectory(Path.Combine(folders, "prov"));
            Directory.CreateDirectory(Path.Combine(folders, "templates"));
            File.WriteAllText(Path.Combine(folders, "prov", "phone.cfg"), "x");
        }

        /// <summary>
        /// Recorded as "notify", the first entry the main test expects.
        /// </summary>
        public void NotifyMediaServer() => Calls.Add("notify");
        public string DefaultTemplatesFolder => Path.Combine(folders, "templates");
        public string DefaultProvisioningFolder => Path.Combine(folders, "prov");

        /// <summary>
        /// Reads the whole INI file on every call and falls back to def when the lookup yields
        /// null. The size argument is ignored, and the return value is the length of the text
        /// written into retVal.
        /// </summary>
        public int IniFileGetString(string section, string key, string def, StringBuilder retVal, int size, string filePath)
        {
            retVal.Clear().Append(filePath.ReadIniData(NullLogger.Instance)?[section]?[key] ?? def);
            return retVal.Length;
        }

        /// <summary>
        /// Rereads the file, sets one value and saves the whole file on each call, so successive
        /// writes add up on disk. It always reports success with 1.
        /// </summary>
        public long IniFileWriteString(string section, string key, string val, string filePath)
        {
            var ini = filePath.ReadIniData(NullLogger.Instance);
            ini.SetValue(section, key, val, NullLogger.Instance);
            ini.Save(filePath, NullLogger.Instance);
            return 1;
        }

        /// <summary>
        /// Two services, a and b, which is why every recorded service call ends in ":a,b".
        /// </summary>
        public IEnumerable<string> GetServiceNames(string instanceid) => ["a", "b"];
        public string CfgServiceName => "a";
        /// <summary>
        /// Status queries throw, so any job under test that called them would fail the test.
        /// </summary>
        public IDictionary<string, string> GetServiceStatuses(IEnumerable<string> serviceNames) => throw new NotSupportedException();
        public IDictionary<string, string> GetWebStatuses(string instanceid) => throw new NotSupportedException();
        /// <summary>
        /// Service actions are recorded as "action:names", and the empty return string means no
        /// warnings.
        /// </summary>
        public string StopServices(IEnumerable<string> serviceNames) { Calls.Add("stop:" + string.Join(",", serviceNames)); return ""; }
        public string StartServices(IEnumerable<string> serviceNames) { Calls.Add("start:" + string.Join(",", serviceNames)); return ""; }
        /// <summary>
        /// Recorded with the start mode first, for example "Automatic:a,b" or "Manual:a,b".
        /// </summary>
        public string SetStartType(IEnumerable<string> serviceNames, string serviceStartMode) { Calls.Add(serviceStartMode + ":" + string.Join(",", serviceNames)); return ""; }
        /// <summary>
        /// Web site and hosts-file operations do nothing and report no warnings.
        /// </summary>
        public string StopWebSite(string instanceid, bool clearBinding) => "";
        public string StartWebSite(string instanceid, string userfqdn = null!, string httpPort = null!, string httpsPort = null!) => "";
        public string StartWebSiteInitialSingleInstance(string instanceid, string userfqdn) => "";
        public void UpdateHostsFile(string UserWebPathLocal, string UserWebPathExternal) { }
        public void RemoveFromHostsFile(string UserWebPathLocal, string UserWebPathExternal) { }
    }
}
