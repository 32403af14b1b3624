// Stand-in for the configuration object model: the collector of calls in progress, which gives a
// snapshot of one call (its legs grouped by call id) from the active connections in the store.
// It is source compiled into 049 (linked by 049_MyPhoneServer.csproj), not part of stubs/PhoneSystem,
// because a connection's state is given in the user-client protocol's own enums (LocalConnectionState,
// DnType, ConnectionCapabilities), which 049 declares.
using MyPhone.Notifications;

namespace SOLLAVEX.Configuration;

public class OMCallCollector
{
    /// <summary>Bits of a connection's capability mask: the protocol's ConnectionCapabilities and the recording right.</summary>
    [Flags]
    public enum maskValues
    {
        CanDrop = 1,
        CanDivert = 2,
        CanTransfer = 4,
        CanPickup = 8,
        CanBargeIn = 16,
        CanQuality = 32,
        CanChangeRecording = 64,
    }

    private readonly object sync = new();
    private readonly Dictionary<int, ActiveConnection> connections = new();

    /// <summary>Reads every active connection of the store again.</summary>
    public void Reload()
    {
        lock (sync)
        {
            connections.Clear();
            foreach (var ac in PhoneSystem.Root.GetAll<ActiveConnection>())
                connections[ac.ID] = ac;
        }
    }

    public void Insert(ActiveConnection ac) { if (ac != null) lock (sync) connections[ac.ID] = ac; }

    public void Update(ActiveConnection ac) => Insert(ac);

    public void Delete(ActiveConnection ac) { if (ac != null) lock (sync) connections.Remove(ac.ID); }

    private ActiveConnection[] All() { lock (sync) return connections.Values.ToArray(); }

    /// <summary>The snapshot of a call, or null when no connection of it is known.</summary>
    public CallStateSnapshot GetCallState(int callID)
    {
        var legs = All().Where(c => c.CallID == callID).OrderBy(c => c.ID).ToArray();
        return legs.Length == 0 ? null : new CallStateSnapshot(callID, legs);
    }

    /// <summary>Connections held on behalf of the DN (queue or ring group calls offered to its members).</summary>
    public ActiveConnection[] GetOnBehalfConnections(int dnId) =>
        All().Where(c => c.OnBehalfOf?.ID == dnId).ToArray();

    public ActiveConnection GetActiveConnection(int? callid, int? legid) =>
        All().FirstOrDefault(c => c.CallID == callid && c.CallConnectionID == legid);

    public ActiveConnection GetActiveConnection(int localConnectionId)
    {
        lock (sync) return connections.GetValueOrDefault(localConnectionId);
    }

    public class CallStateSnapshot
    {
        private readonly ActiveConnection[] legs;

        public CallStateSnapshot(int id, ActiveConnection[] legs)
        {
            ID = id;
            this.legs = legs;
            Connections = legs.Select(ac => new ConnectionState(this, ac)).ToArray();
            Participants = legs.Select(ac => ac.DN?.ID).OfType<int>().ToHashSet();
            var first = Connections.FirstOrDefault();
            Owner = first;
            TalkTo = Connections.Skip(1).FirstOrDefault(c => c.State == LocalConnectionState.Connected);
            RoutingTo = Connections.Skip(1).FirstOrDefault(c => c.State == LocalConnectionState.Ringing);
            StartedAt = legs.Min(c => (System.DateTime?)c.LastChangeStatus);
            AnsweredAt = Connections.Where(c => c.AnsweredAt != null).Min(c => c.AnsweredAt);
        }

        public int ID { get; }

        /// <summary>Ids of the DNs that have a leg in the call.</summary>
        public HashSet<int> Participants { get; }

        public ConnectionState[] Connections { get; }

        public ConnectionState Owner { get; }

        public ConnectionState TalkTo { get; }

        public ConnectionState RoutingTo { get; }

        public System.DateTime? StartedAt { get; }

        public System.DateTime? AnsweredAt { get; }

        public ConnectionState GetConnectionState(ActiveConnection ac) => ac == null ? null : GetConnectionState(ac.ID);

        public ConnectionState GetConnectionState(int connectionId) => Connections.FirstOrDefault(c => c.ID == connectionId);

        /// <summary>A call is interrupted when the connection's other party has left it.</summary>
        public bool IsInterruptedCall(int? connectionId)
        {
            var c = connectionId is int id ? GetConnectionState(id) : null;
            return c != null && c.State == LocalConnectionState.Connected && Connections.Length < 2;
        }

        /// <summary>"number:name" of a party, empty for none.</summary>
        public static string ToCallerStr(ConnectionState c) =>
            c == null ? "" : $"{c.OwnerCallerId}:{c.OwnerDisplayName}";

        public static global::MyPhone.Notifications.DnType TypeOfDN(DN dn) => dn switch
        {
            null => global::MyPhone.Notifications.DnType.None,
            Extension => global::MyPhone.Notifications.DnType.Extension,
            Queue => global::MyPhone.Notifications.DnType.Queue,
            RingGroup => global::MyPhone.Notifications.DnType.RingGroup,
            IVR => global::MyPhone.Notifications.DnType.IVR,
            FaxExtension => global::MyPhone.Notifications.DnType.Fax,
            ConferencePlaceExtension => global::MyPhone.Notifications.DnType.Conference,
            ParkExtension => global::MyPhone.Notifications.DnType.Parking,
            ExternalLine => global::MyPhone.Notifications.DnType.ExternalLine,
            SpecialMenu => global::MyPhone.Notifications.DnType.SpecialMenu,
            _ => global::MyPhone.Notifications.DnType.Service,
        };

