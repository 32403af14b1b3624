// Stand-in for the configuration object model: a gateway parameter bound to a value (embedded in its gateway).
namespace SOLLAVEX.Configuration;

public class GatewayParameterBinding : OMObject
{
    public GatewayParameter Param { get => GetRef<GatewayParameter>(); set => SetRef(value); }

    public GatewayParameterValue Value { get => GetRef<GatewayParameterValue>(); set => SetRef(value); }

    public string CustomValue { get => Get<string>(); set => Set(value); }

    /// <summary>The custom value under the name of another revision (062).</summary>
    public string Custom { get => CustomValue; set => CustomValue = value; }
}
