// Stand-in for the configuration object model: for which side a trunk's registration is required.
namespace SOLLAVEX.Configuration;

public enum RequireRegistrationForType
{
    /// <summary>No registration is required.</summary>
    None,
    Both,
    /// <summary>Registration is required for the calls out to the provider.</summary>
    Provider,
    PBX,
    Inbound,
    /// <summary>Registration is needed for calls.</summary>
    Calls,
    RemoteIP,
    // names of other revisions (025, 002, 062)
    Nothing = None,
    Nobody = None,
    NOONE = None,
    Neither = None,
    OutboundCalls = Provider,
    InboundCalls = Inbound,
}
