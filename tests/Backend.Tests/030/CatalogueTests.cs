/*
 * Checks the template catalogues and the trunks and gateways made from templates, using the
 * default and custom template folders of TemplatesTestBase. Each test writes template XML first
 * and then calls Start to build the container and resolve a catalogue service, so templates must
 * be on disk before Start. Each created line is saved through Save, its gateway or provider is put
 * at the front of the base class's Created list, and the stored fields and line properties are
 * compared with what the template's fields declare.
 */
using System.Text;
using Autofac;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using Xunit;

namespace Backend.Tests.Part030;

/// <summary>Template catalogues, and trunks and gateways made from templates.</summary>
public sealed class CatalogueTests : TemplatesTestBase
{
    [Fact]
    public void Catalogues_load_the_shipped_templates_and_are_rebuilt_when_a_folder_changes()
    {
        var shipped = AppContext.BaseDirectory;
        // Climbs from the test binary's folder towards the root until a parent holds the shipped
        // templates folder.
        while (!Directory.Exists(Path.Combine(shipped, "030_SOLLAVEXConfigurationTemplates")))
            shipped = Path.GetDirectoryName(shipped)!;
        shipped = Path.Combine(shipped, "030_SOLLAVEXConfigurationTemplates", "Templates");
        // Copies every shipped XML file into the default template root, keeping its relative path,
        // so the catalogue loads the shipped set.
        foreach (var file in Directory.GetFiles(shipped, "*.xml", SearchOption.AllDirectories))
            WriteFile(Path.Combine(DefaultRoot, Path.GetRelativePath(shipped, file)), File.ReadAllText(file));
        // The custom phones folder exists before the catalogue starts; the template written later
        // goes into it.
        Directory.CreateDirectory(Path.Combine(CustomRoot, "phones"));
        var factory = Start().Resolve<ITemplatesFactory>();

        Assert.Contains(factory.Phones, p => p.Name == "Generic Phone" && p.ActualFileName == "generic_phone.xml" && !p.IsCustom);
        // The user agent GenericFXS/1.4 yields both the template and, through the out value, its
        // model GenericFXS.
        var fxs = factory.SearchFxsByUserAgent("GenericFXS/1.4", out var model);
        Assert.Equal(("Generic FXS", "GenericFXS", 2), (fxs?.Name, model, fxs?.NumberOfExtensions));
        // Assert.Same: the lookup by brand and model returns the very object the user-agent search
        // found.
        Assert.Same(fxs, factory.GetFxsTemplate("Generic", "GenericFXS"));
        Assert.Contains(factory.GetGatewayList("Generic"), g => g.Name == "Generic FXO Gateway");
        Assert.Contains(factory.GetVoipProviderTemplates("Generic"), p => p.TemplateFilename == "generic_provider.xml");
        Assert.Equal("generic", factory.GetMessagingProviderTemplate("generic_sms.xml")?.MessagingProviderType);

        // a template dropped into the custom folder joins the catalogue, and leaves it when deleted
        var custom = WriteTemplate("phones", $"""
            <template><header><name>{Tag} Custom</name><type>phone-template</type>
            <models><model ua="{Tag}UA">{Tag} X1</model></models></header>
            <data><device><type>phone</type></device></data></template>
            """, custom: true);
        // The catalogue is rebuilt in the background after a folder change, so the test polls
        // rather than checking at once.
        WaitFor(() => factory.Phones.Any(p => p.ActualFileName == custom));
        Assert.Equal($"{Tag} X1 ({custom})", factory.Phones.Single(p => p.ActualFileName == custom).GetDisplayName());
        File.Delete(Path.Combine(CustomRoot, "phones", custom));
        // Deleting the file is picked up the same way, so this is polled too.
        WaitFor(() => factory.Phones.All(p => p.ActualFileName != custom));
    }

    [Fact]
    public void Gateway_template_makes_a_gateway_with_its_line_and_fills_its_configuration_file()
    {
        var file = WriteTemplate("gateway", $"""
            <template><header><name>{Tag} Gateway</name><type>gateway-template</type></header>
            <data><device><type>gateway</type>
              <field name="RegistrarHost">192.0.2.20</field>
              <field name="RegistrarPort">5070</field>
              <field name="NumberOfLines">2</field>
              <field name="TypeOfLines">BRI</field>
              <field name="RequireAuthFor">3</field>
              <variable name="%%COUNTRY%%"><option name="country"><value name="United States">US</value></option>
                <result name="US">us</result></variable>
              <deviceconfig filename="gw%%mac_address%%.cfg"><![CDATA[country=%%COUNTRY%%
            registrar=%%pbx_ip%%:%%pbx_sip_port%%
            line=%%line_auth_id_0%%:%%line_auth_pw_0%%]]></deviceconfig>
            </device></data></template>
            """);
        // Looked up by the file name that WriteTemplate returned.
        var template = Start().Resolve<IGatewayTemplates>().GetGatewayTemplate(file);

        // CreateGateway makes a line with the given number, and the gateway is reached through the
        // saved line.
        var line = Save(template.CreateGateway(Tag + "10"));
        var gateway = line.Gateway;
        Created.Insert(0, gateway);
        // Fields map to gateway properties: RegistrarHost to Host, RegistrarPort to Port,
        // NumberOfLines to Lines, TypeOfLines BRI to GatewayType.BRI and RequireAuthFor 3 to PBX.
        Assert.Equal((template.Name, file, "192.0.2.20", 5070, 2, GatewayType.BRI, RequireRegistrationForType.PBX),
            (gateway.Name, gateway.TemplateFilename, gateway.Host, gateway.Port, gateway.Lines, gateway.Type, gateway.RequireRegistrationFor));

        // no choice for the template's variable: no file
        var stored = (ExternalLine)Ps.GetDNByNumber(Tag + "10");
        // The line is read back from storage. With no choice made for %%COUNTRY%%, generation
        // throws a TemplateException naming the variable.
        Assert.Equal("Variable %%COUNTRY%% is not set", Assert.Throws<TemplateException>(() => template.ProcessConfiguration(stored)).Message);

        // Choices are stored on the gateway: "US" picks the option whose result is "us", and
        // %%mac_address%% is filled from the same dictionary.
        gateway.VariableChoices = new() { ["%%COUNTRY%%"] = "US", ["%%mac_address%%"] = "0011aa" };
        gateway.Save();
        stored.AuthID = "line1";
        stored.AuthPassword = "secret";
        stored.Save();
        Assert.Equal("country=us\nregistrar=192.0.2.1:5060\nline=line1:secret",
            Encoding.UTF8.GetString(template.ProcessConfiguration(stored)).ReplaceLineEndings("\n"));
        // The file name takes %%mac_address%% from the gateway's choices: gw + 0011aa + .cfg.
        Assert.Equal("gw0011aa.cfg", template.GetConfigFileName(stored.Gateway));
    }

