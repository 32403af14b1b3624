// Stand-in for the configuration object model: fixed kinds of schedule a new one can be made as.
namespace SOLLAVEX.Configuration;

public enum SetAs
{
    AlwaysMatch,
}
