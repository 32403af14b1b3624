// Stand-in for the configuration object model: for which side a trunk's registration is required.
namespace SOLLAVEX.Configuration;

public enum RequireRegistrationForType
{
    None,
    Both,
    Provider,
    PBX,
    Nothing,
    Nobody,
    Inbound,
    /// <summary>Registration is needed for calls.</summary>
    Calls,
    OutboundCalls,
    RemoteIP,
    // name of another revision (025)
    NOONE = Nobody,
    InboundCalls = Inbound,
    Neither = Nothing,
}
