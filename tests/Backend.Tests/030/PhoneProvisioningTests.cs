/*
 * Tests the phone provisioning layer by writing a template file named after the per-test tag,
 * attaching it to a new extension's phone device, building the container with Start and checking
 * what the provisioning writer and template factory produce. PhoneTemplate writes the template,
 * Phone creates the extension and its device, and Render turns them into trimmed non-blank lines.
 * The expected hosts, ports and folder in the asserts come from the parameters that the base
 * constructor sets. SetParameter records each earlier value, and objects added to Created are
 * removed on dispose, so every test cleans up after itself.
 */
using System.Text;
using System.Xml.Linq;
using _BRIVOLIA.SBC;
using Autofac;
using GenericUtilsNet;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using Xunit;

namespace Backend.Tests.Part030;

/// <summary>Phone provisioning files, the softphone client's provisioning XML, reboots and provisioning links.</summary>
public sealed class PhoneProvisioningTests : TemplatesTestBase
{
    /// <summary>
    /// The file is written through WriteTemplate, so every call in one test writes the same file. A
    /// non-null config replaces the whole deviceconfig body. With the $$ raw string only {{...}} is
    /// interpolated, so the {IF}, {ELSE} and {ENDIF} markers stay literal. The model text "{Tag}
    /// Model" must match the ProvisioningFilename2 that Phone sets.
    /// </summary>
    string PhoneTemplate(string config = null) => WriteTemplate("phones", $$"""
        <template>
          <header>
            <name>{{Tag}} Phone</name>
            <type>phone-template</type>
            <models><model ua="{{Tag}}UA" defaultlogo="default.png">{{Tag}} Model</model></models>
            <resyncParams><event>check-sync</event></resyncParams>
            <timezoneParams param="tz">
              <option value="GMT0" id="36" zone="0:00">GMT</option>
              <option value="CET-1CEST" id="4" zone="1:00">Central Europe</option>
            </timezoneParams>
          </header>
          <blftype><customspeeddial><kind>speed</kind></customspeeddial></blftype>
          <data><device><type>phone</type><deviceconfig filename="%%mac_address%%.cfg"><![CDATA[{{config ?? """
        user=%%extension_auth_id%%/%%extension_auth_pw%%
        name=%%extension_first_name%% %%extension_last_name%%
        mac=%%mac_address%%
        tz=%%param::tz%%
        {IF network=LOCALLAN}
        server=%%pbx_ip%%:%%pbx_sip_port%%
        {ELSE}
        server=remote
        {ENDIF}
        {IF network=SBC}
        sbc=%%local_sbc_ip%%:%%local_sbc_port%%
        {ENDIF}
        {IF blf1}
        key1=%%kind%%:%%blf1%%:%%blffirstname1%%
        {ENDIF}
        logo=%%logo%%
        prov=%%PROVLINK%%
        custom=%%param::T030_CUSTOM%%
        other=%%nosuchmacro%%
        """}}]]></deviceconfig></device></data>
        </template>
        """);

    (Extension, PhoneDevice) Phone(string template, string number, ProvType type, Action<LocalPhoneDevice> settings = null)
    {
        // The number is reused in the MAC ("mac"+number) and, through NewExtension, in the
        // credentials auth+number and pw+number, which the asserts spell out.
        var ext = NewExtension(number);
        var local = LocalPhoneDevice.CreatePhoneDevice();
        local.ProvisionType = type;
        // The callback runs before local.Save(pd), so a logo or SBC name it sets is stored in the
        // device's settings.
        settings?.Invoke(local);
        var pd = new PhoneDevice { MAC = "mac" + number, TemplateFilename = template, ProvisioningFilename2 = Tag + " Model", Interface = "192.0.2.5" };
        local.Save(pd);
        ext.PhoneDevices = [pd];
        ext.Save();
        // The device is read back from the saved extension rather than returning the unsaved pd.
        return (ext, ext.PhoneDevices[0]);
    }

    /// <summary>
    /// The UTF-8 text is split on '\n' and each line is trimmed, which removes '\r' and the
    /// template's indentation, and empty lines are dropped. For example, "a\n\n  b\r\n" gives ["a",
    /// "b"].
    /// </summary>
    static string[] Lines(byte[] content) =>
        Encoding.UTF8.GetString(content).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();

