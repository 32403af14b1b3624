// Stand-in for the phone system's call-control interface (SOLLAVEX.PBXAPI): commands that move a
// call leg in the core. No core is reached: each command is kept as a CoreCommand record and the
// leg leaves the DN it was on (its connection record is removed), as the core reports it.
using SOLLAVEX.Configuration;

namespace SOLLAVEX.PBXAPI;

public static class CallControlAPI
{
    /// <summary>Why a call is diverted by the time of day.</summary>
    public enum DivertReason
    {
        OfficeHours,
        OutOfOficeHours,
        BreakTime,
        Holiday,
        OfficeTime = OfficeHours,
        NightTime = OutOfOficeHours,
    }

    /// <summary>Routes the call leg to the destination.</summary>
    public static Task<CallControlResult> RouteToAsync(ActiveConnection connection, DestinationStruct destination)
    {
        var root = connection.Root;
        var command = root.InvokeCommand("RouteTo", new Dictionary<string, string>
        {
            ["connection"] = connection.ID.ToString(),
            ["callid"] = connection.CallID.ToString(),
            ["to"] = destination.To.ToString(),
            ["internal"] = destination.Internal?.Number ?? "",
            ["external"] = destination.External ?? "",
        });
        if (root.GetByID<ActiveConnection>(connection.ID) is { } stored)
            stored.Delete();
        return Task.FromResult(new CallControlResult(command.ID, true));
    }
}

/// <summary>The answer of the core to a call-control command.</summary>
public record CallControlResult(int RequestID, bool Success);

/// <summary>The core rejected a command.</summary>
public class OperationFailed : Exception
{
    public OperationFailed(string message) : base(message) { }
}
