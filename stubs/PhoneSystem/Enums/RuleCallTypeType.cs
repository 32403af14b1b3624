// Stand-in for the configuration object model: the kind of call a forwarding rule applies to.
namespace SOLLAVEX.Configuration;

public enum RuleCallTypeType
{
    NotAssigned,
    ctAny,
    ctInternal,
    ctExternal,
    external = ctExternal,
}
