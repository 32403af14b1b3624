// Stand-in for the configuration object model: a gateway or provider that external lines use.
namespace SOLLAVEX.Configuration;

public class Gateway : OMObject
{
    public GatewayType Type { get => Get<GatewayType>(); set => Set(value); }
}
