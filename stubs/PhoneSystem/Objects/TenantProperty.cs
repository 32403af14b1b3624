// Stand-in for the configuration object model: a named property of the tenant (embedded in it).
namespace SOLLAVEX.Configuration;

public class TenantProperty : OMObject
{
    public string Name { get => Get<string>(); set => Set(value); }

    public string Value { get => Get<string>(); set => Set(value); }

    public string Description { get => Get<string>(); set => Set(value); }

    public PropertyType Type { get => Get<PropertyType>(); set => Set(value); }
}