    [Fact]
    public void Provider_template_makes_a_trunk_with_the_fields_the_template_specifies()
    {
        // The public IP that the template's empty read-only PublicIPVia field resolves to.
        SetParameter("DEFAULT_CONFIGURED_PUBLIC_IP", "198.51.100.9");
        var file = WriteTemplate("provider", $"""
            <template><header><name>{Tag} Trunk</name><type>gateway-template</type><description>ZZ</description></header>
            <data><device><type>provider</type>
              <field name="RegistrarHost">sip.provider.example</field>
              <field name="ProxyHost">proxy.provider.example</field>
              <field name="ProxyPort">5080</field>
              <field name="TimeBetweenRegistration">120</field>
              <field name="PublicIPVia" status="readonly"></field>
              <field name="3wayauthenticationid">7788</field>
            </device></data></template>
            """);
        // Found by the template's description ZZ together with its name.
        var template = Start().Resolve<IVoipProviders>().GetVoipProviderTemplate("ZZ", Tag + " Trunk");

        var line = Save(template.CreateVoipProvider(Tag + "11"));
        var provider = (VoipProvider)line.Gateway;
        Created.Insert(0, provider);

        Assert.Equal((file, "sip.provider.example", "proxy.provider.example", 5080, 120),
            (provider.TemplateFilename, provider.Host, provider.ProxyHost, provider.ProxyPort, provider.TimeBetweenReg));
        // The empty read-only PublicIPVia takes the configured public IP. 3wayauthenticationid
        // both turns on the separate auth id ("1") and stores its value.
        Assert.Equal(("198.51.100.9", "1", "7788"),
            (line.GetPropertyValue("PUBLICIP_IN_SIP_VIA_HEADER"), line.GetPropertyValue("USESEPARATEAUTHID"), line.GetPropertyValue("SEPARATEAUTHID")));
    }

    [Fact]
    public void Messaging_template_makes_an_inbound_provider_matched_by_a_random_source_id()
    {
        // A source-identification parameter with one possible value; the messaging provider must
        // bind to exactly this pair.
        var value = Save(new GatewayParameterValue { Name = "$CustomField" });
        var parameter = Save(new GatewayParameter { Name = "UserAgentTextString", PossibleValuesAsSourceID = [value] });
        WriteTemplate("messaging", $"""
            <template><header><name>{Tag} SMS</name><type>messaging-template</type><description>ZZ</description></header>
            <data><sms>
              <field name="ProviderType">{Tag}</field>
              <field name="MessagingUrl">https://sms.provider.example/api</field>
              <variable name="API_KEY"><option name="key">k-123</option></variable>
            </sms></data></template>
            """);
        var factory = Start().Resolve<ITemplatesFactory>();
        var template = factory.GetMessagingProviderTemplate("ZZ", Tag + " SMS");
        // The same template is also found by its ProviderType field, which here is the test's tag.
        Assert.Same(template, factory.GetTrunkTemplateByMessagingProvider(Tag));

        var line = Save(template.CreateMessagingProvider(Tag + "12"));
        var provider = line.Gateway;
        Created.Insert(0, provider);

        // The messaging provider is external, is matched by source identification, and its line is
        // inbound only.
        Assert.Equal((GatewayType.External, MatchingStrategyType.BySourceIdentification, DirectionType.Inbound),
            (provider.Type, provider.MatchingStrategy, line.Direction));
        var binding = Assert.Single(provider.SourceIdentification);
        Assert.Equal((parameter.ID, value.ID), (binding.Param.ID, binding.Value.ID));
        // The binding's custom value and the line's AuthID are each 32 lowercase hex digits,
        // random per provider, and that custom value is what matches inbound traffic to this
        // provider.
        Assert.Matches("^[0-9a-f]{32}$", binding.CustomValue);
        Assert.Matches("^[0-9a-f]{32}$", line.AuthID);
        // Template fields and variables end up as line properties: messaging is enabled, and the
        // ProviderType, MessagingUrl and API_KEY option values are stored.
        Assert.Equal(("1", Tag, "https://sms.provider.example/api", "k-123"),
            (line.GetPropertyValue("MESSAGING_ENABLED"), line.GetPropertyValue("MESSAGING_PROVIDER_TYPE"),
             line.GetPropertyValue("PROVIDER_URL"), line.GetPropertyValue("API_KEY")));
    }
}
