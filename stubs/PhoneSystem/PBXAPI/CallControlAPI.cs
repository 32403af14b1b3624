// Stand-in for the phone system's call-control interface (SOLLAVEX.PBXAPI): commands that move a
// call leg in the core. No core is reached: each command is kept as a CoreCommand record and the
// leg leaves the DN it was on (its connection record is removed), as the core reports it. A leg is
// named by any snapshot that carries its record id (the stored connection, or the call a script
// holds).
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Interop;

namespace SOLLAVEX.PBXAPI;

public static class CallControlAPI
{
    /// <summary>Why a call is routed or diverted.</summary>
    public enum DivertReason
    {
        NotApplicable,
        OfficeHours,
        OutOfOficeHours,
        BreakTime,
        Holiday,
        NoAnswer,
        UserBusy,
        ForwardReject,
        DivertOverride,
        ExplicitUserAction,
        OffNormalTime,
        OfficeHoursRoute,
        OutOfOfficeRoute,
        BreakTimeRoute,
        HolidayRoute,
        OfficeTime = OfficeHours,
        NightTime = OutOfOficeHours,
    }

    /// <summary>The reason a forwarding condition gives a route or divert.</summary>
    public static DivertReason ReasonOf(RuleConditionType condition) => condition switch
    {
        RuleConditionType.NoAnswer or RuleConditionType.NoAnswerRouting => DivertReason.NoAnswer,
        RuleConditionType.Busy or RuleConditionType.NotRegistered => DivertReason.UserBusy,
        RuleConditionType.ExceptionProfile => DivertReason.DivertOverride,
        RuleConditionType.NoCallerId => DivertReason.ForwardReject,
        _ => DivertReason.NotApplicable,
    };

    public static Task<CallControlResult> RouteToAsync(this IOMSnapshot connection, DestinationStruct destination, int timeout, RuleConditionType condition) =>
        RouteToAsync(connection, destination, timeout, ReasonOf(condition));

    public static Task<CallControlResult> DivertAsync(this IOMSnapshot connection, DestinationStruct destination, RuleConditionType condition) =>
        DivertAsync(connection, destination, ReasonOf(condition));

    public static Task<CallControlResult> DivertAsync(this IOMSnapshot connection, string destination, bool vmail, RuleConditionType condition) =>
        DivertAsync(connection, destination, vmail, ReasonOf(condition));

    /// <summary>Routes the call leg to the destination.</summary>
    public static Task<CallControlResult> RouteToAsync(this IOMSnapshot connection, DestinationStruct destination) =>
        RouteToAsync(connection, destination, 0, DivertReason.NotApplicable);

    /// <summary>Offers the call to the destination for the given seconds.</summary>
    public static Task<CallControlResult> RouteToAsync(this IOMSnapshot connection, DestinationStruct destination, int timeout, DivertReason reason = DivertReason.NotApplicable) =>
        Move(connection, "RouteTo", new Dictionary<string, string>
        {
            ["to"] = destination.To.Name(),
            ["internal"] = destination.Internal?.Number ?? "",
            ["external"] = destination.External ?? "",
            ["timeout"] = timeout.ToString(),
            ["reason"] = reason.ToString(),
        });

    /// <summary>Offers the call to the request's target (or number) on behalf of its DN.</summary>
    public static Task<CallControlResult> RouteToAsync(this IOMSnapshot connection, RouteRequest request) =>
        Move(connection, "RouteTo", new Dictionary<string, string>
        {
            ["to"] = request.RouteTarget.To.Name(),
            ["internal"] = request.RouteTarget.Internal?.Number ?? "",
            ["external"] = request.RouteTarget.External ?? request.Destination ?? "",
            ["onbehalfof"] = request.OnBehalfOf ?? "",
            ["timeout"] = ((int)request.TimeOut.TotalSeconds).ToString(),
            ["reason"] = request.Reason.ToString(),
        });

