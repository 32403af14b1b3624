// Stand-in for the configuration object model: a call leg in progress as the phone system's core
// reports it (kept as a record of its own; no call is placed here): the call, the DN of the leg,
// the other party's number, its direction and state, the call's history id, its recording, and the
// data attached to the leg by name (ticket, dialog id, caller name, media endpoint "msep_id"...).
// Drop and AttachConnectionData are commands to the core: they are recorded (CoreCommand) and
// change the record as the core would report it.
using System.Text.Json.Nodes;

namespace SOLLAVEX.Configuration;

public class ActiveConnection : OMObject
{
    public override string EntityName => "CONNECTION";

    public int CallID { get => Get<int>(); set => Set(value); }

    /// <summary>The leg's number within its call.</summary>
    public int CallConnectionID { get => Get<int>(); set => Set(value); }

    /// <summary>The call's id in the call history.</summary>
    public string HistoryIDOfTheCall { get => Get<string>(); set => Set(value); }

    public DN InternalParty { get => GetRef<DN>(); set => SetRef(value); }

    /// <summary>The DN that owns the leg (its internal party unless set apart, e.g. the external line).</summary>
    public DN DN { get => GetRef<DN>() ?? InternalParty; set => SetRef(value); }

    /// <summary>The DN the leg acts for (an agent ringing for a queue...).</summary>
    public DN OnBehalfOf { get => GetRef<DN>(); set => SetRef(value); }

    /// <summary>The DN that placed the call (a queue or ring group for its agents' legs).</summary>
    public DN OriginatedBy { get => GetRef<DN>(); set => SetRef(value); }

    public string ExternalParty { get => Get<string>(); set => Set(value); }

    public bool IsOutbound { get => Get<bool>(); set => Set(value); }

    public bool IsInbound { get => !IsOutbound; set => IsOutbound = !value; }

    public ConnectionStatus Status { get => Get<ConnectionStatus>(); set => Set(value); }

    /// <summary>When Status last changed (UTC).</summary>
    public DateTime LastChangeStatus { get => Get<DateTime>(); set => Set(value); }

    public RecordingAction RecordingState { get => Get<RecordingAction>(); set => Set(value); }

    /// <summary>A value of the data attached to the leg; null when not attached.</summary>
    public string this[string name]
    {
        get => (string)Data["AttachedData"]?[name];
        set => (Data["AttachedData"] ??= new JsonObject())[name] = value;
    }

    /// <summary>The data attached to the leg (a copy: set the whole dictionary to change them).</summary>
    public Dictionary<string, string> AttachedData
    {
        get => (Data["AttachedData"] as JsonObject)?.ToDictionary(p => p.Key, p => (string)p.Value) ?? new();
        set => Data["AttachedData"] = new JsonObject(value.Select(p => KeyValuePair.Create(p.Key, (JsonNode)p.Value)));
    }

    /// <summary>The other legs of the same call.</summary>
    public ActiveConnection[] OtherCallParties => Root.GetCallParticipants(CallID).Where(c => c.ID != ID).ToArray();

    /// <summary>Attaches named values to the leg (replacing values of the same name) and stores it.</summary>
    public Task AttachConnectionData(Dictionary<string, string> data)
    {
        Root.InvokeCommand("attach-data", new Dictionary<string, string>(data) { ["connection"] = ID.ToString() });
        foreach (var (key, value) in data)
            this[key] = value;
        Save();
        return Task.CompletedTask;
    }

    /// <summary>Ends the leg: it leaves the DN.</summary>
    public void Drop(PhoneSystem.DropRingingAction action = PhoneSystem.DropRingingAction.Default)
    {
        Root.InvokeCommand("drop", new Dictionary<string, string> { ["connection"] = ID.ToString(), ["action"] = action.ToString() });
        if (Root.GetByID<ActiveConnection>(ID) != null)
            Delete();
    }

    /// <summary>The number the caller dialled.</summary>
    public string DialedNumber { get => Get<string>(); set => Set(value); }

    /// <summary>The record id of the leg that transferred this one (0: none).</summary>
    public int ReferredBy { get => Get<int>(); set => Set(value); }

    /// <summary>The DN that transferred the call here (kept by its number).</summary>
    public DNRef ReferredByDN
    {
        get => Get<string>() is { Length: > 0 } number ? new DNRef(number) : null;
        set => Set(value?.Number);
    }

