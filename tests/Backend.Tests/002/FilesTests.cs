/*
 * Checks the phone system's file-backed settings: storing and checking the domain certificate,
 * failover options kept as one XML parameter, choosing a prompt set per DN, extension greeting
 * files, and reading and writing prompt-set XML. Parameters are changed through SetParameter or
 * Keep so the base class restores them, and objects go through Save so they are deleted
 * afterwards.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using ConfigurationManagementModel;
using GenericUtilsNet;
using MimeKit.Cryptography;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part002;

/// <summary>Certificates, failover settings, prompt sets and greetings.</summary>
public sealed class FilesTests : ConfigurationModelTestBase
{
    /// <summary>
    /// The subject name differs from the host, which appears only as a DNS name in the
    /// alternative-name extension, so a host match can't come from the subject. Starting a day back
    /// makes the certificate valid at once.
    /// </summary>
    static (string CertPem, string KeyPem) SelfSigned(string host)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=other.example", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(host);
        request.CertificateExtensions.Add(san.Build());
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return (cert.ExportCertificatePem(), rsa.ExportRSAPrivateKeyPem());
    }

    [Fact]
    public void The_domain_certificate_is_stored_for_the_sip_domain_and_checked_against_host_and_key()
    {
        var domain = Tag + ".pbx.example";
        SetParameter("SIPDOMAIN", domain);
        var (certPem, keyPem) = SelfSigned(domain);
        // The certificate goes in with CRLF line ends; it is read back with LF ends and one
        // trailing newline.
        var info = new CertificateInfo { Interface = domain, Certificate = certPem.Replace("\n", "\r\n"), PrivateKey = keyPem };
        try
        {
            Assert.True(Ps.SetCertificateInfo(info));
            // Storing the same info a second time returns false.
            Assert.False(Ps.SetCertificateInfo(info));

            var stored = Ps.GetCertificateInfo();
            Assert.True(stored.Enabled);
            Assert.Equal(certPem + "\n", stored.Certificate);
            using var x509 = X509Certificate2.CreateFromPem(stored.Certificate);
            var cert = x509.AsBouncyCastleCertificate();
            // Host matching ignores case, and a subdomain of the host does not match.
            Assert.True(CertificateChecks.IsMatchesFQDN(cert, domain.ToUpperInvariant()));
            Assert.False(CertificateChecks.IsMatchesFQDN(cert, "a." + domain));
            Assert.True(CertificateChecks.IsMatchesKey(cert, Encoding.UTF8.GetBytes(stored.PrivateKey)));
            // A key from a new key pair must not match the stored certificate.
            Assert.False(CertificateChecks.IsMatchesKey(cert, Encoding.UTF8.GetBytes(SelfSigned(domain).KeyPem)));
        }
        finally
        {
            // An empty certificate and key turn the certificate off, as the check after the
            // finally block shows.
            Ps.SetCertificateInfo(new CertificateInfo { Interface = domain, Certificate = "", PrivateKey = "" });
        }
        Assert.False(Ps.GetCertificateInfo().Enabled);
    }

    [Fact]
    public void Failover_settings_are_kept_as_one_xml_parameter_with_scripts_in_the_script_folder()
    {
        // SetFailoverOptions writes this parameter itself, so its old value is recorded first to
        // be restored.
        Keep(ParameterDefinitions.FailoverOptions.Name);
        Ps.SetFailoverOptions(new FailoverOptions
        {
            Enabled = true, Mode = FailoverMode.Passive, Interval = 45, RemoteServer = "backup.example",
            TestWebServer = true, Condition = FailoverCondition.AnyService, PreStartScript = "pre.sh",
        });

        var xml = XElement.Parse(Ps.GetParameterValue(ParameterDefinitions.FailoverOptions.Name));
        // AnyService is written as "any", the pre-start script as a full path in the script
        // folder, and the missing post-start script as empty.
        Assert.Equal(("any", Path.Combine(Ps.GetFailoverScriptPath(), "pre.sh"), ""),
            (xml.Attribute("triggered_by")?.Value, xml.Element("pre_start_script")?.Value, xml.Element("post_start_script")?.Value));
        var loaded = Ps.GetFailoverOptions();
        // The script is read back as the bare name "pre.sh", and TestSIPServer, never set, is
        // false.
        Assert.Equal((true, FailoverMode.Passive, 45, "backup.example", false, true, FailoverCondition.AnyService, "pre.sh"),
            (loaded.Enabled, loaded.Mode, loaded.Interval, loaded.RemoteServer, loaded.TestSIPServer, loaded.TestWebServer, loaded.Condition, loaded.PreStartScript));

        // A hand-written element with only enabled="yes" reads as disabled with an interval of 30.
        Ps.SetParameter(ParameterDefinitions.FailoverOptions.Name, "<failover_options enabled=\"yes\"/>");
        Assert.Equal((false, 30), (Ps.GetFailoverOptions().Enabled, Ps.GetFailoverOptions().Interval));
    }

    [Fact]
    public void A_dn_uses_its_own_prompt_set_else_the_active_one_else_the_first()
    {
        Save(Ps.CreatePromptSet(Tag + "1", Tag + "f1", "en", "en-US"));
        var active = Save(Ps.CreatePromptSet(Tag + "2", Tag + "f2", "de", "de-DE"));
        var own = Save(Ps.CreatePromptSet(Tag + "3", Tag + "f3", "fr", "fr-FR"));
        var queue = Save(Ps.GetTenant().CreateQueue(Number(1)));
        // With no set of its own, the queue uses the set named by this parameter.
        SetParameter(ParameterDefinitions.CurrPromptName.Name, active.Folder);
        Assert.Equal(active.Folder, queue.GetPromptSet(Ps));

        queue.SetPromptSet(own.Folder);
        Assert.Equal(own.Folder, queue.GetPromptSet(Ps));

        // With the parameter removed and the queue's own set cleared, the first set from
        // GetPromptSets is used.
        SetParameter(ParameterDefinitions.CurrPromptName.Name, null);
        queue.SetPromptSet("");
        Assert.Equal(Ps.GetPromptSets().First().Folder, queue.GetPromptSet(Ps));
        Assert.Equal(Path.Combine(Ps.GetPromptsPath(), "Sets", own.Folder), Ps.GetPromptSetDir(own.Folder));
    }

    [Fact]
    public void Greetings_of_an_extension_are_saved_in_its_voicemail_folder_and_read_back()
    {
        // This folder is not in the base class's file list, so the test deletes it itself at the
        // end.
        var voicemail = Path.Combine(TestEnvironment.AppData, Tag, "Voicemail");
        SetParameter("VOICEMAILBOX_PATH", voicemail);
        var folder = Ps.GetGreetingsPath(Number(1));
        var greetings = new ExtensionGreetings(folder);
        greetings.SetGreetingFileName(ProfileType.Away, "away.wav");
        greetings.SetGreetingFileName(ProfileType.Available2, "custom.wav");
        // The second name replaces the first for Available2, and the empty name below removes
        // Away, leaving one greeting.
        greetings.SetGreetingFileName(ProfileType.Available2, "custom2.wav");
        greetings.SetGreetingFileName(ProfileType.Away, "");
        greetings.Save();

        // Greetings live in the voicemail path under Data and the extension number.
        Assert.Equal(Path.Combine(voicemail, "Data", Number(1)), folder);
        // Available2 is written with the profile name "Custom 1".
        Assert.Contains("profile=\"Custom 1\" file=\"custom2.wav\"", File.ReadAllText(Path.Combine(folder, "greetings.xml")));
        var loaded = new ExtensionGreetings(folder);
        loaded.Load();
        Assert.Equal((ProfileType.Available2, "custom2.wav"), (Assert.Single(loaded.Greetings).Type, loaded.GetGreetingFileName(ProfileType.Available2)));
        Assert.Equal("", loaded.GetGreetingFileName(ProfileType.Away));
        Directory.Delete(Path.Combine(TestEnvironment.AppData, Tag), true);
    }

    [Fact]
    public void Prompt_set_description_is_read_and_written_back_in_place()
    {
        // system="1" reads as true, num_style="0" as no alternative numbers, and prompt b, which
        // has no description, as an empty one.
        var root = XElement.Parse("""
            <promptset><info language="en" id="P1" name="English" version="2" system="1"><description>Base</description><langopts num_style="0"/></info>
            <prompts><prompt id="a" file="a.wav"><description>Hello</description></prompt><prompt id="b" file="b.wav"/></prompts></promptset>
            """);
        var set = PromptItems.FromXML(root);
        Assert.Equal(("English", true, false, "a.wav|b.wav", "Hello|"), (set.Name, set.System, set.AlternativeNumbers,
            string.Join("|", set.Items.Select(i => i.FileName)), string.Join("|", set.Items.Select(i => i.Description))));

        set.Name = "Custom";
        set.System = false;
        set.AlternativeNumbers = true;
        // SaveInfo writes into the existing info element, as "0" for system and "1" for num_style.
        set.SaveInfo(root.Element("info"));
        Assert.Equal(("Custom", "0", "1"), (root.Element("info").Attribute("name").Value, root.Element("info").Attribute("system").Value,
            root.Element("info").Element("langopts").Attribute("num_style").Value));
    }
}
