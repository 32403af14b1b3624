// Stand-in for the configuration object model: a named system parameter.
namespace SOLLAVEX.Configuration;

public class Parameter : OMObject
{
    public string Name { get => Get<string>(); set => Set(value); }

    public string Value { get => Get<string>(); set => Set(value); }

    public ParameterType Type { get => Get<ParameterType>(); set => Set(value); }

    public string Description { get => Get<string>(); set => Set(value); }

    internal override void Validate(ConfigurationStore.View store)
    {
        if (store.All<Parameter>().Any(p => p.Name == Name && p.ID != ID))
            throw new Exceptions.PhoneSystemException($"Parameter {Name} already exists");
    }
}
