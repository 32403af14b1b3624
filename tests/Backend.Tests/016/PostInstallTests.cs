/*
 * Exercises the installer's console flow and helpers through the container its console start
 * builds. The constructor points BACKEND_INSTALLER_SERVICES at a local OnlineServices listener
 * before building the container, so licence, IP, domain, backup download and progress calls reach
 * that listener. Answers-file runs capture console output with Run, then check its text and the
 * recorded requests. Other tests resolve single services for certificate conversion, backup
 * version checks, port checks and log masking.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Autofac;
using Microsoft.Extensions.Logging;
using PostInstall;
using PostInstall.Services.BackupSettingsValidation;
using Xunit;

namespace Backend.Tests.Part016;

/// <summary>
/// The installer as its console start builds it (PostInstallCmd: 069's container with the service
/// manager): the answers-file run, certificate conversions, the backup version check, port checks
/// and the password masking of its log. The online services are a local listener
/// (BACKEND_INSTALLER_SERVICES).
/// </summary>
public class PostInstallTests : IDisposable
{
    private readonly OnlineServices services = new();
    private readonly IContainer container;

    public PostInstallTests()
    {
        Environment.SetEnvironmentVariable("BACKEND_INSTALLER_SERVICES", services.Url);
        Strings.LoadLocalizedStrings();
        container = PostInstallCmd.Program.BuildContainer();
    }

    public void Dispose()
    {
        container.Dispose();
        Environment.SetEnvironmentVariable("BACKEND_INSTALLER_SERVICES", null);
        services.Dispose();
    }

    /// <summary>
    /// Writes a new answers file under the app data folder with console mode, the installation type
    /// and the licence key. Any extra options from more go inside tcxinit, followed by one
    /// extension and a progress URL on the listener's progress path, which answers POSTs with 200.
    /// </summary>
    private string AnswersFile(string licenseKey, string more = "", string type = "new")
    {
        var path = Path.Combine(TestEnvironment.AppData, "answers-" + Guid.NewGuid().ToString("N") + ".xml");
        File.WriteAllText(path, $"""
            <?xml version="1.0"?>
            <SetupConfig>
              <tcxinit>
                <option><code>WebOrConsole</code><answer>console</answer></option>
                <option><code>InstallationType</code><answer>{type}</answer></option>
                <option><code>LicenseKey</code><answer>{licenseKey}</answer></option>{more}
              </tcxinit>
              <extensions><extension><Number>100</Number><EmailAddress>op@example.com</EmailAddress></extension></extensions>
              <ReportInstallationProgressUrl>{services.Url}progress</ReportInstallationProgressUrl>
            </SetupConfig>
            """);
        return path;
    }

    /// <summary>
    /// Answers from the public IP to the tunnel port (the product's FQDN), with the licence service
    /// down (no licence information) and the tunnel port on the one after the SIP port.
    /// </summary>
    internal static string ThroughThePorts(OnlineServices services)
    {
        // getip answers with the loopback address, and apiv2/domains offers one domain in group
        // Europe with code eu, matching the DomainGroup and DnsSuffix answers.
        services.Files["getip"] = "127.0.0.1";
        services.Files["apiv2/domains"] = """[{"code":"eu","name":"Europe","domain":"pbx.example.com","group":"Europe","allowedToNewRegistrations":true}]""";
        services.Down.Add("api/key/activate");
        // Each FreePort call picks its own port; the tunnel port is the SIP port plus one.
        var sip = Part021.SmtpSink.FreePort();
        (string, object)[] answers = [("PublicIP", "auto"), ("StaticOrDynamicIP", "static"), ("LocalIP", "auto"), ("NAT", "nonat"),
            ("NeedFqdn", "yes"), ("Hostname", "mypbx"), ("DomainGroup", "Europe"), ("DnsSuffix", "eu"), ("HasLocalDns", "no"),
            ("HttpsPort", Part021.SmtpSink.FreePort()), ("HttpPort", Part021.SmtpSink.FreePort()), ("SipPort", sip), ("TunnelPort", sip + 1)];
        // Each pair becomes one option element; for example ("NAT", "nonat") gives
        // <option><code>NAT</code><answer>nonat</answer></option>.
        return string.Concat(answers.Select(a => $"<option><code>{a.Item1}</code><answer>{a.Item2}</answer></option>"));
    }

    /// <summary>
    /// Swaps Console.Out for a StringWriter while the action runs and restores it in finally. If
    /// the action throws, the exception propagates and no output is returned.
    /// </summary>
    private static string Run(Action action)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    [Fact]
    public void Answers_file_run_stops_at_a_bad_answer_and_posts_the_error_to_the_progress_url()
    {
        var setup = container.Resolve<Setup>();
        var answers = AnswersFile("not-a-key");

        var output = Run(() => setup.RequestSetupParametersAndExecute(typeof(PostInstallTests).Assembly.Location, ["-answers", answers, "-nologo"]));

        Assert.Contains("Dns names resolved", output);
        Assert.Contains("answer LicenseKey: Invalid license key format", output);
        // WaitFor polls because the listener records the posted error on its own loop, not during
        // the call.
        var posted = services.WaitFor(r => r.Method == "POST" && r.Path == "progress" && r.Body.Contains("LicenseKey"));
        Assert.Contains("Invalid license key format", posted.Body);
    }

    [Fact]
    public void Answers_file_run_stops_where_the_licence_lookup_is_refused()
    {
        var setup = container.Resolve<Setup>();

        // Here the activation path is neither in Down nor in Files, so the listener answers it
        // with 404.
        var output = Run(() => setup.RequestSetupParametersAndExecute(typeof(PostInstallTests).Assembly.Location, ["-answers", AnswersFile("AB12-CD34-EF56-GH78"), "-nologo"]));

        Assert.Contains(services.Requests, r => r.Path == "api/key/activate");
        Assert.Contains("answer LicenseKey", output);
    }

    [Fact]
    public void Answers_file_run_goes_through_the_network_answers_to_the_tunnel_port_check()
    {
        var setup = container.Resolve<Setup>();
        var answers = AnswersFile("AB12-CD34-EF56-GH78", ThroughThePorts(services));

        var output = Run(() => setup.RequestSetupParametersAndExecute(typeof(PostInstallTests).Assembly.Location, ["-answers", answers, "-nologo"]));

        // The run gets through every network answer and stops at TunnelPort with the message
        // checked here.
        Assert.Contains("answer TunnelPort: Ports should not be equal", output);
    }

    [Fact]
    public void Answers_file_restore_stops_at_a_backup_address_that_fails_to_download()
    {
        var setup = container.Resolve<Setup>();
        // A restore whose BackupFile URL is on the listener; backup.zip is not in Files, so the
        // download gets 404.
        var answers = AnswersFile("AB12-CD34-EF56-GH78", $"<option><code>BackupFile</code><answer>{services.Url}backup.zip</answer></option>", "restore");

        var output = Run(() => setup.RequestSetupParametersAndExecute(typeof(PostInstallTests).Assembly.Location, ["-answers", answers, "-nologo"]));

        Assert.Contains("answer BackupFile: File not found", output);
    }

    [Fact]
    public void Operator_email_is_asked_when_neither_a_backup_nor_the_answers_file_gives_a_valid_one()
    {
        // Breadth-first walk over the menu graph: the list grows while the index advances, and the
        // Contains check keeps nodes reached twice from being added again, so cycles end.
        var nodes = new List<MenuNode> { container.Resolve<MenuBuilder>().BuildMenu() };
        for (var i = 0; i < nodes.Count; i++)
            nodes.AddRange(nodes[i].Transitions.Select(t => t.To).Where(n => !nodes.Contains(n)));
        var request = nodes.First(n => n.Request.RequestCode == "OperatorEmail").Request;
        var settings = new SetupSettings { SetupConfig = new SetupConfig { ManagementConsoleWizardSettings = new() } };
        var console = container.Resolve<IConsoleWrapper>();

        // The request is checked first as an interactive run without extensions, then as an
        // answers-file run whose only extension has an invalid address. Both checks return
        // non-null, and the invalid address is not copied into the wizard settings.
        object interactive = request.CheckBeforeRequest(console, settings);
        settings.InstallFromConfig = true;
        settings.SetupConfig.Extensions = [new() { Number = "100", EmailAddress = "not-an-address" }];
        object answersFile = request.CheckBeforeRequest(console, settings);

        Assert.NotNull(interactive);
        Assert.NotNull(answersFile);
        Assert.Null(settings.SetupConfig.ManagementConsoleWizardSettings.OperatorExtensionEmailAddress);
    }

    [Fact]
    public void Help_prints_the_options_and_runs_nothing()
    {
        var setup = container.Resolve<Setup>();

        var output = Run(() => setup.RequestSetupParametersAndExecute(typeof(PostInstallTests).Assembly.Location, ["-help"]));

        Assert.Contains("-answers", output);
        // No request reaching the listener shows that -help ran no setup step.
        Assert.Empty(services.Requests);
    }

    private static X509Certificate2 SelfSigned()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=pbx.example.com", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    }

    [Fact]
    public void Pfx_is_converted_to_pem_certificate_and_key()
    {
        using var certificate = SelfSigned();
        var generator = container.Resolve<ICertificateGenerator>();

        // The PFX is exported with password secret. The PEM pair must rebuild the same certificate
        // with its private key, and the wrong password gives null.
        var pem = generator.ConvertPfxToPem(certificate.Export(X509ContentType.Pfx, "secret"), "secret");

        using var roundTrip = X509Certificate2.CreateFromPem(Encoding.ASCII.GetString(pem!.Certificate), Encoding.ASCII.GetString(pem.Key));
        Assert.Equal(certificate.Thumbprint, roundTrip.Thumbprint);
        Assert.True(roundTrip.HasPrivateKey);
        Assert.Null(generator.ConvertPfxToPem(certificate.Export(X509ContentType.Pfx, "secret"), "wrong"));
    }

    [Fact]
    public void Encrypted_key_is_decrypted_and_a_wrong_password_gives_null()
    {
        using var rsa = RSA.Create(2048);
        // The key is exported as encrypted PKCS#8 PEM using AES-256-CBC, SHA-256 and 1000
        // iterations.
        var encrypted = Encoding.ASCII.GetBytes(rsa.ExportEncryptedPkcs8PrivateKeyPem("secret",
            new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1000)));
        var generator = container.Resolve<ICertificateGenerator>();

        var key = generator.DecryptPemCertificateKey(encrypted, "secret");

        using var decrypted = RSA.Create();
        decrypted.ImportFromPem(Encoding.ASCII.GetString(key));
        // Comparing the public moduli shows the decrypted key is the same key without exporting
        // private parts.
        Assert.Equal(rsa.ExportParameters(false).Modulus, decrypted.ExportParameters(false).Modulus);
        Assert.Null(generator.DecryptPemCertificateKey(encrypted, "wrong"));
    }

    [Fact]
    public void Backup_version_is_checked_against_the_oldest_and_the_running_version()
    {
        var validator = container.Resolve<IBackupSettingsValidator>();

        // A version below the oldest supported gives OLD_BACKUP_VERSION with the version in its
        // text, and one above the running version gives the newer error. Null is invalid unless
        // canBeNull is set.
        var old = Assert.IsType<ValidationResult.Invalid>(validator.Validate(new Version(15, 4)));
        Assert.Equal("OLD_BACKUP_VERSION", old.ErrorCode);
        Assert.Contains("15.4", old.ToString());
        var newer = Assert.IsType<ValidationResult.Invalid>(validator.Validate(new Version(99, 0)));
        Assert.Equal("BACKUP_VERSION_NEWER_PBX_VERSION", newer.ErrorCode);
        Assert.IsType<ValidationResult.Invalid>(validator.Validate(null));
        Assert.IsType<ValidationResult.Valid>(validator.Validate(null, canBeNull: true));
    }

    [Fact]
    public void Port_check_tells_a_busy_port_from_a_free_one()
    {
        var ports = container.Resolve<PortHelper>();
        // Listening on port 0 of all interfaces holds a port the system picked until the using
        // scope ends.
        using var busy = new TcpListener(IPAddress.Any, 0);
        busy.Start();
        var busyPort = (ushort)((IPEndPoint)busy.LocalEndpoint).Port;
        var freePort = (ushort)Part021.SmtpSink.FreePort();

        Assert.False(ports.CheckOrReleasePort(busyPort).IsFree);
        Assert.True(ports.CheckOrReleasePort(freePort).IsFree);
        // Port 5062 lies in the 5060 to 5065 range but not in the single-port 80 range, so that
        // range is returned.
        Assert.Equal(new PortRange(5060, 5065), PortHelper.FindIntersectedPortRange([new PortRange(80), new PortRange(5060, 5065)], 5062));
    }

    [Fact]
    public void Log_lines_with_passwords_are_masked()
    {
        var logger = container.Resolve<ILogger<PostInstallTests>>();

        logger.LogInformation("user = admin");
        // Password lines must lose their value and leave Password Removed in the log. In the
        // multi-line message only the MasterDBPassword line is masked and the DBHost line stays.
        logger.LogInformation("pbxpass = hunter2");
        logger.LogInformation("settings:\nMasterDBPassword = s3cret\nDBHost = 127.0.0.1");

        // Single requires exactly one PostInstall log file anywhere under the app data folder.
        var log = File.ReadAllText(Directory.GetFiles(TestEnvironment.AppData, "PostInstall*.log", SearchOption.AllDirectories).Single());
        Assert.Contains("user = admin", log);
        Assert.DoesNotContain("hunter2", log);
        Assert.DoesNotContain("s3cret", log);
        Assert.Contains("DBHost = 127.0.0.1", log);
        Assert.Contains("Password Removed", log);
    }
}
