// Stand-in for the phone system's call-control interface (SOLLAVEX.PBXAPI): one target a call is
// offered to, with the DN it is offered on behalf of, how long it rings and why it is routed.
using SOLLAVEX.Configuration;

namespace SOLLAVEX.PBXAPI;

public class RouteRequest
{
    /// <summary>The id the offer is known by (to withdraw it, and in the leg it makes).</summary>
    public string TargetID { get; set; }

    /// <summary>The caller's name and address shown to the target.</summary>
    public string CustomSource { get; set; }

    public DestinationStruct RouteTarget { get; set; }

    /// <summary>A number to route to, where no RouteTarget is given.</summary>
    public string Destination { get; set; }

    public string OnBehalfOf { get; set; }

    public TimeSpan TimeOut { get; set; }

    public CallControlAPI.DivertReason Reason { get; set; }
}