    /// <summary>The DN the call was routed to.</summary>
    public DNRef RouteTarget => Get<string>() is { Length: > 0 } number ? new DNRef(number) : null;

    /// <summary>The record id of the other party's leg (the caller's leg for a DN's leg).</summary>
    public int PartyConnectionID { get => Get<int>(); set => Set(value); }

    /// <summary>Whether the SDP offer of the leg is there (media can be set up).</summary>
    public bool OfferProvided { get => Get<bool>(); set => Set(value); }

    /// <summary>The leg that placed this one (a queue's leg for its agents' legs).</summary>
    public ActiveConnection OriginatedByConnection => Root.GetByID<ActiveConnection>(Get<int>("OriginatedByConnectionID"));

    /// <summary>The other party's leg: the one PartyConnectionID names, else the first other leg of the call.</summary>
    public ActiveConnection GetPartyConnection() =>
        (PartyConnectionID != 0 ? Root.GetByID<ActiveConnection>(PartyConnectionID) : null) ?? OtherCallParties.FirstOrDefault();

    private CoreCommand Command(string name, Dictionary<string, string> args)
    {
        args["connection"] = ID.ToString();
        args["callid"] = CallID.ToString();
        return Root.InvokeCommand(name, args);
    }

    /// <summary>Puts the party of another leg in place of this leg's party.</summary>
    public void ReplaceWithPartyOf(ActiveConnection otherConnection) =>
        Command("replace-with-party-of", new() { ["other"] = otherConnection?.ID.ToString() ?? "" });

    /// <summary>Replaces the leg's party with a call to the number.</summary>
    public void ReplaceWith(string number) => Command("replace-with", new() { ["number"] = number ?? "" });

    /// <summary>Moves the leg to another device of its DN.</summary>
    public void MoveTo(RegistrarRecord device) => Command("move-to", new() { ["device"] = device?.ID.ToString() ?? "" });

    /// <summary>Diverts the ringing leg to a number (or its voicemail box): the leg leaves the DN.</summary>
    public void Divert(string destination, bool VMBox)
    {
        Command("divert", new() { ["number"] = destination ?? "", ["vmail"] = VMBox ? "1" : "0" });
        if (Root.GetByID<ActiveConnection>(ID) != null)
            Delete();
    }

    /// <summary>Diverts the ringing leg to a device.</summary>
    public void Divert(RegistrarRecord the_device)
    {
        Command("divert", new() { ["device"] = the_device?.ID.ToString() ?? "" });
        if (Root.GetByID<ActiveConnection>(ID) != null)
            Delete();
    }

    public void Bargein(string dn, SOLLAVEX.PBXAPI.PBXConnection.BargeInMode mode) =>
        Command("bargein", new() { ["dn"] = dn ?? "", ["mode"] = mode.ToString() });

    public void Bargein(RegistrarRecord the_device, SOLLAVEX.PBXAPI.PBXConnection.BargeInMode mode) =>
        Command("bargein", new() { ["device"] = the_device?.ID.ToString() ?? "", ["mode"] = mode.ToString() });

    public void ChangeRecordingState(RecordingAction newState, string folder = "") =>
        Command("recording", new() { ["state"] = newState.ToString(), ["folder"] = folder ?? "" });

    /// <summary>Offers the call to the requests' targets as well; true when the core took the request.</summary>
    public bool Reroute(IEnumerable<SOLLAVEX.PBXAPI.RouteRequest> routeRequests)
    {
        foreach (var request in routeRequests)
            Command("reroute-to", new()
            {
                ["target"] = request.TargetID ?? "",
                ["to"] = request.RouteTarget.To.Name(),
                ["internal"] = request.RouteTarget.Internal?.Number ?? "",
                ["number"] = request.Destination ?? request.RouteTarget.External ?? "",
                ["source"] = request.CustomSource ?? "",
                ["timeout"] = ((int)request.TimeOut.TotalSeconds).ToString(),
            });
        return true;
    }

    /// <summary>Withdraws the offer made for the target id.</summary>
    public bool CancelRerouteRequest(string targetId)
    {
        Command("cancel-reroute", new() { ["target"] = targetId ?? "" });
        return true;
    }
}
