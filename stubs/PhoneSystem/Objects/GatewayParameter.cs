// Stand-in for the configuration object model: a SIP field a gateway can read or write, with the
// values it may take for source identification, inbound and outbound calls.
namespace SOLLAVEX.Configuration;

public class GatewayParameter : OMObject
{
    public string Name { get => Get<string>(); set => Set(value); }

    public GatewayParameterValue[] PossibleValuesAsSourceID { get => GetRefs<GatewayParameterValue>(); set => SetRefs(value); }

    public GatewayParameterValue[] PossibleValuesAsInbound { get => GetRefs<GatewayParameterValue>(); set => SetRefs(value); }

    public GatewayParameterValue[] PossibleValuesAsOutbound { get => GetRefs<GatewayParameterValue>(); set => SetRefs(value); }

    public string Description { get => Get<string>(); set => Set(value); }

    /// <summary>The parameter can carry the called number (DID).</summary>
    public bool CanHaveDID { get => Get<bool>(); set => Set(value); }
}
