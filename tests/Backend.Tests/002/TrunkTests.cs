/*
 * Builds trunks through TrunkHelper from XML gateway and provider templates, and sets up a master
 * and a slave bridge. Template files are written with WriteTemplate and loaded through template
 * services resolved from the started container. After saving, each trunk is fetched again by
 * number, so the assertions check stored values. The last test checks that RemoveDN redirects a
 * saved trunk rule to the operator.
 */
using Autofac;
using ConfigurationManagementModel;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using Xunit;

namespace Backend.Tests.Part002;

/// <summary>Trunks from gateway and provider templates, and bridges.</summary>
public sealed class TrunkTests : ConfigurationModelTestBase
{
    [Fact]
    public void A_gateway_trunk_gets_calls_for_all_its_ports_and_an_answer_for_every_template_variable()
    {
        // The template declares two E1 lines. COUNTRY offers two options, while gateway_mask has
        // none.
        var file = WriteTemplate("gateway", $"""
            <template><header><name>{Tag} Gateway</name><type>gateway-template</type></header>
            <data><device><type>gateway</type>
              <field name="NumberOfLines">2</field>
              <field name="TypeOfLines">E1</field>
              <variable name="%%COUNTRY%%"><option name="country"><value name="United States">US</value><value name="Germany">DE</value></option></variable>
              <variable name="%%gateway_mask%%"></variable>
            </device></data></template>
            """);
        var template = Start().Resolve<IGatewayTemplates>().GetGatewayTemplate(file);

        var trunk = Save(TrunkHelper.CreateGateway(template, Number(1)));
        Created.Insert(0, trunk.Gateway);

        trunk = (ExternalLine)Ps.GetDNByNumber(trunk.Number);
        // Two E1 lines give 60 simultaneous calls, 30 per line, and the trunk's own number serves
        // as its AuthID.
        Assert.Equal((trunk.Number, 60, DirectionType.Both, GatewayType.E1), (trunk.AuthID, trunk.SimultaneousCalls, trunk.Direction, trunk.Gateway.Type));
        Assert.False(string.IsNullOrEmpty(trunk.AuthPassword));
        var choices = trunk.Gateway.VariableChoices;
        // A variable with options takes the first option's name, while gateway_mask, having no
        // options, receives a fixed mask value.
        Assert.Equal((template.Variables[0].Choices[0].Name, "255.255.255.0"), (choices["%%COUNTRY%%"], choices["%%gateway_mask%%"]));
    }

    [Fact]
    public void A_provider_trunk_takes_ten_calls_both_ways()
    {
        WriteTemplate("provider", $"""
            <template><header><name>{Tag} Trunk</name><type>gateway-template</type><description>{Tag}</description></header>
            <data><device><type>provider</type><field name="RegistrarHost">sip.provider.example</field></device></data></template>
            """);
        // The template is looked up by the description and the name written in its header.
        var template = Start().Resolve<IVoipProviders>().GetVoipProviderTemplate(Tag, Tag + " Trunk");

        var trunk = Save(TrunkHelper.CreateVoipProvider(template, Number(1)));
        Created.Insert(0, trunk.Gateway);

        trunk = (ExternalLine)Ps.GetDNByNumber(trunk.Number);
        // A provider trunk takes 10 calls in both directions, and its host comes from the
        // RegistrarHost field.
        Assert.Equal((10, DirectionType.Both, GatewayType.VoipProvider, "sip.provider.example"),
            (trunk.SimultaneousCalls, trunk.Direction, trunk.Gateway.Type, trunk.Gateway.Host));
    }

    /// <summary>
    /// Makes sure the four codecs and the two gateway parameters exist before a bridge is created,
    /// each parameter with a $CallerName outbound value. Only the ones Ps cannot find are added, so
    /// repeated runs create no duplicates.
    /// </summary>
    void GatewayParameters()
    {
        foreach (var rfc in new[] { "PCMU", "PCMA", "G722", "GSM" })
            if (Ps.GetCodecByRFCName(rfc) == null)
                Save(new Codec { RFCName = rfc });
        foreach (var name in new[] { "FromDisplayName", "RemotePartyIDCallingPartyDisplayName" })
            if (Ps.GetGatewayParameterByName(name) == null)
                Save(new GatewayParameter { Name = name, PossibleValuesAsOutbound = [Save(new GatewayParameterValue { Name = "$CallerName" })] });
    }

