// Stand-in for the configuration object model: the kind of call a forwarding rule applies to.
namespace SOLLAVEX.Configuration;

public enum RuleCallTypeType
{
    NotAssigned,
    ctAny,
    ctInternal,
    ctExternal,
    ExternalCall,
    Inbound,
    RuleCallTypeExternalLine,
    external = ctExternal,
    External = ctExternal,
    Internal = ctInternal,
    // name of another revision (025)
    Any = ctAny,
}
