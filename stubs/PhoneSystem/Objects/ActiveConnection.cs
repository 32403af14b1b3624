// Stand-in for the configuration object model: a call leg in progress as the phone system's core
// reports it (kept as a record of its own; no call is placed here): the call, the DN of the leg,
// the other party's number, its direction and state.
namespace SOLLAVEX.Configuration;

public class ActiveConnection : OMObject
{
    public int CallID { get => Get<int>(); set => Set(value); }

    public DN InternalParty { get => GetRef<DN>(); set => SetRef(value); }

    /// <summary>The DN of the leg's other side when it is a DN of this system (e.g. an external line).</summary>
    public DN DN { get => GetRef<DN>(); set => SetRef(value); }

    public string ExternalParty { get => Get<string>(); set => Set(value); }

    public bool IsOutbound { get => Get<bool>(); set => Set(value); }

    public bool IsInbound { get => Get<bool>(); set => Set(value); }

    public ConnectionStatus Status { get => Get<ConnectionStatus>(); set => Set(value); }

    /// <summary>When Status last changed (UTC).</summary>
    public DateTime LastChangeStatus { get => Get<DateTime>(); set => Set(value); }
}