    string[] Render(IContainer c, Extension ext, PhoneDevice pd)
    {
        // The template is looked up from the device's TemplateFilename.
        var pt = c.Resolve<IPhoneTemplates>().GetPhoneTemplateOfDevice(pd);
        // Index 0 selects the first deviceconfig entry; the later-device test passes 1 to get
        // "c.cfg". A null result is passed on as null, and the SBC test relies on that to detect a
        // refused file.
        var content = c.Resolve<IProvisioningWriter>().GetProvisioningContent(ext, pd, pt, 0, FileFormat.Undefined, "192.0.2.9");
        return content == null ? null : Lines(content);
    }

    [Fact]
    public void Phone_file_keeps_the_branches_that_hold_and_fills_user_device_and_system_values()
    {
        var template = PhoneTemplate();
        SetParameter("T030_CUSTOM", "hello");
        SetParameter("TIMEZONE_GLOBAL_ID", "4");
        var (ext, pd) = Phone(template, Tag + "1", ProvType.LocalLan, d => d.CustomLogoFile = "mine.png");

        var lines = Render(Start(), ext, pd);

        // the custom logo needs an enterprise licence: this system has none, so the model's logo is used
        Assert.Equal(new[]
        {
            $"user=auth{Tag}1/pw{Tag}1", "name=Ann Lee", $"mac=mac{Tag}1", "tz=CET-1CEST", "server=192.0.2.5:5060",
            "logo=logo/default.png", "prov=http://192.0.2.5:5000/provisioning/provsecret", "custom=hello", "other=%%nosuchmacro%%",
        }, lines);
        // A single render is expected to log exactly one entry naming the extension and one naming
        // the template file.
        Assert.Single(Events(10029, ext.Number));
        Assert.Single(Events(30025, template));
    }

    [Fact]
    public void Hot_desked_phone_gets_the_signed_in_user_and_a_logout_key_first()
    {
        var template = PhoneTemplate();
        SetParameter("HOTDESKING_DIALCODE", "*77");
        var (phoneExt, pd) = Phone(template, Tag + "2", ProvType.LocalLan);
        // The HOTDESKING_ASSIGNMENT property on the phone's extension points at another extension,
        // whose credentials and name then fill the file.
        var user = NewExtension(Tag + "3", "Bob", "Hot");
        phoneExt.SetProperty("HOTDESKING_ASSIGNMENT", user.Number);
        phoneExt.Save();

        var lines = Render(Start(), phoneExt, pd);

        Assert.Contains($"user=auth{Tag}3/pw{Tag}3", lines);
        Assert.Contains("name=Bob Hot", lines);
        // The first key becomes a logout speed key built from the *77 dial code set above, and
        // "speed" comes from the template's blftype kind.
        Assert.Contains("key1=speed:*775*:Logout", lines);
    }

    [Fact]
    public void Phone_behind_an_SBC_is_pointed_at_the_SBC_and_is_refused_while_its_address_is_unknown()
    {
        var template = PhoneTemplate();
        var c = Start();
        // The SBC is created through the service and then given a matching S_SBC record whose
        // "local" address is the one the file must show. The record is added to Created before
        // update so that it is removed even if the assert fails.
        var sbc = c.Resolve<ISbcService>().Create(Tag + "-sbc", null, null, null, null, null);
        var record = Ps.CreateStatistics("S_SBC", sbc.Name);
        Created.Add(record);
        record["local"] = "192.0.2.40";
        Assert.True(record.update());
        var (ext, pd) = Phone(template, Tag + "4", ProvType.SBC, d => d.SbcName = sbc.Name);

        var lines = Render(c, ext, pd);

        // The device is not LOCALLAN, so the ELSE branch is kept. The SBC branch takes the
        // record's local address and port 5060. The prov link switches to the external host
        // pbx.test.example.
        Assert.Contains("server=remote", lines);
        Assert.Contains("sbc=192.0.2.40:5060", lines);
        Assert.Contains("prov=http://pbx.test.example:5000/provisioning/provsecret", lines);

        // This device names an SBC that has no record. Rendering returns null and logs one entry
        // for that extension.
        var (other, otherPd) = Phone(template, Tag + "5", ProvType.SBC, d => d.SbcName = Tag + "-unknown");
        Assert.Null(Render(c, other, otherPd));
        Assert.Single(Events(30041, other.Number));
    }

