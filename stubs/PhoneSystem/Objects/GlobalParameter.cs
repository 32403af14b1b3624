// Stand-in for the configuration object model: a parameter of the installation, shared by its
// instances (GetGlobalParams), and the set of them by name.
namespace SOLLAVEX.Configuration;

public class GlobalParameter : OMObject
{
    public string Name { get => Get<string>(); set => Set(value); }

    public string Value { get => Get<string>(); set => Set(value); }
}

public sealed class GlobalParameters(IReadOnlyDictionary<string, string> values)
{
    /// <summary>The value; null when the installation has no such parameter.</summary>
    public string this[string name] => values.GetValueOrDefault(name);
}
