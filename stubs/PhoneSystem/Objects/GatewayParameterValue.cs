// Stand-in for the configuration object model: a value a gateway parameter may take ($CalledNum, $CustomField...).
namespace SOLLAVEX.Configuration;

public class GatewayParameterValue : OMObject
{
    public string Name { get => Get<string>(); set => Set(value); }

    public string Description { get => Get<string>(); set => Set(value); }
}
