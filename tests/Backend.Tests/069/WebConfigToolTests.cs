/*
 * Drives the web configuration tool's HTTP API end to end, with each test building its own
 * WebConfigToolHost. Three tests point the installer at a local online-services listener through
 * BACKEND_INSTALLER_SERVICES. The variable is set before the host is built and cleared in finally,
 * so later tests do not inherit it. Answers builds the answers XML, Upload posts it as a multipart
 * file, and the two Get overloads parse JSON replies to GET or POST. The Cleanup test works on a
 * private PostgreSQL cluster, then restores the ini file, the password and one database
 * afterwards.
 */
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace Backend.Tests.Part069;

/// <summary>
/// The web configuration tool's API, its host built as its Program builds it: one run through the
/// wizard (answers file, CreatePBX, states, result) with the online services on a local listener,
/// and Cleanup on a PostgreSQL cluster of the test's own.
/// </summary>
public class WebConfigToolTests
{
    /// <summary>
    /// Builds an answers file with InstallationType and LicenseKey options and one extension;
    /// "more" is spliced in right after the LicenseKey option, so a test can append options such as
    /// the port answers from ThroughThePorts.
    /// </summary>
    private static string Answers(string progressUrl, string more = "") => $"""
        <?xml version="1.0"?>
        <SetupConfig>
          <tcxinit>
            <option><code>InstallationType</code><answer>new</answer></option>
            <option><code>LicenseKey</code><answer>AB12-CD34-EF56-GH78</answer></option>{more}
          </tcxinit>
          <extensions><extension><Number>100</Number><EmailAddress>op@example.com</EmailAddress></extension></extensions>
          <ReportInstallationProgressUrl>{progressUrl}</ReportInstallationProgressUrl>
        </SetupConfig>
        """;

    /// <summary>
    /// Upload never checks the status code, so any JSON reply, even from a refused step, is parsed
    /// and left for the test to assert on.
    /// </summary>
    private static async Task<JToken> Upload(HttpClient client, string answers)
    {
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(Encoding.UTF8.GetBytes(answers));
        file.Headers.ContentType = new MediaTypeHeaderValue("text/xml");
        // The file goes in under the form key setupConfigFile with the file name answers.xml.
        form.Add(file, "setupConfigFile", "answers.xml");
        return JToken.Parse(await (await client.PostAsync("Home/UploadSetupConfigFile", form)).Content.ReadAsStringAsync());
    }

    /// <summary>
    /// EnsureSuccessStatusCode throws on a non-success status before parsing, so a failing endpoint
    /// fails the test at the call itself.
    /// </summary>
    private static async Task<JToken> Get(HttpClient client, string path) =>
        JToken.Parse(await (await client.GetAsync(path)).EnsureSuccessStatusCode().Content.ReadAsStringAsync());

    [Fact]
    public async Task Wizard_takes_the_answers_file_creates_the_pbx_and_reports_states_and_result()
    {
        using var services = new Part016.OnlineServices();
        // Set before the host is created, so the tool built afterwards sees the listener's
        // address.
        Environment.SetEnvironmentVariable("BACKEND_INSTALLER_SERVICES", services.Url);
        try
        {
            await using var tool = new WebConfigToolHost();
            var client = tool.Client;

            var defaults = await Get(client, "Home/PortDefaults");
            Assert.Equal(443, (int)defaults["httpsPort"]!);

            // The progress URL points at the same listener, so progress reports stay local.
            var upload = await Upload(client, Answers(services.Url + "progress"));
            // the licence look-up is refused (the listener knows no key), so the answers stop at the key
            Assert.False((bool)upload["isValid"]!);
            Assert.Equal("LicenseKey", (string?)upload["stepCode"]);
            Assert.Contains(services.Requests, r => r.Path == "api/key/activate");

            // Reads back the answers stored by the upload; the licence key is kept even though its
            // step was refused.
            var settings = await Get(client, "Home/GetSetupSettings?createNewIfNotfoundInSession=false");
            Assert.Equal("AB12-CD34-EF56-GH78", (string?)settings["setupConfig"]!["options"]!.First(o => (string?)o["code"] == "LicenseKey")["answer"]);

            // The post argument only selects the POST overload of Get; its value is never read.
            var created = await Get(client, "Home/CreatePBX", post: true);
            Assert.True((bool)created["success"]!);

            // Polls up to 600 rounds at 100 ms each, about a minute, until InstallationResult
            // gives a non-empty body that is not JSON null; each round also records the step from
            // PbxCreationState.
            JToken result = null;
            var steps = new HashSet<string>();
            for (var i = 0; i < 600 && (result == null || result.Type == JTokenType.Null); i++)
            {
                steps.Add((string)(await Get(client, "Home/PbxCreationState"))["step"]!);
                var response = await client.GetAsync("Home/InstallationResult");
                var text = await response.Content.ReadAsStringAsync();
                // An empty body means no result yet; a JSON null also keeps the loop running
                // through the Type check in the loop condition.
                result = string.IsNullOrEmpty(text) ? null : JToken.Parse(text);
                await Task.Delay(100);
            }

            Assert.NotNull(result);
            // With the licence refused, creation ends in failure with an error message, and at
            // least one step other than Initial was seen on the way.
            Assert.False((bool)result["success"]!);
            Assert.False((bool)result["licenseActivated"]!);
            Assert.False(string.IsNullOrEmpty((string?)result["errorMessage"]));
            Assert.Contains(steps, s => s != "Initial");
        }
        finally
        {
            // Runs even when an assertion throws, so the variable never leaks into other tests.
            Environment.SetEnvironmentVariable("BACKEND_INSTALLER_SERVICES", null);
        }
    }

