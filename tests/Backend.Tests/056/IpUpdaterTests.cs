/*
 * Tests the IpUpdater library: local address listing, the ini file updates, and the FQDN order and
 * status wait against the activation service. Files go to a per-instance folder. Dispose deletes
 * that folder and empties the STUN and DNS helper parameters tests set on the root phone system.
 * The FQDN tests give ErpService a nested ActivationService that is both client factory and
 * message handler. It records the POST order, answers it with request id 7 and key k7, then serves
 * scripted poll answers in turn, so a test can check what was sent and how the wait loop reacts.
 */
using System.Net;
using System.Text;
using IpUpdater;
using Microsoft.Extensions.Logging.Abstractions;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part056;

public class IpUpdaterTests : IDisposable
{
    /// <summary>
    /// A fresh folder name per test instance, so tests never share files.
    /// </summary>
    private readonly string folder = Path.Combine(TestEnvironment.AppData, "056-" + Guid.NewGuid().ToString("N"));

    public IpUpdaterTests() => Directory.CreateDirectory(folder);

    public void Dispose()
    {
        // These live on the shared root phone system, so they are emptied for later tests.
        foreach (var name in new[] { "STUNSRV", "STUNSRVPORT", "STUNSRV2", "STUNSRV2PORT", "ENABLE_DNS_HELPER" })
            PhoneSystem.Root.SetParameter(name, "");
        Directory.Delete(folder, true);
    }

    [Fact]
    public void Local_addresses_skip_loopback_and_loopback_is_still_local()
    {
        var service = new IpService(NullLogger.Instance);
        var result = service.GetIpAddresses();

        // Loopback is left out of the list, yet IsLocalIp still counts it as local.
        Assert.DoesNotContain(result.IpAddresses, ip => IPAddress.IsLoopback(ip.IpAddress!));
        // HaveIPv6Addresses must match whether any listed address is IPv6.
        Assert.Equal(result.IpAddresses.Any(ip => ip.IsIpv6), result.HaveIPv6Addresses);
        Assert.True(service.IsLocalIp(IPAddress.Loopback));
        Assert.False(service.IsLocalIp(IPAddress.Parse("198.51.100.77")));
    }

    [Fact]
    public void Phone_system_ini_gets_the_read_only_account_and_keeps_the_other_keys_and_a_backup()
    {
        string path = Path.Combine(folder, "BRIVOLIAPhoneSystem.ini");
        // The ini starts with another section and an old read-only account, to show the other keys
        // survive.
        File.WriteAllText(path, "[CfgServerProfile]\nDBHost=127.0.0.1\n[DbAdminREADONLY]\nUser=old\nPassword=oldpw\n");
        var updater = new IniFilesUpater(NullLogger<IniFilesUpater>.Instance) { ConfigurationPath = folder };

        updater.UpdatePhoneSystemIni("reader", "secret");

        var ini = path.ReadIniData(NullLogger.Instance);
        Assert.Equal("127.0.0.1", ini["CfgServerProfile"]["DBHost"]);
        Assert.Equal("reader", ini["DbAdminREADONLY"]["User"]);
        Assert.Equal("secret", ini["DbAdminREADONLY"]["Password"]);
        // The backup holds the old content, and no .tmp file is left behind.
        Assert.Contains("User=old", File.ReadAllText(path + ".bak"));
        Assert.False(File.Exists(path + ".tmp"));
    }

    [Fact]
    public void Missing_ini_reads_empty_and_unreadable_ini_reads_null()
    {
        // A missing file reads as data with no sections, while an unclosed section header reads as
        // null.
        Assert.Empty(Path.Combine(folder, "none.ini").ReadIniData(NullLogger.Instance).Sections);
        string bad = Path.Combine(folder, "bad.ini");
        File.WriteAllText(bad, "[open\nkey=value\n");
        Assert.Null(bad.ReadIniData(NullLogger.Instance));
    }

