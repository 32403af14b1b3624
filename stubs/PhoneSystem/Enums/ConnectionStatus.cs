// Stand-in for the configuration object model: state of a call leg.
namespace SOLLAVEX.Configuration;

public enum ConnectionStatus
{
    Unknown,
    Dialing,
    Ringing,
    Connected,
    /// <summary>The DN is in the call (talking or holding).</summary>
    StatusHandlingCall,
    /// <summary>The leg is connected and talking (the same state as Connected).</summary>
    Talking = Connected,
    /// <summary>The call is offered to the DN (a reroute target not yet answering).</summary>
    Offered = Ringing,
    // name of another revision (025)
    Alerting = Ringing,
}
