/*
 * Runs the whole install through the setup executor resolved from the container the console start
 * builds. The run uses a private database cluster reached only by its socket folder, the systemctl
 * program from the stubs folder, and the OS program log. Each step the run reports is collected;
 * the test checks the first four in order, the last one, the programs logged, and that the licence
 * stays unactivated. Process-wide environment variables and the settings INI are changed for the
 * run and put back in finally.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Autofac;
using PostInstall;
using Xunit;

namespace Backend.Tests.Part016;

/// <summary>
/// The install run (SetupExecutor.ExecuteSetup) as the console start builds it, on the stand-ins:
/// the OS programs (stubs/osprograms at /usr/sbin), the systemctl stand-in, the configuration
/// stand-in, and a PostgreSQL cluster of the test's own reached through its socket folder
/// (BACKEND_INSTALLER_DBHOST), so that the role password the run sets is not the shared one.
/// </summary>
public class ExecuteSetupTests
{
    [Fact]
    public void Install_runs_through_its_steps_and_the_licence_stays_unactivated()
    {
        using var cluster = new Part069.PrivateCluster(socketOnly: true);
        var stub = AppContext.BaseDirectory;
        // Walks up from the test's base directory until a parent holds stubs/systemctl/systemctl.
        while (!File.Exists(Path.Combine(stub, "stubs", "systemctl", "systemctl")))
            stub = Path.GetDirectoryName(stub)!;
        stub = Path.Combine(stub, "stubs", "systemctl");
        // PATH is prefixed only when it does not already start with that folder, so repeated runs
        // in one process do not stack copies.
        if (!Environment.GetEnvironmentVariable("PATH")!.StartsWith(stub + ":"))
            Environment.SetEnvironmentVariable("PATH", stub + ":" + Environment.GetEnvironmentVariable("PATH"));
        // A fresh systemctl state folder per run, named with a GUID, under the test app data
        // folder.
        var services = Path.Combine(TestEnvironment.AppData, "systemctl-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(services);
        Environment.SetEnvironmentVariable("SYSTEMCTL_STATE_DIR", services);
        Environment.SetEnvironmentVariable("BACKEND_INSTALLER_DBHOST", cluster.SocketFolder);
        // the app data folder laid out as the README's Settings do (the settings INI in Bin)
        var ini = Path.Combine(TestEnvironment.AppData, "Bin", "BRIVOLIAPhoneSystem.ini");
        // The existing INI text, or null when there is none, is kept so finally can restore it or
        // delete the copied file.
        var before = File.Exists(ini) ? File.ReadAllText(ini) : null;
        Directory.CreateDirectory(Path.GetDirectoryName(ini)!);
        // The INI comes from the 058_ExtensionUtils folder two levels above the systemctl stubs
        // folder.
        File.Copy(Path.Combine(stub, "..", "..", "058_ExtensionUtils", "BRIVOLIAPhoneSystem.ini"), ini, true);
        try
        {
            Strings.LoadLocalizedStrings();
            using var container = PostInstallCmd.Program.BuildContainer();
            var settings = container.Resolve<SettingsConstructor>().GetSetupSettings(typeof(ExecuteSetupTests).Assembly.Location, new CommandLineArguments(), false);
            // One empty .service file is written into the state folder for each service name the
            // service manager lists.
            foreach (var name in Part010Services())
                File.WriteAllText(Path.Combine(services, name + ".service"), "");
            Fill(settings);
            // what the phone system's own configuration holds from its start: its version
            SOLLAVEX.Configuration.PhoneSystem.Root.SetParameter("VERSION", "20.0.4.100");
            var steps = new List<CreatePbxStep>();

            // The callback appends each reported state's step, keeping the order the run reports
            // them in.
            var result = container.Resolve<ISetupExecutor>().ExecuteSetup(settings, state => steps.Add(state.Step));

            Assert.False(result.LicenseActivated);
            Assert.Equal(
                [CreatePbxStep.Initial, CreatePbxStep.CreatingConfigFiles, CreatePbxStep.StartingDatabaseService, CreatePbxStep.CreatingDatabase],
                steps.Take(4));
            Assert.Equal(CreatePbxStep.FirewallSetup, steps[^1]);
            var os = File.ReadAllText(Path.Combine(TestEnvironment.AppData, "osprograms.log"));
            Assert.Contains("BRIVOLIAEnableNginx", os);
            // The HTTP port in the logged post-install call is expected to be the 5000 set in
            // Fill.
            Assert.Contains($"BRIVOLIAPostInstall --http={settings.NetworkSettings.NginxHttpPort}", os);
        }
        finally
        {
            if (before == null) File.Delete(ini); else File.WriteAllText(ini, before);
            // These variables are process-wide, so they are cleared whatever the outcome.
            Environment.SetEnvironmentVariable("BACKEND_INSTALLER_DBHOST", null);
            Environment.SetEnvironmentVariable("SYSTEMCTL_STATE_DIR", null);
        }
    }

    private static IEnumerable<string> Part010Services() =>
        _BRIVOLIA.ServiceManager.ServiceManagerUtils.AllServices.Select(s => s.Name);

    private static void Fill(SetupSettings settings)
    {
        // A 2048-bit RSA key and a self-signed certificate valid from a day ago to 30 days ahead.
        // Both are handed to the settings as ASCII PEM bytes.
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=pbx.example.com", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        // UseConfigFile setup with every network, certificate and operator value set here, and one
        // extension matching operator extension 100.
        settings.SetupType = SetupType.UseConfigFile;
        settings.LicenseKey = "AB12-CD34-EF56-GH78";
        settings.NetworkSettings.ExternalFqdn = "pbx.example.com";
        settings.NetworkSettings.InternalFqdn = "pbx.example.com";
        settings.NetworkSettings.PublicIp = IPAddress.Parse("127.0.0.1");
        settings.NetworkSettings.LocalIp = IPAddress.Parse("127.0.0.1");
        settings.NetworkSettings.NginxHttpPort = 5000;
        settings.NetworkSettings.NginxHttpsPort = 5001;
        settings.NetworkSettings.SipPort = 5060;
        settings.NetworkSettings.TunnelPort = 5090;
        settings.CertificateSettings.CertificateIssuer = CertificateIssuer.CustomUserCertificate;
        settings.CertificateSettings.Certificate = Encoding.ASCII.GetBytes(certificate.ExportCertificatePem());
        settings.CertificateSettings.CertificateKey = Encoding.ASCII.GetBytes(rsa.ExportRSAPrivateKeyPem());
        settings.SetupConfig.ManagementConsoleWizardSettings = new ManagementConsoleWizardSettings
        {
            OperatorExtension = "100",
            OperatorExtensionEmailAddress = "op@example.com",
            OperatorExtensionFirstName = "Op",
            OperatorExtensionLastName = "Erator",
            ExtensionLength = 3,
        };
        settings.SetupConfig.Extensions = [new PostInstall.Extension { Number = "100", EmailAddress = "op@example.com" }];
    }
}