    [Fact]
    public void Media_server_ini_takes_the_configured_stun_servers_when_the_ip_is_dynamic_and_the_public_ip_when_static()
    {
        var ps = PhoneSystem.Root;
        ps.SetParameter("STUNSRV", "stun.local");
        ps.SetParameter("STUNSRVPORT", "3478");
        ps.SetParameter("STUNSRV2", "stun2.local"); // no port: left out
        var updater = new IniFilesUpater(NullLogger<IniFilesUpater>.Instance)
        {
            ConfigurationPath = folder, LocalIP = "10.0.0.5", PublicIP = "192.0.2.10", LogDirectoryPath = "/var/log/ms", IsDynamicIP = true,
        };
        string path = Path.Combine(folder, "3cxmediaserver.ini");

        updater.UpdateMediaServerIni(ps);
        var section = path.ReadIniData(NullLogger.Instance)["MSSettingsCache"];
        // With a dynamic IP, EXTADDR is empty, EXTIF takes the local IP, blind ports are 0, and
        // STUN lists only the server that has a port.
        Assert.Equal("PT_STRING,", section["EXTADDR"]);
        Assert.Equal("PT_STRING,10.0.0.5", section["EXTIF"]);
        Assert.Equal("PT_INT32,0", section["MS_BLINDEXTPORTS"]);
        Assert.Equal("PT_STRINGARRAY,stun.local:3478,", section["STUN"]);
        Assert.Equal("PT_INT32,7000", section["FLP"]);

        // IsStaticIP switches EXTADDR to the public IP and blind ports to 1.
        updater.IsStaticIP = true;
        updater.UpdateMediaServerIni(ps);
        section = path.ReadIniData(NullLogger.Instance)["MSSettingsCache"];
        Assert.Equal("PT_STRING,192.0.2.10", section["EXTADDR"]);
        Assert.Equal("PT_INT32,1", section["MS_BLINDEXTPORTS"]);
    }

    [Fact]
    public async Task Fqdn_request_posts_the_order_and_returns_the_certificate_when_completed()
    {
        PhoneSystem.Root.SetParameter("ENABLE_DNS_HELPER", "1");
        // The first poll answers PROCESSING, and every later one the COMPLETED body.
        var server = new ActivationService("PROCESSING", "{\"Status\":\"COMPLETED\",\"WebmeetingFQDN\":\"pbx.example.net\",\"PEM\":\"pem\",\"RegenerateCertificateExpiredInDays\":\"-3\"}");
        var erp = new ErpService(NullLogger.Instance, server) { HttpsPort = 5001 };

        var result = await erp.FqdnCreationRequest("pbx.example.com", null, "192.0.2.10", "KEY-1", Encoding.ASCII.GetBytes("CSR"), null, false, false);

        Assert.Equal(FqdnCreationResultType.Success, result.FqdnCreationResultType);
        Assert.Equal("pbx.example.net", result.WebmeetingFqdn);
        Assert.Equal("pem", Encoding.ASCII.GetString(result.CertificateInPemFormat));
        // The service sent -3 but the result holds 25, so the value is not passed through as
        // received.
        Assert.Equal(25, result.RegenerateCertificateExpiredInDays);
        var order = Newtonsoft.Json.Linq.JObject.Parse(server.PostedBody!);
        Assert.Equal("/apiv2/FQDN", server.PostedPath);
        Assert.Equal("pbxexample", (string)order["name"]!);
        Assert.Equal("eu", (string)order["domaincode"]!);
        Assert.Equal(5061, (int)order["tls_tcp_port"]!);
        Assert.Equal(5001, (int)order["https_port"]!);
        Assert.Equal("CSR", (string)order["CSR"]!);
        Assert.NotNull(order["int_ipv4"]);
        // The poll sends back the id and key from the POST answer.
        Assert.Equal("requestId=7&requestKey=k7", server.PolledQuery);
    }

    [Theory]
    [InlineData("LicenseKeyNotFound", FqdnCreationResultType.UnknownKey)]
    [InlineData("LicenseKeyAlreadyBound", FqdnCreationResultType.KeyAlreadyBoundToAnotherFqdn)]
    [InlineData("InternalLetsEncryptError", FqdnCreationResultType.LetsEncryptError)]
    [InlineData("SomethingElse", FqdnCreationResultType.OtherError)]
    public async Task Fqdn_request_refused_by_the_service_comes_back_as_a_failed_result(string errorCode, FqdnCreationResultType expected)
    {
        // Every poll answers ERROR with the given code, and the Error text appears in the message.
        var server = new ActivationService("{\"Status\":\"ERROR\",\"ErrorCode\":\"" + errorCode + "\",\"Error\":\"refused\"}");
        var erp = new ErpService(NullLogger.Instance, server);

        // With these arguments the order goes to the Failover path and leaves out ext_ipv4 and
        // sip_udp_port.
        var result = await erp.FqdnCreationRequest("pbx.example.com", "us", null, "KEY-1", null, null, true, true);

        Assert.Equal(expected, result.FqdnCreationResultType);
        Assert.Equal("Error creating FQDN: refused", result.ErrorMessage);
        Assert.Equal("/apiv2/FQDN/Failover", server.PostedPath);
        var order = Newtonsoft.Json.Linq.JObject.Parse(server.PostedBody!);
        Assert.Null(order["ext_ipv4"]);
        Assert.Null(order["sip_udp_port"]);
    }

