// Stand-in for the configuration object model: kind of a system parameter's value.
namespace SOLLAVEX.Configuration;

public enum ParameterType
{
    Text,
    Integer,
    NoTranslate,
    /// <summary>Set by the installation (not by a user).</summary>
    Installation,
    /// <summary>Kept for the system itself (not shown to users).</summary>
    Internal,
    String = Text,
    Int32 = Integer,
}