    [Fact]
    public void Bridges_are_set_up_with_their_tunnel_port_codecs_and_display_name_bindings()
    {
        GatewayParameters();
        var masterGateway = Ps.CreateGateway();
        var slaveGateway = Ps.CreateVoipProvider();
        var master = Ps.GetTenant().CreateExternalLine(masterGateway, Number(1));
        var slave = Ps.GetTenant().CreateExternalLine(slaveGateway, Number(2));

        TrunkHelper.CreateMasterBridge(Ps, master);
        TrunkHelper.CreateSlaveBridge(Ps, slave);
        // Until the tunnel is enabled, the slave is a direct bridge that registers every 60 with
        // the Original contact IP.
        Assert.Equal((GatewayType.BridgeSlave, "Bridge Slave - Direct", IPInRegistrationContactType.Original, 60),
            (slave.Gateway.Type, slave.GetBridgeTypeDescription(), slaveGateway.IPInRegistrationContact, slaveGateway.TimeBetweenReg));
        // Enabling the tunnel changes the gateway type itself, and the description follows that
        // type.
        slave.SetTunnelEnabled(true);
        Assert.Equal((GatewayType.BridgeSlaveTunnel, "Bridge Slave - Tunnel"), (slave.Gateway.Type, slave.GetBridgeTypeDescription()));
        Save(master);
        Save(slave);
        Created.InsertRange(0, [masterGateway, slaveGateway]);

        master = (ExternalLine)Ps.GetDNByNumber(master.Number);
        // The master is a Bridge on tunnel port 5090 that takes calls both ways, needs
        // registration only for inbound calls, and has receive and publish info turned off.
        Assert.Equal((GatewayType.Bridge, 5090, false, false, DirectionType.Both, RequireRegistrationForType.Inbound),
            (master.Gateway.Type, master.GetTunnelRemotePort(), master.GetReceiveInfo(), master.GetPublishInfo(), master.Direction, master.Gateway.RequireRegistrationFor));
        // The codecs are attached in the order GatewayParameters created them, and both display
        // name parameters are bound to $CallerName.
        Assert.Equal("PCMU PCMA G722 GSM", string.Join(" ", master.Gateway.Codecs.Select(c => c.RFCName)));
        Assert.Equal(["$CallerName", "$CallerName"], master.Gateway.OutboundParams.Select(p => p.Value.Name));
        Assert.False(string.IsNullOrEmpty(master.AuthPassword));
        // The slave's tunnel remote port is 5060, unlike the master's 5090.
        Assert.Equal(5060, ((ExternalLine)Ps.GetDNByNumber(slave.Number)).GetTunnelRemotePort());
    }

    [Fact]
    public void Removing_a_dn_sends_a_saved_trunks_inbound_rule_to_the_operator()
    {
        var removed = NewExtension(Number(1));
        var op = NewExtension(Number(2));
        SetParameter("OPERATOR", op.Number);
        var trunk = Save(Ps.GetTenant().CreateExternalLine(Save(Ps.CreateVoipProvider()), Number(3)));
        var rule = new ExternalLineRule { Line = trunk };
        // The rule's office-hours destination points at the extension that is removed next.
        rule.ForwardDestinations.OfficeHoursDestination = new DestinationStruct { To = DestinationType.Extension, Internal = removed };
        Save(rule);

        Ps.RemoveDN(removed);

        // The trunk's single saved rule now forwards to the operator and is still an Extension
        // destination.
        var stored = Assert.Single(((ExternalLine)Ps.GetDNByNumber(trunk.Number)).RoutingRules).ForwardDestinations.OfficeHoursDestination;
        Assert.Equal((DestinationType.Extension, op.Number), (stored.To, stored.Internal?.Number));
    }
}
