// Stand-in for the configuration object model: the collector of live calls. It builds a snapshot
// of each call from the call's legs (the ActiveConnection records of the store) and tells the
// monitors when a call changes (a leg inserted or updated) or ends (its last leg deleted).
namespace SOLLAVEX.Configuration;

public class OMCallCollector
{
    private readonly PhoneSystem root;
    private readonly List<(Action<int, CallStateSnapshot> updated, Action<int, CallStateSnapshot> removed)> monitors = new();

    public OMCallCollector(PhoneSystem root) => this.root = root;

    /// <summary>A leg of the call, as the snapshot holds it.</summary>
    public sealed class Party
    {
        public ActiveConnection ac { get; init; }
    }

    /// <summary>A call at one moment: who started it, who talks, who is being rung, and when.</summary>
    public sealed class CallStateSnapshot
    {
        /// <summary>The state of one leg: the kind of its DN and the caller id it shows.</summary>
        public sealed class ConnectionState
        {
            public DnType OwnerType { get; init; }

            public string OwnerCallerId { get; init; }
        }

        public int ID { get; init; }

        public Party Owner { get; init; }

        public List<Party> TalkTo { get; init; } = new();

        public List<Party> RoutingTo { get; init; } = new();

        public string Destination { get; init; }

        public DateTime? StartedAt { get; init; }

        public DateTime? AnsweredAt { get; init; }

        public ConnectionStatus State { get; init; }

        public ConnectionState GetConnectionState(ActiveConnection ac) => ac == null ? null : new ConnectionState
        {
            OwnerType = ac.DN switch
            {
                RingGroup => DnType.RingGroup,
                Extension => DnType.Extension,
                null => DnType.Unknown,
                _ => ac.OnBehalfOf != null ? DnType.VoicemailAccess : DnType.Unknown,
            },
            OwnerCallerId = ac.OnBehalfOf?.Number ?? ac.ExternalParty,
        };

        internal static CallStateSnapshot From(int callId, ActiveConnection[] legs)
        {
            var ordered = legs.OrderBy(l => l.CallConnectionID).ToArray();
            var owner = ordered.FirstOrDefault();
            var others = ordered.Skip(1).ToArray();
            var talking = others.Where(l => l.Status == ConnectionStatus.Connected || l.Status == ConnectionStatus.StatusHandlingCall).ToArray();
            var answered = talking.Length > 0 ? talking.Min(l => l.LastChangeStatus) : (DateTime?)null;
            return new CallStateSnapshot
            {
                ID = callId,
                Owner = new Party { ac = owner },
                TalkTo = talking.Select(l => new Party { ac = l }).ToList(),
                RoutingTo = others.Where(l => l.Status == ConnectionStatus.Dialing || l.Status == ConnectionStatus.Ringing).Select(l => new Party { ac = l }).ToList(),
                Destination = owner?.DialedNumber ?? owner?.ExternalParty,
                StartedAt = ordered.Length > 0 ? ordered.Min(l => l.LastChangeStatus) : null,
                AnsweredAt = answered,
                State = talking.Length > 0 ? ConnectionStatus.Connected : owner?.Status ?? ConnectionStatus.Unknown,
            };
        }
    }

    /// <summary>How many calls are in progress.</summary>
    public int CallCount => root.GetAll<ActiveConnection>().Select(c => c.CallID).Distinct().Count();

    /// <summary>Calls <paramref name="updated"/> for each call that changes and <paramref name="removed"/> for each call that ends.</summary>
    public void AddCallMonitor(Action<int, CallStateSnapshot> updated, Action<int, CallStateSnapshot> removed)
    {
        lock (monitors)
        {
            if (monitors.Count == 0)
            {
                root.Inserted += OnChanged;
                root.Updated += OnChanged;
                root.Deleted += OnDeleted;
            }
            monitors.Add((updated, removed));
        }
    }

    public void RemoveCallMonitor(Action<int, CallStateSnapshot> updated, Action<int, CallStateSnapshot> removed)
    {
        lock (monitors)
        {
            monitors.Remove((updated, removed));
            if (monitors.Count == 0)
            {
                root.Inserted -= OnChanged;
                root.Updated -= OnChanged;
                root.Deleted -= OnDeleted;
            }
        }
    }

    private (Action<int, CallStateSnapshot> updated, Action<int, CallStateSnapshot> removed)[] Monitors()
    {
        lock (monitors)
            return monitors.ToArray();
    }

    private void OnChanged(object sender, NotificationEventArgs e)
    {
        if (e.ConfObject is not ActiveConnection ac) return;
        var snapshot = CallStateSnapshot.From(ac.CallID, root.GetCallParticipants(ac.CallID));
        foreach (var (updated, _) in Monitors())
            updated?.Invoke(ac.CallID, snapshot);
    }

    private void OnDeleted(object sender, NotificationEventArgs e)
    {
        if (e.ConfObject is not ActiveConnection ac) return;
        var legs = root.GetCallParticipants(ac.CallID).Where(l => l.ID != ac.ID).ToArray();
        var snapshot = CallStateSnapshot.From(ac.CallID, legs);
        foreach (var (updated, removed) in Monitors())
            if (legs.Length == 0) removed?.Invoke(ac.CallID, snapshot);
            else updated?.Invoke(ac.CallID, snapshot);
    }
}