    /// <summary>Offers the call to a number (an internal DN's or an outside one) for the given seconds.</summary>
    public static Task<CallControlResult> RouteToAsync(this IOMSnapshot connection, string destination, int timeout, DivertReason reason = DivertReason.NotApplicable) =>
        Move(connection, "RouteTo", new Dictionary<string, string>
        {
            ["external"] = destination ?? "",
            ["timeout"] = timeout.ToString(),
            ["reason"] = reason.ToString(),
        });

    /// <summary>Replaces the leg with a new call to the destination (transfer), with data attached to the new leg.</summary>
    public static Task<CallControlResult> ReplaceWithAsync(this IOMSnapshot connection, DestinationStruct destination, Dictionary<string, string> attachedData, DivertReason reason = DivertReason.NotApplicable) =>
        Move(connection, "ReplaceWith", new Dictionary<string, string>
        {
            ["to"] = destination.To.ToString(),
            ["internal"] = destination.Internal?.Number ?? "",
            ["external"] = destination.External ?? "",
            ["data"] = attachedData == null ? "" : string.Join(";", attachedData.Select(kv => kv.Key + "=" + kv.Value)),
            ["reason"] = reason.ToString(),
        });

    /// <summary>Replaces the leg with a new call to a number (transfer).</summary>
    public static Task<CallControlResult> ReplaceWithAsync(this IOMSnapshot connection, string destination, Dictionary<string, string> attachedData, DivertReason reason = DivertReason.NotApplicable) =>
        Move(connection, "ReplaceWith", new Dictionary<string, string>
        {
            ["external"] = destination ?? "",
            ["data"] = attachedData == null ? "" : string.Join(";", attachedData.Select(kv => kv.Key + "=" + kv.Value)),
            ["reason"] = reason.ToString(),
        });

    /// <summary>Diverts the ringing call to the destination.</summary>
    public static Task<CallControlResult> DivertAsync(this IOMSnapshot connection, DestinationStruct destination, DivertReason reason) =>
        Move(connection, "Divert", new Dictionary<string, string>
        {
            ["to"] = destination.To.Name(),
            ["internal"] = destination.Internal?.Number ?? "",
            ["external"] = destination.External ?? "",
            ["reason"] = reason.ToString(),
        });

    /// <summary>Diverts the ringing call to a number, or to its voicemail box.</summary>
    public static Task<CallControlResult> DivertAsync(this IOMSnapshot connection, string destination, bool vmail, DivertReason reason = DivertReason.ExplicitUserAction) =>
        Move(connection, "Divert", new Dictionary<string, string>
        {
            ["number"] = destination ?? "",
            ["vmail"] = vmail ? "1" : "0",
            ["reason"] = reason.ToString(),
        });

    /// <summary>Attaches named values to the leg.</summary>
    public static async Task<CallControlResult> AttachConnectionDataAsync(IOMSnapshot connection, Dictionary<string, string> data)
    {
        var leg = Leg(connection);
        await leg.AttachConnectionData(data);
        return new CallControlResult(0, true);
    }

    /// <summary>A request to the media service of the DN.</summary>
    public static Task<CallControlResult> ServiceCallAsync(DN dn, RPCParameters parameters)
    {
        var root = PhoneSystem.Root;
        var command = root.ServiceCall(dn?.Number, parameters);
        return Task.FromResult(new CallControlResult(command.ID, true));
    }

    /// <summary>Answers the ringing leg (it stays on its DN).</summary>
    public static Task<CallControlResult> AnswerAsync(IOMSnapshot connection) => Record(connection, "Answer", new());

    /// <summary>Drops the leg.</summary>
    public static Task<CallControlResult> DropAsync(IOMSnapshot connection) => Move(connection, "Drop", new());

    /// <summary>Drops the leg; a ringing leg is handled as the action says.</summary>
    public static Task<CallControlResult> DropAsync(IOMSnapshot connection, PhoneSystem.DropRingingAction ifRinging) =>
        Move(connection, "Drop", new() { ["ifringing"] = ifRinging.ToString() });

    /// <summary>Transfers the call of the leg to a number.</summary>
    public static Task<CallControlResult> TransferAsync(IOMSnapshot connection, string destination) =>
        Move(connection, "Transfer", new() { ["number"] = destination ?? "" });

