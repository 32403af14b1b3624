// Stand-in for the configuration object model: the named arguments of a request to a DN's media
// service (SOLLAVEX.Configuration.Interop).
namespace SOLLAVEX.Configuration.Interop;

public sealed class RPCParameters : Dictionary<string, string>, IDisposable
{
    public void Dispose() => Clear();

    /// <summary>Adds a value by its text.</summary>
    public void Add(string key, object value) => this[key] = value?.ToString();
}
