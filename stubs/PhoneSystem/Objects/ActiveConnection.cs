// Stand-in for the configuration object model: a call leg in progress as the phone system's core
// reports it (kept as a record of its own; no call is placed here): the call, the DN of the leg,
// the other party's number, its direction and state, and the data attached to the leg by name
// (ticket, dialog id, caller name...). Drop and AttachConnectionData are commands to the core:
// they are recorded (CoreCommand) and change the record as the core would report it.
using System.Text.Json.Nodes;

namespace SOLLAVEX.Configuration;

public class ActiveConnection : OMObject
{
    public override string EntityName => "CONNECTION";

    public int CallID { get => Get<int>(); set => Set(value); }

    /// <summary>Id of the leg within the call.</summary>
    public int CallConnectionID { get => Get<int>(); set => Set(value); }

    public string HistoryIDOfTheCall { get => Get<string>(); set => Set(value); }

    public DN InternalParty { get => GetRef<DN>(); set => SetRef(value); }

    /// <summary>The DN of the leg.</summary>
    public DN DN => InternalParty;

    /// <summary>The DN the leg acts for (an agent ringing for a queue...).</summary>
    public DN OnBehalfOf { get => GetRef<DN>(); set => SetRef(value); }

    public string ExternalParty { get => Get<string>(); set => Set(value); }

    public bool IsOutbound { get => Get<bool>(); set => Set(value); }

    public ConnectionStatus Status { get => Get<ConnectionStatus>(); set => Set(value); }

    /// <summary>Data attached to the leg; null when not set.</summary>
    public string this[string name]
    {
        get => (string)Data["Attached"]?[name];
        set => (Data["Attached"] ??= new JsonObject())[name] = value;
    }

    /// <summary>The other legs of the same call.</summary>
    public ActiveConnection[] OtherCallParties =>
        Root.GetAll<ActiveConnection>().Where(c => c.CallID == CallID && c.ID != ID).ToArray();

    /// <summary>Attaches the data to the leg.</summary>
    public void AttachConnectionData(Dictionary<string, string> data)
    {
        Root.InvokeCommand("attach-data", new Dictionary<string, string>(data) { ["connection"] = ID.ToString() });
        foreach (var (key, value) in data)
            this[key] = value;
        Save();
    }

    /// <summary>Ends the leg: it leaves the DN.</summary>
    public void Drop(PhoneSystem.DropRingingAction action = PhoneSystem.DropRingingAction.Default)
    {
        Root.InvokeCommand("drop", new Dictionary<string, string> { ["connection"] = ID.ToString(), ["action"] = action.ToString() });
        if (Root.GetByID<ActiveConnection>(ID) != null)
            Delete();
    }
}