    /// <summary>Transfers the call of the leg to another leg (attended transfer).</summary>
    public static Task<CallControlResult> TransferAsync(IOMSnapshot connection, IOMSnapshot destination) =>
        Move(connection, "Transfer", new() { ["destconnection"] = destination?.ID.ToString() ?? "" });

    /// <summary>Replaces the leg with the other party of the moved leg.</summary>
    public static Task<CallControlResult> ReplaceWithPartyOfAsync(IOMSnapshot connection, IOMSnapshot moved) =>
        Move(connection, "ReplaceWithPartyOf", new() { ["moved"] = moved?.ID.ToString() ?? "" });

    /// <summary>Picks up for the DN the call ringing at another DN (or any ringing call of its group).</summary>
    public static Task<CallControlResult> PickupAsync(string number, string pickFrom)
    {
        var command = PhoneSystem.Root.InvokeCommand("Pickup", new Dictionary<string, string> { ["number"] = number ?? "", ["from"] = pickFrom ?? "" });
        return Task.FromResult(new CallControlResult(command.ID, true));
    }

    /// <summary>Asks the user's device to pick up (barge into) the call.</summary>
    public static void UserDevicePickup(string number, int callId) =>
        PhoneSystem.Root.InvokeCommand("UserDevicePickup", new Dictionary<string, string> { ["number"] = number ?? "", ["callid"] = callId.ToString() });

    /// <summary>Calls the user's number first, then the destination.</summary>
    public static void CallMeback(string number, string destination, string destinationId, int options, string callerName) =>
        PhoneSystem.Root.InvokeCommand("MakeCall", new Dictionary<string, string>
        {
            ["number"] = number ?? "",
            ["destination"] = destination ?? "",
            ["destinationid"] = destinationId ?? "",
            ["options"] = options.ToString(),
            ["callername"] = callerName ?? "",
        });

    /// <summary>Asks the device (endpoint id) of the leg's DN to confirm the call it holds: recorded as a command.</summary>
    public static void CCChallengeForeignStation(ActiveConnection connection, string endpointId) =>
        PhoneSystem.Root.InvokeCommand("ChallengeForeignStation", new Dictionary<string, string>
        {
            ["connection"] = connection?.ID.ToString() ?? "",
            ["callid"] = connection?.CallID.ToString() ?? "",
            ["endpoint"] = endpointId ?? "",
        });

    /// <summary>The registration of the user's DN (the first of its registered devices).</summary>
    public static RegistrarRecord GetMyRegistrarRecord(string number) =>
        PhoneSystem.Root.GetDNByNumber(number)?.GetRegistrarContactsEx().FirstOrDefault();

    /// <summary>A request to the media service of a registered device's DN.</summary>
    public static Task<CallControlResult> ServiceCallAsync(RegistrarRecord record, RPCParameters parameters) =>
        ServiceCallAsync(record?.DN, parameters);

    private static Task<CallControlResult> Record(IOMSnapshot connection, string name, Dictionary<string, string> args)
    {
        try
        {
            var leg = Leg(connection);
            args["connection"] = leg.ID.ToString();
            args["callid"] = leg.CallID.ToString();
            var command = PhoneSystem.Root.InvokeCommand(name, args);
            return Task.FromResult(new CallControlResult(command.ID, true));
        }
        catch (OperationFailed failed)
        {
            return Task.FromException<CallControlResult>(failed);
        }
    }

    /// <summary>Places a call from the registered device of an extension to the destination: the request is
    /// recorded as a MakeCall command whose id is the new call's id; the call's legs are records written by
    /// whoever plays the core.</summary>
    public static Task<CallControlResult> MakeCallAsync(RegistrarRecord origin, string destination)
    {
        var command = PhoneSystem.Root.InvokeCommand("MakeCall", new Dictionary<string, string>
        {
            ["origin"] = origin?.DN?.Number ?? "",
            ["contact"] = origin?.Contact ?? "",
            ["destination"] = destination ?? "",
        });
        return Task.FromResult(new CallControlResult(command.ID, true)
        {
            FinalStatus = CallControlResult.CallRequestStatus.Processed,
            Result = new ActiveConnection { CallID = command.ID, DN = origin?.DN },
        });
    }

