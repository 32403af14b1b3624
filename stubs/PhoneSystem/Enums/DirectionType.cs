// Stand-in for the configuration object model: which calls an external line takes.
namespace SOLLAVEX.Configuration;

public enum DirectionType
{
    Both,
    Inbound,
    Outbound,
    None,
    // name of another revision (025)
    IN = Inbound,
}