    [Fact]
    public async Task Fqdn_wait_times_out_when_the_service_never_finishes()
    {
        var server = new ActivationService("PROCESSING");
        var erp = new ErpService(NullLogger.Instance, server);
        var statuses = new List<string?>();

        // The wait allows 2 s with a poll each second. The status callback fires only on a change,
        // so repeated PROCESSING answers give one entry over at least two polls.
        var ex = await Assert.ThrowsAsync<FqdnGenerationException>(() => erp.WaitForFqdnCreation(
            new PostCreateFqdnResponse { RequestId = 7, RequestKey = "k7", TotalTimeFQDN = 2, ClientCheckStatusIntervalInSeconds = 1 },
            (old, now) => statuses.Add(now)));

        Assert.Equal(FqdnCreationResultType.OtherError, ex.FqdnCreationResultType);
        Assert.Equal("Can not create FQDN in 2 seconds", ex.Message);
        Assert.Equal(new string?[] { "PROCESSING" }, statuses);
        Assert.True(server.Polls >= 2);
    }

    [Fact]
    public async Task Fqdn_wait_goes_on_after_a_poll_that_hits_the_client_timeout()
    {
        // The first poll hangs until the 200 ms client timeout. The wait goes on, and the second
        // poll completes it.
        var server = new ActivationService("SLOW", "{\"Status\":\"COMPLETED\",\"WebmeetingFQDN\":\"pbx.example.net\",\"PEM\":\"pem\"}") { Timeout = TimeSpan.FromMilliseconds(200) };
        var erp = new ErpService(NullLogger.Instance, server);

        var result = await erp.WaitForFqdnCreation(
            new PostCreateFqdnResponse { RequestId = 7, RequestKey = "k7", TotalTimeFQDN = 10, ClientCheckStatusIntervalInSeconds = 1 }, null);

        Assert.Equal("pbx.example.net", result.WebmeetingFqdn);
        Assert.Equal(2, server.Polls);
    }

    [Fact]
    public async Task Fqdn_wait_stops_when_the_service_does_not_know_the_request()
    {
        // A 404 on the first poll ends the wait at once, well within its 30 s.
        var server = new ActivationService { NotFound = true };
        var erp = new ErpService(NullLogger.Instance, server);

        var ex = await Assert.ThrowsAsync<FqdnGenerationException>(() => erp.WaitForFqdnCreation(
            new PostCreateFqdnResponse { RequestId = 7, RequestKey = "k7", TotalTimeFQDN = 30, ClientCheckStatusIntervalInSeconds = 1 }, null));

        Assert.Contains("is not found", ex.Message);
        Assert.Equal(1, server.Polls);
    }

    /// <summary>The activation service as the HTTP client factory's handler: takes the order, then answers the polls in turn (a bare word is a status; SLOW never answers, so the poll ends at the client timeout).</summary>
    private sealed class ActivationService(params string[] answers) : HttpMessageHandler, IHttpClientFactory
    {
        /// <summary>
        /// What the handler saw, kept for the assertions.
        /// </summary>
        public string? PostedBody, PostedPath, PolledQuery;
        public int Polls;
        public bool NotFound;
        /// <summary>
        /// Infinite by default, so only a test that sets a finite value can end a SLOW poll.
        /// </summary>
        public TimeSpan Timeout = System.Threading.Timeout.InfiniteTimeSpan;

        /// <summary>
        /// disposeHandler false keeps the shared handler usable after ErpService disposes a client.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, false) { Timeout = Timeout };

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Every request must go to the activation service host.
            Assert.Equal("activate.pbxvendor.example", request.RequestUri!.Host);
            if (request.Method == HttpMethod.Post)
            {
                PostedPath = request.RequestUri.AbsolutePath;
                PostedBody = await request.Content!.ReadAsStringAsync(cancellationToken);
                // The answer to the order. Its id and key are what later polls send back.
                return Json("{\"RequestId\":7,\"RequestKey\":\"k7\",\"TotalTimeFQDN\":20,\"ClientCheckStatusIntervalInSeconds\":1}");
            }

            PolledQuery = request.RequestUri.Query.TrimStart('?');
            if (NotFound)
            {
                Polls++;
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            // Poll n gets answers[n], and polls past the end repeat the last answer. With
            // ("PROCESSING", body), poll 0 gets PROCESSING and polls 1, 2… get the body.
            string answer = answers[Math.Min(Polls++, answers.Length - 1)];
            if (answer == "SLOW")
                await Task.Delay(System.Threading.Timeout.Infinite, cancellationToken);
            // A bare word is wrapped as a JSON object with that Status.
            return Json(answer.StartsWith('{') ? answer : "{\"Status\":\"" + answer + "\"}");
        }

        private static HttpResponseMessage Json(string body) =>
            new(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
    }
}