    /// <summary>Places a call from the registered device to an internal destination.</summary>
    public static Task<CallControlResult> MakeCallAsync(RegistrarRecord origin, DestinationStruct destination) =>
        MakeCallAsync(origin, destination.Internal?.Number ?? destination.External);

    /// <summary>Places a call from a DN (its devices ring first) to the destination, recorded as a MakeCall command.</summary>
    public static Task<CallControlResult> MakeCallAsync(DN origin, string destination)
    {
        var command = PhoneSystem.Root.InvokeCommand("MakeCall", new Dictionary<string, string>
        {
            ["origin"] = origin?.Number ?? "",
            ["destination"] = destination ?? "",
        });
        return Task.FromResult(new CallControlResult(command.ID, true)
        {
            FinalStatus = CallControlResult.CallRequestStatus.Processed,
            Result = new ActiveConnection { CallID = command.ID },
        });
    }

    private static ActiveConnection Leg(IOMSnapshot connection) =>
        PhoneSystem.Root.GetByID<ActiveConnection>(connection.ID)
        ?? connection as ActiveConnection
        ?? throw new OperationFailed($"Connection {connection.ID} does not exist")
        {
            TheResult = new CallControlResult(0, false) { Reason = CallControlResult.ReasonOfFailure.RequestorHangedUp },
        };

    private static Task<CallControlResult> Move(IOMSnapshot connection, string name, Dictionary<string, string> args)
    {
        try
        {
            var leg = Leg(connection);
            args["connection"] = leg.ID.ToString();
            args["callid"] = leg.CallID.ToString();
            var command = PhoneSystem.Root.InvokeCommand(name, args);
            if (PhoneSystem.Root.GetByID<ActiveConnection>(leg.ID) is { } stored)
                stored.Delete();
            return Task.FromResult(new CallControlResult(command.ID, true));
        }
        catch (OperationFailed failed)
        {
            return Task.FromException<CallControlResult>(failed);
        }
    }
}

/// <summary>The answer of the core to a call-control command.</summary>
public record CallControlResult(int RequestID, bool Success)
{
    public enum ReasonOfFailure
    {
        None,
        UnknownError,
        ImBusy,
        ImBusy_REFER_REJECT,
        PureBusy,
        NotReached,
        NotRegistered,
        NoCallerDNConfigured,
        RequestorHangedUp,
        VMMailboxFull,
        VR_Inactive,
        VR_No_Mailbox,
        SIP_REDIRECT,
        SIP_AUTH,
        SIP_FWD_STEP_NOT_ALLOWED,
        SIP_TEMP_UNAVAIL,
    }

    public ReasonOfFailure Reason { get; init; }

    /// <summary>How the core finished a call request.</summary>
    public enum CallRequestStatus
    {
        Processed,
        Failed,
        Success,
        /// <summary>Not yet handed to the core.</summary>
        NotStarted,
    }

    private readonly CallRequestStatus? finalStatus;

    /// <summary>As the core reported it; else Success or Failed by the result.</summary>
    public CallRequestStatus FinalStatus
    {
        get => finalStatus ?? (Success ? CallRequestStatus.Success : CallRequestStatus.Failed);
        init => finalStatus = value;
    }

    /// <summary>Why the request failed, in words.</summary>
    public string ReasonText { get; init; }

    /// <summary>The leg the request made or moved, when the core reports one.</summary>
    public ActiveConnection Result { get; init; }
}

/// <summary>The core rejected a command.</summary>
public class OperationFailed : Exception
{
    public OperationFailed(string message) : base(message) { }

    public CallControlResult TheResult { get; init; }
}

/// <summary>The core is not reachable.</summary>
public class PBXIsNotConnected : Exception
{
    public PBXIsNotConnected(string message) : base(message) { }
}
