// Stand-in for the configuration object model: a call leg in progress as the phone system's core
// reports it (kept as a record of its own; no call is placed here): the call, the DN of the leg,
// the other party's number, its direction and state, its recording, and the data attached to it
// (named values that travel with the call).
namespace SOLLAVEX.Configuration;

public class ActiveConnection : OMObject
{
    public int CallID { get => Get<int>(); set => Set(value); }

    public DN InternalParty { get => GetRef<DN>(); set => SetRef(value); }

    public string ExternalParty { get => Get<string>(); set => Set(value); }

    public bool IsOutbound { get => Get<bool>(); set => Set(value); }

    public ConnectionStatus Status { get => Get<ConnectionStatus>(); set => Set(value); }

    /// <summary>The DN that owns this leg.</summary>
    public DN DN { get => GetRef<DN>(); set => SetRef(value); }

    /// <summary>The DN that placed the call (a queue or ring group for its agents' legs).</summary>
    public DN OriginatedBy { get => GetRef<DN>(); set => SetRef(value); }

    public bool IsInbound { get => !IsOutbound; set => IsOutbound = !value; }

    public string HistoryIDOfTheCall { get => Get<string>(); set => Set(value); }

    public int CallConnectionID { get => Get<int>(); set => Set(value); }

    public RecordingAction RecordingState { get => Get<RecordingAction>(); set => Set(value); }

    /// <summary>A value of the data attached to the connection; null when not attached.</summary>
    public string this[string name] => (string)Data["AttachedData"]?[name];

    /// <summary>Attaches named values to the connection (replacing values of the same name) and stores it.</summary>
    public Task AttachConnectionData(Dictionary<string, string> data)
    {
        var attached = Data["AttachedData"] as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();
        foreach (var (name, value) in data)
            attached[name] = value;
        Data["AttachedData"] = attached;
        Save();
        return Task.CompletedTask;
    }
}