        /// <summary>The external party for a line, else the DN's name, else its number.</summary>
        public static string GetCallerName(ActiveConnection ac, DN dn) =>
            dn is ExternalLine || dn == null ? ac?.ExternalParty : (dn as Extension)?.FirstName is { Length: > 0 } f ? $"{f} {(dn as Extension).LastName}".Trim() : dn.Number;

        /// <summary>The DN a connection is held for: the queue or ring group it was offered on behalf of, else <paramref name="dn"/>.</summary>
        public static DN GetOnBehalfOf(ActiveConnection ac, DN dn) => ac?.OnBehalfOf ?? dn;

        public override string ToString() =>
            string.Join("\n", Connections.Select(c => $"{c.ID} {c.OwnerDn} {c.State} -> {c.OtherPartyDn}"));

        /// <summary>One leg of the call as the user client sees it.</summary>
        public class ConnectionState : IOMSnapshot
        {
            private readonly ActiveConnection ac;

            public ConnectionState(CallStateSnapshot call, ActiveConnection ac)
            {
                this.ac = ac;
                ID = ac.ID;
                CallId = ac.CallID;
                LegId = ac.CallConnectionID;
                DN = ac.DN;
                State = ac.Status switch
                {
                    ConnectionStatus.Ringing => LocalConnectionState.Ringing,
                    ConnectionStatus.Dialing => LocalConnectionState.Dialing,
                    ConnectionStatus.Connected => LocalConnectionState.Connected,
                    _ => LocalConnectionState.UnknownState,
                };
                OwnerType = TypeOfDN(DN);
                OwnerDn = DN?.Number;
                OwnerCallerId = DN is ExternalLine ? ac.ExternalParty : DN?.Number;
                OwnerDisplayName = GetCallerName(ac, DN);
                OwnerDeviceContact = ac["devcontact"];
                var other = ac.GetPartyConnection() ?? call.legs.FirstOrDefault(x => x.ID != ac.ID);
                OtherPartyType = TypeOfDN(other?.DN);
                OtherPartyDn = other?.DN?.Number;
                OtherPartyCallerId = other == null ? ac.ExternalParty : other.DN is ExternalLine ? other.ExternalParty : other.DN?.Number;
                OtherPartyDisplayName = other == null ? ac.ExternalParty : GetCallerName(other, other.DN);
                OtherPartyCompanyContactRefs = other?["public_crm_contact_refs"];
                var originator = ac.IsInbound ? other : ac;
                OriginatorType = TypeOfDN(originator?.DN);
                OriginatorDn = originator?.DN?.Number;
                OriginatorName = originator == null ? null : GetCallerName(originator, originator.DN);
                IsIncoming = ac.IsInbound;
                StartedAt = call.legs.Min(c => c.LastChangeStatus);
                AnsweredAt = State == LocalConnectionState.Connected ? ac.LastChangeStatus : null;
                Recording = ac["recordstate"] == "1";
                SLABreach = ac["sla_breach"] == "1";
                Capabilities = (int)(State switch
                {
                    LocalConnectionState.Ringing => ConnectionCapabilities.CC_Drop | ConnectionCapabilities.CC_Divert | ConnectionCapabilities.CC_Pickup,
                    LocalConnectionState.Connected => ConnectionCapabilities.CC_Drop | ConnectionCapabilities.CC_Transfer | ConnectionCapabilities.CC_BargeIn,
                    LocalConnectionState.Dialing => ConnectionCapabilities.CC_Drop,
                    _ => ConnectionCapabilities.CC_None,
                });
            }

            public int ID { get; }
            public int Id => ID;
            public void Save() => ac.Save();
            public void Delete() => ac.Delete();
            public object Clone() => ac.Clone();
            public int CallId { get; }
            public int LegId { get; }
            public DN DN { get; }
            public LocalConnectionState? State { get; set; }
            /// <summary>The device (registrar record) id of the leg's endpoint.</summary>
            public string EPId => DN is Extension ? OwnerDeviceContact : null;
            public global::MyPhone.Notifications.DnType? OwnerType { get; }
            public string OwnerDn { get; }
            public string OwnerCallerId { get; }
            public string OwnerDisplayName { get; }
            public string OwnerDeviceContact { get; }
            public global::MyPhone.Notifications.DnType? OriginatorType { get; }
            public string OriginatorDn { get; }
            public string OriginatorName { get; }
            public global::MyPhone.Notifications.DnType? OtherPartyType { get; }
            public string OtherPartyDn { get; }
            public string OtherPartyCallerId { get; }
            public string OtherPartyDisplayName { get; }
            public string OtherPartyCompanyContactRefs { get; }
            public bool? IsIncoming { get; }
            public System.DateTime? StartedAt { get; }
            public System.DateTime? AnsweredAt { get; }
            public bool? Recording { get; }
            public bool? SLABreach { get; }
            public int Capabilities { get; }
        }
    }
}