    [Fact]
    public async Task Answers_file_goes_through_the_network_answers_to_the_tunnel_port_check()
    {
        using var services = new Part016.OnlineServices();
        Environment.SetEnvironmentVariable("BACKEND_INSTALLER_SERVICES", services.Url);
        try
        {
            await using var tool = new WebConfigToolHost();

            var upload = await Upload(tool.Client, Answers(services.Url + "progress", Part016.PostInstallTests.ThroughThePorts(services)));

            // The added port answers carry the upload through the network steps up to the tunnel
            // port check, which rejects equal ports with this code.
            Assert.Equal("TunnelPort", (string?)upload["stepCode"]);
            Assert.Equal("PORTS_SHOULD_NOT_BE_EQUAL_SETUP_CONFIG", (string?)upload["errorMessage"]);
        }
        finally
        {
            Environment.SetEnvironmentVariable("BACKEND_INSTALLER_SERVICES", null);
        }
    }

    [Fact]
    public async Task Domain_list_comes_from_the_online_service_and_a_refusal_is_reported()
    {
        using var services = new Part016.OnlineServices();
        Environment.SetEnvironmentVariable("BACKEND_INSTALLER_SERVICES", services.Url);
        try
        {
            // The first host runs while the listener has no domains file, so the reply has success
            // false and an empty list.
            await using (var tool = new WebConfigToolHost())
            {
                var refused = await Get(tool.Client, "Home/DomainNameSuffixes");
                Assert.False((bool)refused["success"]!);
                Assert.Empty(refused["dnsSuffixes"]!);
            }

            // The second host is built only after the file is registered, and its first entry
            // carries the domain field.
            services.Files["apiv2/domains"] = """[{"code":"eu","name":"Europe","domain":"pbx.example.com","group":"Europe","allowedToNewRegistrations":true}]""";
            await using (var tool = new WebConfigToolHost())
            {
                var list = await Get(tool.Client, "Home/DomainNameSuffixes");
                Assert.True((bool)list["success"]!);
                Assert.Equal("pbx.example.com", (string?)list["dnsSuffixes"]![0]!["domain"]);
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("BACKEND_INSTALLER_SERVICES", null);
        }
    }

    /// <summary>
    /// Sends a POST with no body; the bool parameter exists only to tell this overload apart from
    /// the GET one.
    /// </summary>
    private static async Task<JToken> Get(HttpClient client, string path, bool post) =>
        JToken.Parse(await (await client.PostAsync(path, null)).EnsureSuccessStatusCode().Content.ReadAsStringAsync());

    [Fact]
    public async Task Cleanup_drops_the_databases_and_resets_the_password_and_the_test_restores_both()
    {
        using var cluster = new PrivateCluster();
        // Pooling=false makes each connection authenticate anew, so the password change is seen at
        // once instead of being hidden by a pooled connection.
        string Connection(string password, string database = "postgres") =>
            $"Host=127.0.0.1;Port={cluster.Port};Username=phonesystem;Password={password};Database={database};Pooling=false";
        void Sql(string password, string sql)
        {
            using var connection = new NpgsqlConnection(Connection(password));
            connection.Open();
            using var command = new NpgsqlCommand(sql, connection);
            command.ExecuteNonQuery();
        }
        // These are the databases Cleanup is expected to drop.
        Sql("phonesystem", "CREATE DATABASE database_single");
        Sql("phonesystem", "CREATE DATABASE masterprofiles");

        var ini = Path.Combine(TestEnvironment.AppData, "Bin", "BRIVOLIAPhoneSystem.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(ini)!);
        // Keeps any existing ini so the finally block can restore it.
        var before = File.Exists(ini) ? File.ReadAllText(ini) : null;
        // Gives the tool the cluster's port and the read-only admin user with its current
        // password.
        File.WriteAllText(ini, $"[QMDatabase]\nDBPort={cluster.Port}\n\n[DbAdminREADONLY]\nUser=phonesystem\nPassword=phonesystem\n");
        try
        {
            await using var tool = new WebConfigToolHost();

            var answer = await (await tool.Client.GetAsync("Home/Cleanup")).Content.ReadAsStringAsync();

            // The action returns a JSON string, hence the quotes around Success.
            Assert.Equal("\"Success\"", answer);
            // The old password now fails authentication.
            Assert.Throws<PostgresException>(() => Sql("phonesystem", "SELECT 1"));
            using (var connection = new NpgsqlConnection(Connection("DB_PASSWORD_PLACEHOLDER")))
            {
                connection.Open();
                using var command = new NpgsqlCommand("SELECT count(*) FROM pg_database WHERE datname IN ('database_single', 'masterprofiles')", connection);
                Assert.Equal(0L, (long)command.ExecuteScalar()!);
            }
            // The journal in ServicesDir shows that Cleanup started postgresql.
            Assert.Contains("start postgresql", File.ReadAllText(Path.Combine(tool.ServicesDir, "journal")));
        }
        finally
        {
            // Restores the earlier ini, or deletes it if none existed before.
            if (before == null) File.Delete(ini); else File.WriteAllText(ini, before);
        }

        // the test restores both: the database and the password
        Sql("DB_PASSWORD_PLACEHOLDER", "ALTER USER phonesystem PASSWORD 'phonesystem'");
        // Only database_single is recreated; opening it with the old password proves the restore
        // worked.
        Sql("phonesystem", "CREATE DATABASE database_single");
        using var restored = new NpgsqlConnection(Connection("phonesystem", "database_single"));
        restored.Open();
    }
}