    [Fact]
    public void Phone_file_with_an_IF_and_no_ENDIF_is_refused()
    {
        var template = PhoneTemplate("a\n{IF network=LOCALLAN}\nb\n");
        var (ext, pd) = Phone(template, Tag + "6", ProvType.LocalLan);

        // ThrowsAny accepts any exception type, so only the start of the message is pinned.
        var error = Assert.ThrowsAny<Exception>(() => Render(Start(), ext, pd));
        Assert.StartsWith("IF without ENDIF", error.Message);
    }

    [Fact]
    public void Phone_file_with_an_IF_and_its_ENDIF_on_one_line_keeps_the_branch_that_holds()
    {
        // On a LocalLan device the inline branch keeps "b". The SBC condition fails, so only the
        // ELSE text "d" remains.
        var template = PhoneTemplate("a\n{IF network=LOCALLAN}b{ENDIF}\n{IF network=SBC}c{ELSE}d{ENDIF}\n");
        var (ext, pd) = Phone(template, Tag + "13", ProvType.LocalLan);

        Assert.Equal(new[] { "a", "b", "d" }, Render(Start(), ext, pd));
    }

    [Fact]
    public void Softphone_provisioning_is_legacy_below_version_3_and_authenticated_from_it()
    {
        SetParameter("MS_LOCAL_CODEC_LIST", "opus PCMU");
        SetParameter("MS_EXTERNAL_CODEC_LIST", "opus G722");
        SetParameter("WEB_ROOT_EXT_SEC", "https://pbx.test.example:5001/");
        var ext = NewExtension(Tag + "7");
        ext.SetProperty("INTEGRATION_NAME", Tag);
        ext.Save();
        // The version file is named after the extension's INTEGRATION_NAME and is written before
        // Start. The asserts expect the spaces in " 2.1 " to be trimmed away in the plugin
        // version.
        WriteFile(Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Http", "Interface", "MyPhone", "Integration", Tag + ".version"), " 2.1 ");
        var c = Start();
        var plugins = c.Resolve<IPluginManager>();
        var writer = c.Resolve<IProvisioningWriter>();
        Assert.Contains(plugins.GetPlugins(), p => p.Name == Tag && p.Version == "2.1");

        var legacy = XDocument.Parse(Encoding.UTF8.GetString(writer.Generate3cxProvContent(plugins, ext, ProvisionVersion.V2))).Root!;
        // The extension is re-read from the system so the test sees the EXTGUID and PROVFILE
        // properties that exist after saving.
        var stored = (Extension)Ps.GetDNByNumber(ext.Number);
        Assert.Equal(("2", ext.Number, "auth" + ext.Number, "pw" + ext.Number, stored.GetPropertyValue("EXTGUID")),
            (legacy.Element("ConfigVersion")?.Value, legacy.Element("Extension")?.Value, legacy.Element("AuthID")?.Value,
             legacy.Element("AuthPass")?.Value, legacy.Element("EXTGUID")?.Value));
        // The codec lists are space-separated parameters, and "opus" is expected to come out as
        // "Opus".
        Assert.Equal(new[] { "Opus", "PCMU" }, legacy.Element("Codecs")!.Elements().Select(e => e.Value));
        Assert.Equal(new[] { "Opus", "G722" }, legacy.Element("ExtCodecs")!.Elements().Select(e => e.Value));
        Assert.Equal(("1234", "2.1"), (legacy.Element("VMAILPIN")?.Value, legacy.Element("IntegrationVersion")?.Value));
        Assert.Equal("https://pbx.test.example:5001/provisioning/provsecret/SollavexProvFiles/" + stored.GetPropertyValue("PROVFILE"),
            legacy.Element("ProvLinkExternal")?.Value);

        // With V3 the refresh token is included and ProvLinkExternal becomes the web root plus
        // "prov". VMAILPIN and IntegrationVersion are left out.
        var current = XDocument.Parse(Encoding.UTF8.GetString(writer.Generate3cxProvContent(plugins, stored, ProvisionVersion.V3, "token-1"))).Root!;
        Assert.Equal(("3", "token-1", "https://pbx.test.example:5001/prov"),
            (current.Element("ConfigVersion")?.Value, current.Element("RefreshToken")?.Value, current.Element("ProvLinkExternal")?.Value));
        Assert.Null(current.Element("VMAILPIN"));
        Assert.Null(current.Element("IntegrationVersion"));
    }

    [Fact]
    public void Reprovision_reboots_the_registered_phones_the_caller_selects()
    {
        var template = PhoneTemplate();
        var (ext, pd) = Phone(template, Tag + "8", ProvType.LocalLan);
        // Only this registration carries the template's ua ("{Tag}UA"). The reprovision below is
        // expected to reboot only this contact and not the other one.
        Save(new RegistrarRecord { DN = ext, Contact = $"sip:{Tag}@192.0.2.5:5060", UserAgent = Tag + "UA 1.0" });
        Save(new RegistrarRecord { DN = ext, Contact = $"sip:{Tag}@192.0.2.6", UserAgent = "BRIVOLIA Softphone" });
        var factory = Start().Resolve<ITemplatesFactory>();
        // Commands are filtered by a contact containing Tag, so commands from other tests are
        // ignored.
        CoreCommand[] Commands() => Ps.GetAll<CoreCommand>().Where(x => x.Args.TryGetValue("contact", out var to) && to.Contains(Tag)).ToArray();

        // The selector receives each device MAC. Rejecting all of them must queue no command.
        factory.Reprovision(ext, _ => false);
        Assert.Empty(Commands());

        factory.Reprovision(ext, mac => mac == pd.MAC);
        var command = Assert.Single(Commands());
        Created.Add(command);
        Assert.Equal("reboot-phone", command.Name);
        // The "event" argument is the template's resyncParams event.
        Assert.Equal(new Dictionary<string, string> { ["event"] = "check-sync", ["contact"] = $"sip:{Tag}@192.0.2.5:5060" }, command.Args);

        // a phone behind an SBC is reached through the route of its registration
        var local = LocalPhoneDevice.CreatePhoneDevice();
        local.ProvisionType = ProvType.SBC;
        var pt = factory.GetPhoneTemplateOfDevice(pd);
        // For a device provisioned through an SBC, the registration's "route" value becomes the
        // command's "proxy" argument.
        factory.SendReboot(pt, new RegistrarRecord { Contact = $"sip:{Tag}@192.0.2.7", ["route"] = "sip:192.0.2.40" }, local, Ps);
        var viaSbc = Assert.Single(Commands(), x => x.Args["contact"].EndsWith("192.0.2.7"));
        Created.Add(viaSbc);
        Assert.Equal("sip:192.0.2.40", viaSbc.Args["proxy"]);
    }

    [Fact]
    public void Later_device_gets_its_own_file_and_default_codecs_follow_numeric_priority()
    {
        var codecs = string.Concat(Enumerable.Range(1, 10).Select(i => $"""<Codecspriority variableName="codec{i}" priority="{i}"><option value="c{i}">C{i}</option></Codecspriority>"""));
        var template = WriteTemplate("phones", $$"""
            <template>
              <header>
                <name>{{Tag}} Phone</name>
                <type>phone-template</type>
                <models><model ua="{{Tag}}UA">{{Tag}} Model</model></models>
                <resyncParams><event>check-sync</event></resyncParams>
                <timezoneParams param="tz"><option value="GMT0" id="36" zone="0:00">GMT</option></timezoneParams>
                <Codecspriorities enabled="1" disabled="0">{{codecs}}</Codecspriorities>
              </header>
              <data>
                <device><type>phone</type><deviceconfig filename="a.cfg">first</deviceconfig><deviceconfig filename="b.cfg">extra</deviceconfig></device>
                <device><type>phone</type><deviceconfig filename="c.cfg">second</deviceconfig></device>
              </data>
            </template>
            """);
        var (ext, pd) = Phone(template, Tag + "9", ProvType.LocalLan);
        var c = Start();
        var pt = c.Resolve<IPhoneTemplates>().GetPhoneTemplateOfDevice(pd);

        // Each <device> contributes only its first deviceconfig filename, so "b.cfg" is not
        // listed.
        Assert.Equal(new[] { "a.cfg", "c.cfg" }, pt.DeviceConfigFilenameTemplate.Select(x => x["d"]));
        Assert.Equal(new[] { "second" }, Lines(c.Resolve<IProvisioningWriter>().GetProvisioningContent(ext, pd, pt, 1, FileFormat.Undefined, "192.0.2.9")));
        // The priorities 1 to 10 must be ordered as numbers. Compared as text, "10" would come
        // between "1" and "2", and C10 would not be last.
        Assert.Equal(Enumerable.Range(1, 10).Select(i => "C" + i), pt.GetDefaultCodecSet());
    }

    [Theory]
    [InlineData("")]
    [InlineData("id")]
    public void Codec_slot_that_neither_the_device_nor_its_last_codec_fills_gets_the_not_present_value(string ids)
    {
        // The theory runs once with options that have no id attribute and once with ids equal to
        // the option text.
        string Option(string value, string text) => $"""<option value="{value}"{(ids == "" ? "" : $" id=\"{text}\"")}>{text}</option>""";
        var template = WriteTemplate("phones", $$"""
            <template>
              <header>
                <name>{{Tag}} Phone</name>
                <type>phone-template</type>
                <models><model ua="{{Tag}}UA">{{Tag}} Model</model></models>
                <timezoneParams param="tz"><option value="GMT0" id="36" zone="0:00">GMT</option></timezoneParams>
                <Codecspriorities enabled="on" disabled="off">
                  <Codecspriority variableName="codec1" priority="1">{{Option("c1", "C1")}}{{Option("c2", "C2")}}</Codecspriority>
                  <Codecspriority variableName="codec2" priority="2">{{Option("c2", "C2")}}</Codecspriority>
                  <Codecspriority variableName="codec3" priority="3">{{Option("c1", "C1")}}</Codecspriority>
                </Codecspriorities>
              </header>
              <data><device><type>phone</type><deviceconfig filename="a.cfg">1=%%codec1%% 2=%%codec2%% 3=%%codec3%%</deviceconfig></device></data>
            </template>
            """);
        var (ext, pd) = Phone(template, Tag + (ids == "" ? "14" : "15"), ProvType.LocalLan);
        // The device settings are edited in memory only and are not saved again; Render works on
        // this in-memory pd.
        var settings = XDocument.Parse(pd.Settings);
        settings.Root!.Element("CodecsPriority")!.Add(XElement.Parse("""<Codec Priority="1" PriorityVarName="codec1" DisplayText="C1">c1</Codec>"""));
        pd.Settings = settings.ToString();

        // Slot 1 comes from the stored codec. Slot 3 offers only c1, the device's last codec, so
        // it gets c1. Slot 2 offers only c2, which the device lacks, so it renders empty.
        Assert.Equal(new[] { "1=c1 2= 3=c1" }, Render(Start(), ext, pd));
    }

    [Fact]
    public void Provisioning_links_follow_the_device_kind_the_address_and_the_secure_settings()
    {
        Assert.Equal("http://192.0.2.9:5000/provisioning/", TemplatesFactory.GetProvLink(Ps, ProvType.LocalLan, false, "192.0.2.9"));
        Assert.Equal("https://pbx.test.local:5001/provisioning/", TemplatesFactory.GetProvLink(Ps, ProvType.LocalLan, true));
        Assert.Equal("https://pbx.test.example:5001/provisioning/", TemplatesFactory.GetProvLink(Ps, ProvType.RemoteExt, true));
        SetParameter("PROVISIONING_LINK_EXT_SEC", "");
        // When PROVISIONING_LINK_EXT_SEC is empty, a secure SBC link falls back to the non-secure
        // external link.
        Assert.Equal("http://pbx.test.example:5000/provisioning/", TemplatesFactory.GetProvLink(Ps, ProvType.SBC, true));

        var text = TemplatesFactory.SetProvLinks(Ps, new StringBuilder("%%PROVLINK%% %%PROVLINKLOCAL.HOST%% %%PROVLINK.GS_PROTO%% %%pbx_ip%%:%%pbx_http_port%%/provisioning/%%PROVSUBDIR%%"),
            ProvType.LocalLan, false, "192.0.2.9", "s3cret").ToString();
        Assert.Equal("http://192.0.2.9:5000/provisioning/s3cret 192.0.2.9 1 192.0.2.9:5000/provisioning/s3cret", text);

        // USE_PROV_SECRET is removed first. Secure provisioning is then expected to give a
        // 15-character secret, and turning it off is expected to give none.
        SetParameter("USE_PROV_SECRET", null);
        TemplatesFactory.SetSecureProvisioning(Ps, true);
        Assert.True(TemplatesFactory.IsSecureProvisioning(Ps));
        Assert.Equal(15, LocalPhoneDevice.GenerateSecret(Ps).Length);
        TemplatesFactory.SetSecureProvisioning(Ps, false);
        Assert.Null(LocalPhoneDevice.GenerateSecret(Ps));

        SetParameter("RPS_LOCAL", "1");
        Assert.True(TemplatesFactory.UseLocalRps(Ps));
    }
}
