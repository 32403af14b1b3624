/*
 * Each test gets a phone template file of its own with resync, firmware and reboot events,
 * provisioning link and folder parameters, and a MAC. Phone creates an extension with a phone
 * device of that template and a registrar record, then waits until the device provider lists it.
 * The provision and regenerate services are checked through the core commands they leave. Commands
 * finds these by the tag inside the contact, and LastCommand takes the single one, checks it is
 * reboot-phone and deletes it. Dispose removes the template file and any commands left before the
 * base class deletes the extensions.
 */
using _BRIVOLIA.Authorization;
using ConfigurationManagementModel.Phones;
using ExtensionUtils;
using ExtensionUtils.Parameters;
using GenericUtilsNet;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using Xunit;

namespace Backend.Tests.Part040;

/// <summary>Provisioning, re-provisioning and rebooting phones through the core's reboot-phone command, and credential regeneration.</summary>
public sealed class ProvisionTests : AuthorizationTestBase
{
    /// <summary>
    /// Six bytes of a new GUID give twelve hex characters, a MAC of this test's own.
    /// </summary>
    readonly string mac = Convert.ToHexString(Guid.NewGuid().ToByteArray()[..6]);
    readonly string templateFile;

    public ProvisionTests()
    {
        SetParameter("PROVISIONING_LINK_LOCAL", "http://pbx.test.local:5000/provisioning/");
        SetParameter("PROVISIONING_LINK_LOCAL_SEC", "https://pbx.test.local:5001/provisioning/");
        SetParameter("PROVISIONING_LINK_EXT", "http://pbx.test.example:5000/provisioning/");
        SetParameter("PROVISIONING_LINK_EXT_SEC", "https://pbx.test.example:5001/provisioning/");
        SetParameter("PROVISIONING_FOLDER", "prov" + Tag);
        SetParameter("VERSION", "20.0.1");
        templateFile = Tag + "-phones.xml";
        var path = Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Http", "Templates", "phones", templateFile);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The tag is in the model name and ua attribute, and the user agent Phone registers begins
        // with that ua value. The three events are what Reprovision, forced Reprovision and Reboot
        // are expected to send.
        File.WriteAllText(path, $"""
            <template>
              <header><name>{Tag} Phone</name><type>phone-template</type>
                <models><model ua="{Tag}UA">{Tag} Model</model></models>
                <resyncParams><event>check-sync</event></resyncParams>
                <firmwareParams><event>check-sync;reboot=true</event></firmwareParams>
                <rebootParams><event>reboot</event></rebootParams>
              </header>
              <data><device><type>phone</type><deviceconfig filename="%%mac_address%%.cfg"><![CDATA[mac=%%mac_address%%]]></deviceconfig></device></data>
            </template>
            """);
        using var scope = Scope();
        var templates = Resolve<IPhoneTemplates>(scope);
        // The template list may not show the new file at once, so the constructor waits up to 20
        // seconds for its model.
        WaitFor(() => templates.Phones.Any(t => t.Name == Tag + " Model"));
    }

