// Stand-in for the configuration object model: a call leg in progress as the phone system's core
// reports it (kept as a record of its own; no call is placed here): the call, the DN of the leg,
// the other party's number, its direction and state, the call's history id and the data the core
// attaches to the leg (such as its media endpoint, "msep_id").
namespace SOLLAVEX.Configuration;

public class ActiveConnection : OMObject
{
    public int CallID { get => Get<int>(); set => Set(value); }

    public DN InternalParty { get => GetRef<DN>(); set => SetRef(value); }

    /// <summary>The DN of the leg (its internal party).</summary>
    public DN DN => InternalParty;

    public string ExternalParty { get => Get<string>(); set => Set(value); }

    public bool IsOutbound { get => Get<bool>(); set => Set(value); }

    public ConnectionStatus Status { get => Get<ConnectionStatus>(); set => Set(value); }

    /// <summary>The leg's number within its call.</summary>
    public int CallConnectionID { get => Get<int>(); set => Set(value); }

    /// <summary>The DN of the leg (its internal party).</summary>
    public DN DN { get => InternalParty; set => InternalParty = value; }

    public bool IsInbound => !IsOutbound;

    /// <summary>The call's id in the call history.</summary>
    public string HistoryIDOfTheCall { get => Get<string>(); set => Set(value); }

    /// <summary>Named values the core attaches to the leg (a copy: set the whole dictionary to change them).</summary>
    public Dictionary<string, string> AttachedData { get => Get<Dictionary<string, string>>() ?? new(); set => Set(value); }
}
