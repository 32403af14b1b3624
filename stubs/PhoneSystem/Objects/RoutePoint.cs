// Stand-in for the configuration object model: a route point (a number served by a call flow app).
namespace SOLLAVEX.Configuration;

public class RoutePoint : DN
{
    /// <summary>The C# source of the DN's call-flow script (empty: none).</summary>
    public string ScriptCode { get => Get<string>(); set => Set(value); }
}