    public override void Dispose()
    {
        // The template file is deleted before the leftover commands and before the base class
        // removes extensions and parameters.
        File.Delete(Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Http", "Templates", "phones", templateFile));
        foreach (var command in Commands())
            command.Delete();
        base.Dispose();
    }

    /// <summary>
    /// The tag in the contact's URI parameter is what lets Commands tell this test's commands
    /// apart.
    /// </summary>
    string Contact(Extension ext) => $"<sip:{ext.Number}@192.0.2.10:5062;{Tag}>";

    /// <summary>
    /// Matches a command when any argument value contains the tag, as the contact argument does.
    /// </summary>
    CoreCommand[] Commands() => Ps.GetAll<CoreCommand>().Where(c => c.Args.Values.Any(v => v.Contains(Tag))).ToArray();

    Dictionary<string, string> LastCommand()
    {
        // Assert.Single fails when the service sent no command or more than one.
        var command = Assert.Single(Commands());
        Assert.Equal("reboot-phone", command.Name);
        // Deleted here, so a later LastCommand in the same test sees only the newer command.
        command.Delete();
        return command.Args;
    }

    /// <summary>An extension with a phone of this test's template (local provisioning) registered from 192.0.2.10.</summary>
    (Extension, SIPDevice) Phone(string userAgent = null)
    {
        var ext = NewExtension();
        var local = LocalPhoneDevice.CreatePhoneDevice();
        local.ProvisionType = ProvType.LocalLan;
        local.Secret = "sec" + Tag;
        // The Provision test expects the desk-phone link to be built on the Interface address
        // 192.0.2.5.
        var pd = new PhoneDevice { MAC = mac.ToLowerInvariant(), TemplateFilename = templateFile, ProvisioningFilename2 = Tag + " Model", Interface = "192.0.2.5" };
        local.Save(pd);
        ext.PhoneDevices = [pd];
        ext.Save();
        var reg = new RegistrarRecord { DN = ext, UserAgent = userAgent ?? $"{Tag}UA 1.2.3", Contact = Contact(ext) };
        reg["route"] = "";
        Save(reg);
        using var scope = Scope();
        var devices = Resolve<ICfgNetworkDevicesProvider>(scope);
        // The device provider does not show the registrar record at once, so it is polled by ID.
        WaitFor(() => devices.GetRegistrarById(reg.ID) != null);
        return (ext, devices.GetRegistrarById(reg.ID));
    }

    [Fact]
    public void Reprovision_sends_the_templates_resync_or_firmware_event_to_the_phones_contact()
    {
        var (ext, device) = Phone();
        using var scope = Scope();
        var provision = Resolve<IProvisionService>(scope);

        // Without force the template's resync event is expected, and with force its firmware
        // event.
        Assert.True(provision.Reprovision(device));
        Assert.Equal(new Dictionary<string, string> { ["event"] = "check-sync", ["contact"] = Contact(ext) }, LastCommand());
        Assert.True(provision.Reprovision(device, force: true));
        Assert.Equal("check-sync;reboot=true", LastCommand()["event"]);
    }

    [Fact]
    public async Task Reboot_sends_the_templates_reboot_event_and_refuses_a_phone_that_cannot_reboot()
    {
        var (ext, device) = Phone();
        using var scope = Scope();
        var provision = Resolve<IProvisionService>(scope);

        Assert.True(await provision.Reboot(device));
        Assert.Equal(new Dictionary<string, string> { ["event"] = "reboot", ["contact"] = Contact(ext) }, LastCommand());

        // A user agent of the Android client: Reboot refuses it and sends no command.
        var (_, app) = Phone("BRIVOLIAPhone for Android 20.0");
        Assert.False(await provision.Reboot(app));
        Assert.Empty(Commands());
    }

    [Fact]
    public void Provision_points_a_desk_phone_at_its_link_and_a_mobile_client_at_a_one_time_link()
    {
        var (ext, device) = Phone();
        using var scope = Scope();
        var provision = Resolve<IProvisionService>(scope);

        provision.Provision(device, ext);
        var args = LastCommand();
        // The desk phone's link uses http on port 5000 at its interface address, followed by the
        // device secret as the folder.
        Assert.Equal(("ua-profile", $"http://192.0.2.5:5000/provisioning/sec{Tag}/", "url", Contact(ext)),
            (args["event-name"], args["event-content"], args["event-content-subtype"], args["contact"]));

        var (app, client) = Phone("BRIVOLIAPhone for Android 20.0");
        Assert.True(provision.Reprovision(client));
        args = LastCommand();
        Assert.Equal(("android-provisioning", "xml", Contact(app)), (args["event-name"], args["event-content-subtype"], args["contact"]));
        // The mobile client gets an XML body whose URI points at the local secure root, then /p1/
        // and a 32-letter token.
        var link = System.Text.RegularExpressions.Regex.Match(args["event-content"], "URI = \"https://pbx.test.local:5001/p1/([A-Za-z]{32})\"");
        Assert.True(link.Success, args["event-content"]);
        // The token maps back to the client extension's number through the one-time provision
        // service.
        Assert.True(Resolve<IOneTimeProvisionService>(scope).TryGetUsername(link.Groups[1].Value, out var user));
        Assert.Equal(app.Number, user);
    }

    [Fact]
    public async Task Regenerate_makes_new_credentials_saves_them_and_reprovisions_the_registered_phone()
    {
        var (ext, _) = Phone();
        ext = Reload(ext);
        // Old values are kept to compare with the regenerated ones.
        var (authId, authPassword, pin) = (ext.AuthID, ext.AuthPassword, ext.VMPIN);
        using var scope = Scope();

        // With all three options on, the registered phone is reprovisioned afterwards, which shows
        // up as a check-sync command.
        await Resolve<IRegenerateExtensionService>(scope).Regenerate(ext, new RegenerateOptions { SipAuth = true, VoicemailPIN = true, ConfigurationLink = true }, "127.0.0.1", CancellationToken.None);

        var saved = Reload(ext);
        Assert.NotEqual(authId, saved.AuthID);
        Assert.NotEqual(authPassword, saved.AuthPassword);
        Assert.NotEqual(pin, saved.VMPIN);
        // ConfigurationLink leaves the extension with a non-empty short provisioning id.
        Assert.False(string.IsNullOrEmpty(saved.GetShortProvId()));
        Assert.Equal("check-sync", LastCommand()["event"]);
    }
}
