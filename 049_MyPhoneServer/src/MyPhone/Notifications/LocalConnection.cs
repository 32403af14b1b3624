/*
 * Builds, compares and prints the client-facing view of one connection in a call. The constructor
 * reads a CallStateSnapshot together with its ActiveConnection. When the snapshot has no state for
 * that connection, it falls back to the raw connection attributes. CompareAndUpdate is called on
 * each fresh instance with the full state last sent to clients, and builds a candidate copy that
 * SyncProps2 merges into that full state. SyncProps2 also returns a delta marked Updated that
 * holds only the changed, non-null fields, or null when nothing changed. Every property is a
 * protobuf-net member, so both the full state and the delta can be serialized the same way.
 */
using MyPhoneServer.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Logging;
using MyPhone;
using MyPhone.Notifications;
using ProtoBuf;
using SOLLAVEX.Configuration;
using _BRIVOLIA.QualityMonitor;
using static MyPhoneServer.Common.ClientManager;
using static SOLLAVEX.Configuration.OMCallCollector;

namespace MyPhone.Notifications
{
    /// <summary>
    /// The numbers in the ProtoMember attributes identify each field on the wire. Renumbering any
    /// of them breaks decoding for clients that still use the old numbers. TwosComplement members
    /// are encoded as plain varints.
    /// </summary>
    [ProtoContract(Name = @"LocalConnection")]
    public class LocalConnection : IExtensibleExt, IExtensibleExtGeneric<LocalConnection>, IExtensible
    {
        /// <summary>
        /// This is created once, when the type is first initialized, so
        /// InjectionVariables.LoggerFactory must already be usable before any LocalConnection is
        /// touched.
        /// </summary>
        private static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.LocalConnection");

        private ActionType? _Action;
        /// <summary>
        /// IsRequired makes protobuf-net always write this field. SyncProps2 sets it to FullUpdate
        /// on the running full state and to Updated on every delta it creates.
        /// </summary>
        [ProtoMember(1, IsRequired = true, Name = @"Action", DataFormat = DataFormat.TwosComplement)]
        public ActionType? Action
        {
            get { return _Action; }
            set { _Action = value; }
        }

        private int? _Id;
        /// <summary>
        /// Holds either the snapshot's connection id or, when the snapshot has no state, the
        /// ActiveConnection's hash code. CompareAndUpdate refuses to diff without it, and
        /// SyncProps2 stamps it on every delta so clients can match the delta to a connection.
        /// </summary>
        [ProtoMember(2, IsRequired = true, Name = @"Id", DataFormat = DataFormat.TwosComplement)]
        public int? Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        private int? _CallId;
        [ProtoMember(3, IsRequired = false, Name = @"CallId", DataFormat = DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public int? CallId
        {
            get { return _CallId; }
            set { _CallId = value; }
        }

        private int? _LegId;
        [ProtoMember(4, IsRequired = false, Name = @"LegId", DataFormat = DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public int? LegId
        {
            get { return _LegId; }
            set { _LegId = value; }
        }

        private LocalConnectionState? _State;
        [ProtoMember(5, IsRequired = false, Name = @"State", DataFormat = DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public LocalConnectionState? State
        {
            get { return _State; }
            set { _State = value; }
        }

        private DnType? _OriginatorType;
        [ProtoMember(6, IsRequired = false, Name = @"OriginatorType", DataFormat = DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public DnType? OriginatorType
        {
            get { return _OriginatorType; }
            set { _OriginatorType = value; }
        }

        private string _OriginatorDn;
        [ProtoMember(7, IsRequired = false, Name = @"OriginatorDn", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string OriginatorDn
        {
            get { return _OriginatorDn; }
            set { _OriginatorDn = value; }
        }

        private string _OriginatorName;
        [ProtoMember(8, IsRequired = false, Name = @"OriginatorName", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string OriginatorName
        {
            get { return _OriginatorName; }
            set { _OriginatorName = value; }
        }

        private DnType? _OtherPartyType;
        [ProtoMember(9, IsRequired = false, Name = @"OtherPartyType", DataFormat = DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public DnType? OtherPartyType
        {
            get { return _OtherPartyType; }
            set { _OtherPartyType = value; }
        }

        private string _OtherPartyDisplayName;
        [ProtoMember(10, IsRequired = false, Name = @"OtherPartyDisplayName", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string OtherPartyDisplayName
        {
            get { return _OtherPartyDisplayName; }
            set { _OtherPartyDisplayName = value; }
        }

        private string _OtherPartyCallerId;
        [ProtoMember(11, IsRequired = false, Name = @"OtherPartyCallerId", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string OtherPartyCallerId
        {
            get { return _OtherPartyCallerId; }
            set { _OtherPartyCallerId = value; }
        }

        private bool? _IsIncoming;
        [ProtoMember(12, IsRequired = false, Name = @"IsIncoming", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public bool? IsIncoming
        {
            get { return _IsIncoming; }
            set { _IsIncoming = value; }
        }

        private DateTime _StartedAt;
        [ProtoMember(13, IsRequired = false, Name = @"StartedAt", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public DateTime StartedAt
        {
            get { return _StartedAt; }
            set { _StartedAt = value; }
        }

        private DateTime _AnsweredAt;
        [ProtoMember(14, IsRequired = false, Name = @"AnsweredAt", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public DateTime AnsweredAt
        {
            get { return _AnsweredAt; }
            set { _AnsweredAt = value; }
        }

        private DnType? _OwnerType;
        [ProtoMember(15, IsRequired = false, Name = @"OwnerType", DataFormat = DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public DnType? OwnerType
        {
            get { return _OwnerType; }
            set { _OwnerType = value; }
        }

        private string _OwnerDn;
        [ProtoMember(16, IsRequired = false, Name = @"OwnerDn", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string OwnerDn
        {
            get { return _OwnerDn; }
            set { _OwnerDn = value; }
        }

        private string _OwnerDisplayName;
        [ProtoMember(17, IsRequired = false, Name = @"OwnerDisplayName", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string OwnerDisplayName
        {
            get { return _OwnerDisplayName; }
            set { _OwnerDisplayName = value; }
        }

        private string _LocalID;
        /// <summary>
        /// The constructor sets this to "prevCall:prevLeg" taken from the connection attributes, or
        /// to an empty string when either part is missing or "0". ToString prints it only when it
        /// is non-empty.
        /// </summary>
        [ProtoMember(18, IsRequired = false, Name = @"LocalID", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string LocalID
        {
            get { return _LocalID; }
            set { _LocalID = value; }
        }

        private int? _CallCapabilitiesMask;
        /// <summary>
        /// A bit mask taken from the snapshot's capabilities, with the CanChangeRecording bit added
        /// by the constructor when the owner check passes. It is 0 when the snapshot had no state
        /// for the connection.
        /// </summary>
        [ProtoMember(19, IsRequired = false, Name = @"CallCapabilitiesMask", DataFormat = DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public int? CallCapabilitiesMask
        {
            get { return _CallCapabilitiesMask; }
            set { _CallCapabilitiesMask = value; }
        }

        private int? _ReplacesCall;
        /// <summary>
        /// This and ReplacesLeg are set only when both prevCall and prevLeg parse as integers, so a
        /// LocalID can exist while these two stay null.
        /// </summary>
        [ProtoMember(20, IsRequired = false, Name = @"ReplacesCall", DataFormat = DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public int? ReplacesCall
        {
            get { return _ReplacesCall; }
            set { _ReplacesCall = value; }
        }

        private int? _ReplacesLeg;
        [ProtoMember(21, IsRequired = false, Name = @"ReplacesLeg", DataFormat = DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public int? ReplacesLeg
        {
            get { return _ReplacesLeg; }
            set { _ReplacesLeg = value; }
        }

        private string _OtherPartyDn;
        [ProtoMember(22, IsRequired = false, Name = @"OtherPartyDn", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string OtherPartyDn
        {
            get { return _OtherPartyDn; }
            set { _OtherPartyDn = value; }
        }

        private string _OwnerCallerId;
        [ProtoMember(23, IsRequired = false, Name = @"OwnerCallerId", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string OwnerCallerId
        {
            get { return _OwnerCallerId; }
            set { _OwnerCallerId = value; }
        }

        private bool? _SLABreach;
        [ProtoMember(24, IsRequired = false, Name = @"SLABreach", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public bool? SLABreach
        {
            get { return _SLABreach; }
            set { _SLABreach = value; }
        }

        private string _DeviceContact;
        [ProtoMember(25, IsRequired = false, Name = @"DeviceContact", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string DeviceContact
        {
            get { return _DeviceContact; }
            set { _DeviceContact = value; }
        }

        private bool? _Recording;
        [ProtoMember(26, IsRequired = false, Name = @"Recording", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public bool? Recording
        {
            get { return _Recording; }
            set { _Recording = value; }
        }

        private string _tag3cx;
        [ProtoMember(27, IsRequired = false, Name = @"tag3cx", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string tag3cx
        {
            get { return _tag3cx; }
            set { _tag3cx = value; }
        }

        private bool? _RecordingPaused;
        /// <summary>
        /// Like Recording and DeviceDirectControl, this is true only when its attribute is exactly
        /// "1". Any other text, or a missing attribute, gives false rather than null, so SyncProps2
        /// always has a value to compare for it.
        /// </summary>
        [ProtoMember(28, IsRequired = false, Name = @"RecordingPaused", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public bool? RecordingPaused
        {
            get { return _RecordingPaused; }
            set { _RecordingPaused = value; }
        }

        private bool? _DeviceDirectControl;
        [ProtoMember(29, IsRequired = false, Name = @"DeviceDirectControl", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public bool? DeviceDirectControl
        {
            get { return _DeviceDirectControl; }
            set { _DeviceDirectControl = value; }
        }

        private string _OtherPartyCompanyContactRefs;
        [ProtoMember(30, IsRequired = false, Name = @"OtherPartyCompanyContactRefs", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string OtherPartyCompanyContactRefs
        {
            get { return _OtherPartyCompanyContactRefs; }
            set { _OtherPartyCompanyContactRefs = value; }
        }

        private string _SIPDialogID;
        [ProtoMember(32, IsRequired = false, Name = @"SIPDialogID", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string SIPDialogID
        {
            get { return _SIPDialogID; }
            set { _SIPDialogID = value; }
        }

        private string _CrmContactUrl;
        /// <summary>
        /// Filled through GetCrmContactUrl, and only when the connection or its party connection is
        /// on an external line. Otherwise it stays null.
        /// </summary>
        [ProtoMember(33, IsRequired = false, Name = @"CrmContactUrl", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string CrmContactUrl
        {
            get { return _CrmContactUrl; }
            set { _CrmContactUrl = value; }
        }

        private int? _ConferenceStateID;
        /// <summary>
        /// No code in this class assigns the four conference properties directly. CompareAndUpdate
        /// and SyncProps2 carry them like any other field, and ToString prints each one only when
        /// it is set.
        /// </summary>
        [ProtoMember(34, IsRequired = false, Name = @"ConferenceStateID", DataFormat = DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public int? ConferenceStateID
        {
            get { return _ConferenceStateID; }
            set { _ConferenceStateID = value; }
        }
        private LocalConnectionConferenceType? _ConferenceType;
        [ProtoMember(35, IsRequired = false, Name = @"ConferenceType", DataFormat = DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public LocalConnectionConferenceType? ConferenceType
        {
            get { return _ConferenceType; }
            set { _ConferenceType = value; }
        }

        private string _ConferenceName;
        [ProtoMember(36, IsRequired = false, Name = @"ConferenceName", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string ConferenceName
        {
            get { return _ConferenceName; }
            set { _ConferenceName = value; }
        }

        private string _ConferenceOwner;
        [ProtoMember(37, IsRequired = false, Name = @"ConferenceOwner", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string ConferenceOwner
        {
            get { return _ConferenceOwner; }
            set { _ConferenceOwner = value; }
        }
        /// <summary>
        /// This is the protobuf-net extension store. Extensible.GetExtensionObject creates it on
        /// demand, so fields this class does not declare can be kept when a message is read and
        /// written again.
        /// </summary>
        private IExtension extensionObject;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }

        /// <summary>
        /// Resolves the CRM contact link for a connection. A cached lookup keyed by the number is
        /// preferred; otherwise the link comes from the "ContactUrl" property of the JSON in
        /// crmContact.
        /// </summary>
        private static string GetCrmContactUrl(string crmContact, string number)
        {
            // With no CRM attribute there is nothing to resolve, so the cache is not consulted
            // even when a number is given.
            if (string.IsNullOrEmpty(crmContact))
                return null;

            if (number != null)
            {
                // The cache returns a task. Its result is used only if the task has already
                // completed with a non-null value, so building a connection never waits on the
                // lookup.
                var task = ServerMessageProcessor.GetOrAddToCache(number, crmContact);
                if (task.IsCompleted && task.Result != null)
                    return task.Result.CrmContactData;
            }

            // This runs when there is no number, or when the cached lookup is still pending or
            // empty. A missing "ContactUrl" property gives null through the null-conditional
            // chain.
            return JObject.Parse(crmContact)?["ContactUrl"]?.ToString();
        }

        public LocalConnection()
        {
        }

        /// <summary>
        /// Fills a full-update instance for connection ac from the snapshot. If the snapshot is
        /// null or has no state for ac, it fills only what the ActiveConnection itself holds and
        /// returns early. It also warns when a ringing connection is computed as some other state.
        /// </summary>
        public LocalConnection(CallStateSnapshot theCall, ActiveConnection ac)
        {
            Action = ActionType.FullUpdate;

            // Now set the unique Id
            var prevCall = ac["prevCall"];
            // For example, prevCall "17" and prevLeg "3" give LocalID "17:3", ReplacesCall 17 and
            // ReplacesLeg 3. prevCall "0" with any prevLeg gives an empty LocalID and no replaced
            // call.
            var prevLeg = ac["prevLeg"];
            if (string.IsNullOrEmpty(prevCall) || prevCall == "0" || string.IsNullOrEmpty(prevLeg) || prevLeg == "0")
                LocalID = "";
            else
            {
                LocalID = $"{prevCall}:{prevLeg}";
                if (int.TryParse(prevCall, out int callId) && int.TryParse(prevLeg, out int legId))
                {
                    ReplacesCall = callId;
                    ReplacesLeg = legId;
                }
            }

            // A null snapshot also leads into the fallback branch, because the null-conditional
            // call yields null.
            var connectionState = theCall?.GetConnectionState(ac);
            if (connectionState == null)
            {
                // if it is null it indicates thats the connection is not valid anymore
                var ownerDn = ac.DN;

                // Without a snapshot state there is no connection id, so the ActiveConnection's
                // hash code is used to keep Id non-null. CompareAndUpdate refuses to work when Id
                // is null.
                Id = ac.GetHashCode();
                CallId = ac.CallID;
                LegId = ac.CallConnectionID;
                State = LocalConnectionState.UnknownState;
                OwnerType = CallStateSnapshot.TypeOfDN(ownerDn);
                OwnerDn = ownerDn?.Number;
                // On an external line the owner's caller id is the external party. For any other
                // DN it is the DN number, and it stays null when there is no DN.
                OwnerCallerId = ownerDn is ExternalLine ? ac.ExternalParty : ownerDn?.Number;
                OwnerDisplayName = CallStateSnapshot.GetCallerName(ac, ownerDn);
                // Zero grants no call capabilities while the state is unknown.
                CallCapabilitiesMask = 0;
                DeviceContact = ac["devcontact"];
                // Each flag is true only for the attribute value "1". A missing attribute gives
                // false.
                Recording = ac["recordstate"] == "1";
                tag3cx = ac["tag3cx"];
                RecordingPaused = ac["recordpaused"] == "1";
                DeviceDirectControl = ac["directcallctrl"] == "1";
                SIPDialogID = ac["sip_dialog_set_id"];
                // The connection's own CRM attribute is used when it sits on an external line;
                // otherwise the party connection's attribute is used if that party is external. No
                // number is passed here, so the JSON is always parsed directly.
                if (ownerDn is ExternalLine) // Sometimes we need external party lookup
                {
                    CrmContactUrl = GetCrmContactUrl(ac["public_crm_contact"], null);
                }
                else
                {
                    var pc = ac.GetPartyConnection();
                    if (pc?.DN is ExternalLine)
                        CrmContactUrl = GetCrmContactUrl(pc["public_crm_contact"], null);
                }
                // Keeps the ownerDn object reachable until this point, after all of the uses
                // above.
                GC.KeepAlive(ownerDn);
                // In this branch the originator, other-party, direction, time and conference
                // fields stay unset.
                return;
            }
            // Logs both the ActiveConnection dump and the whole snapshot, so the mismatch between
            // the connection status and the computed state can be traced from the log.
            if (ac.Status == ConnectionStatus.Ringing && connectionState.State != LocalConnectionState.Ringing)
            {
                var ac1 = $"@AC.{ac.ID}\n{ac}\n\n";
                var call = $"@CallSnapshot:\n {theCall}";
                Log.LogWarning("Ringing ActiveConnection is calculated as {State}. explanantion: {AC}{Call}", connectionState.State, ac1, call);
            }

            Id = connectionState.Id;
            CallId = connectionState.CallId;
            LegId = connectionState.LegId;
            // A null state becomes the enum's zero member here rather than staying null.
            State = connectionState.State.GetValueOrDefault();
            OriginatorType = connectionState.OriginatorType;
            OriginatorDn = connectionState.OriginatorDn;
            OriginatorName = connectionState.OriginatorName;
            OtherPartyType = connectionState.OtherPartyType;
            OtherPartyDn = connectionState.OtherPartyDn;
            OtherPartyCallerId = connectionState.OtherPartyCallerId;
            OtherPartyDisplayName = connectionState.OtherPartyDisplayName;
            // For a call whose other party is a conference, the conference state id is read from
            // the conference-place party's "public_conferencestate_id" attribute. Every other call
            // passes 0.
            if (connectionState.OtherPartyType == DnType.Conference)
            {
                // GetDisposer narrows the other parties to conference places. The using
                // declarations dispose both results when this block ends.
                using var conference = ac.OtherCallParties.GetDisposer(x => x.DN is ConferencePlaceExtension);
                // SingleOrDefault expects at most one conference-place party. If none is found, or
                // the attribute does not parse as an integer, no conference attributes are filled.
                using var other = conference.SingleOrDefault(x => x.DN is ConferencePlaceExtension);
                if (other != null && int.TryParse(other["public_conferencestate_id"], out var conferencestate))
                {
                    MyPhoneServer.Common.ClientManager.allConferences.FillLocalConnectionArttributes(this, conferencestate);
                }
            }
            else
            {
                MyPhoneServer.Common.ClientManager.allConferences.FillLocalConnectionArttributes(this, 0);
            }
            OtherPartyCompanyContactRefs = connectionState.OtherPartyCompanyContactRefs;

            // On a fresh instance IsIncoming is still null at this point, so the snapshot's value
            // is always taken.
            if (IsIncoming == null)
                IsIncoming = connectionState.IsIncoming;
            if (StartedAt == null && connectionState.StartedAt != null)
                StartedAt = (DateTime)connectionState.StartedAt;
            if (AnsweredAt == null && connectionState.AnsweredAt != null)
                AnsweredAt = (DateTime)connectionState.AnsweredAt;
            OwnerType = connectionState.OwnerType;
            OwnerDn = connectionState.OwnerDn;
            OwnerCallerId = connectionState.OwnerCallerId;
            OwnerDisplayName = connectionState.OwnerDisplayName;
            // The CanChangeRecording bit is added when the owner DN is the connection's own DN
            // number, or when the connection's DN is an Extension that CallMonitor.CanMonitorUser
            // accepts.
            CallCapabilitiesMask = connectionState.Capabilities;
            if (OwnerDn == ac.DN.Number || ((ac.DN is Extension e) && CallMonitor.CanMonitorUser(e, ac.DN)))
                CallCapabilitiesMask |= (int)maskValues.CanChangeRecording;
            SLABreach = connectionState.SLABreach;
            DeviceContact = connectionState.OwnerDeviceContact;
            Recording = connectionState.Recording;
            tag3cx = ac["tag3cx"];
            RecordingPaused = ac["recordpaused"] == "1";
            DeviceDirectControl = ac["directcallctrl"] == "1";
            SIPDialogID = ac["sip_dialog_set_id"];
            // The same CRM choice as in the fallback branch is made here.
            if (ac.DN is ExternalLine) // Sometimes we need external party lookup
            {
                CrmContactUrl = GetCrmContactUrl(ac["public_crm_contact"], null);
            }
            else
            {
                var pc = ac.GetPartyConnection();
                if (pc?.DN is ExternalLine)
                    CrmContactUrl = GetCrmContactUrl(pc["public_crm_contact"], OtherPartyCallerId);
            }

        }

        /// <summary>
        /// Call this on the freshly built instance and pass the full state last sent to clients.
        /// That object is updated in place, and the return value is the delta to send, or null when
        /// nothing needs sending.
        /// </summary>
        public LocalConnection CompareAndUpdate(LocalConnection fullUpdate)
        {
            // Once the client has seen a state, an instance whose state is missing or UnknownState
            // is dropped instead of sent. An instance without an Id is always dropped.
            if ((fullUpdate.State != null && (State == null || State.Value == LocalConnectionState.UnknownState)) ||
                Id == null)
                return null; // Filter if not all required attributes are set


            // Action is left null, so SyncProps2 skips its action branch and any delta keeps the
            // Updated action.
            LocalConnection newState = new LocalConnection()
            {
                CallId = CallId,
                LegId = LegId,
                State = State
            };
            // The originator fields are copied only while the full state has no OriginatorType
            // yet. After they have been sent once, later values for them are ignored.
            if (fullUpdate.OriginatorType == null)
            {
                newState.OriginatorType = OriginatorType;
                newState.OriginatorDn = OriginatorDn;
                newState.OriginatorName = OriginatorName;
            }

            newState.OtherPartyType = OtherPartyType;
            newState.OtherPartyDn = OtherPartyDn;
            newState.OtherPartyCallerId = OtherPartyCallerId;
            newState.OtherPartyDisplayName = OtherPartyDisplayName;
            newState.OtherPartyCompanyContactRefs = OtherPartyCompanyContactRefs;

            // Direction is likewise taken only while the full state has none, so the first known
            // value sticks.
            if (fullUpdate.IsIncoming == null)
                newState.IsIncoming = IsIncoming;
            if (fullUpdate.StartedAt == null)
                newState.StartedAt = StartedAt;
            if (fullUpdate.AnsweredAt == null)
                newState.AnsweredAt = AnsweredAt;
            newState.OwnerType = OwnerType;
            newState.OwnerDn = OwnerDn;
            newState.OwnerCallerId = OwnerCallerId;
            newState.OwnerDisplayName = OwnerDisplayName;
            newState.CallCapabilitiesMask = CallCapabilitiesMask;
            // LocalID is carried over only while the full state has none. That means the
            // replaced-call link from the first update with a non-empty LocalID is kept.
            if (String.IsNullOrEmpty(fullUpdate.LocalID))
                newState.LocalID = LocalID;
            newState.ReplacesCall = ReplacesCall;
            newState.ReplacesLeg = ReplacesLeg;
            newState.SLABreach = SLABreach;
            newState.DeviceContact = DeviceContact;
            newState.Recording = Recording;
            newState.tag3cx = tag3cx;
            newState.RecordingPaused = RecordingPaused;
            newState.DeviceDirectControl = DeviceDirectControl;
            newState.SIPDialogID = SIPDialogID;
            newState.CrmContactUrl = CrmContactUrl;
            newState.ConferenceStateID = ConferenceStateID;
            newState.ConferenceType = ConferenceType;
            newState.ConferenceOwner = ConferenceOwner;
            newState.ConferenceName = ConferenceName;
            // Id.Value is safe to read here because the filter above returned when Id was null.
            return SyncProps2(fullUpdate, newState, Id.Value);
        }

        /// <summary>
        /// Merges val into fullUpdate field by field. A field is copied only when val's value is
        /// non-null and differs from fullUpdate's. Each changed value goes both into fullUpdate and
        /// into a lazily created delta carrying Id and Action Updated. A null in val never clears a
        /// field. For example, full state Ringing and val Connected make fullUpdate Connected and
        /// return a delta with only Id, Action and State set.
        /// </summary>
        internal static LocalConnection SyncProps2(LocalConnection fullUpdate, LocalConnection val, int id)
        {
            // The running full state is re-marked as a full update on every call, so whoever
            // serializes it next sends it as a complete message.
            fullUpdate.Action = ActionType.FullUpdate;
            // The delta is created only when the first difference is found. That lets
            // IsValueCreated tell at the end whether anything changed.
            var newVal = new Lazy<LocalConnection>(() => new LocalConnection
            {
                Action = ActionType.Updated,
                Id = id
            });

            // A non-null action in val that differs from FullUpdate is copied to both objects, and
            // the full state also takes the given id. CompareAndUpdate leaves Action null, so that
            // path never runs this branch.
            if (val.Action != null)
            {
                if (val.Action != fullUpdate.Action)
                {
                    newVal.Value.Action = val.Action;
                    fullUpdate.Action = val.Action;
                    fullUpdate.Id = id;
                }
            }

            // For nullable values the lifted != operator treats null and a value as different. A
            // full state that has never held CallId therefore takes the first non-null one.
            if (val.CallId != null)
            {
                if (val.CallId != fullUpdate.CallId) { fullUpdate.CallId = newVal.Value.CallId = val.CallId; }
            }

            if (val.LegId != null)
            {
                if (val.LegId != fullUpdate.LegId) { fullUpdate.LegId = newVal.Value.LegId = val.LegId; }
            }

            if (val.State != null)
            {
                if (val.State != fullUpdate.State) { fullUpdate.State = newVal.Value.State = val.State; }
            }

            if (val.OriginatorType != null)
            {
                if (val.OriginatorType != fullUpdate.OriginatorType) { fullUpdate.OriginatorType = newVal.Value.OriginatorType = val.OriginatorType; }
            }

            // Strings are compared with Equals on val's value, which is known to be non-null here.
            // An empty string is a real value and overwrites a null in the full state.
            if (val.OriginatorDn != null && !val.OriginatorDn.Equals(fullUpdate.OriginatorDn))
                fullUpdate.OriginatorDn = newVal.Value.OriginatorDn = val.OriginatorDn;

            if (val.OriginatorName != null && !val.OriginatorName.Equals(fullUpdate.OriginatorName))
                fullUpdate.OriginatorName = newVal.Value.OriginatorName = val.OriginatorName;

            if (val.OtherPartyType != null)
            {
                if (val.OtherPartyType != fullUpdate.OtherPartyType) { fullUpdate.OtherPartyType = newVal.Value.OtherPartyType = val.OtherPartyType; }
            }

            if (val.OtherPartyDisplayName != null && !val.OtherPartyDisplayName.Equals(fullUpdate.OtherPartyDisplayName))
                fullUpdate.OtherPartyDisplayName = newVal.Value.OtherPartyDisplayName = val.OtherPartyDisplayName;

            if (val.OtherPartyCallerId != null && !val.OtherPartyCallerId.Equals(fullUpdate.OtherPartyCallerId))
                fullUpdate.OtherPartyCallerId = newVal.Value.OtherPartyCallerId = val.OtherPartyCallerId;

            if (val.IsIncoming != null)
            {
                if (val.IsIncoming != fullUpdate.IsIncoming) { fullUpdate.IsIncoming = newVal.Value.IsIncoming = val.IsIncoming; }
            }

            if (val.StartedAt != null && !val.StartedAt.Equals(fullUpdate.StartedAt))
                fullUpdate.StartedAt = newVal.Value.StartedAt = val.StartedAt;

            if (val.AnsweredAt != null && !val.AnsweredAt.Equals(fullUpdate.AnsweredAt))
                fullUpdate.AnsweredAt = newVal.Value.AnsweredAt = val.AnsweredAt;

            if (val.OwnerType != null)
            {
                if (val.OwnerType != fullUpdate.OwnerType) { fullUpdate.OwnerType = newVal.Value.OwnerType = val.OwnerType; }
            }

            if (val.OwnerDn != null && !val.OwnerDn.Equals(fullUpdate.OwnerDn))
                fullUpdate.OwnerDn = newVal.Value.OwnerDn = val.OwnerDn;

            if (val.OwnerDisplayName != null && !val.OwnerDisplayName.Equals(fullUpdate.OwnerDisplayName))
                fullUpdate.OwnerDisplayName = newVal.Value.OwnerDisplayName = val.OwnerDisplayName;

            // The constructor's empty LocalID counts as a value here, so it replaces a null
            // LocalID in the full state.
            if (val.LocalID != null && !val.LocalID.Equals(fullUpdate.LocalID))
                fullUpdate.LocalID = newVal.Value.LocalID = val.LocalID;

            if (val.CallCapabilitiesMask != null)
            {
                if (val.CallCapabilitiesMask != fullUpdate.CallCapabilitiesMask) { fullUpdate.CallCapabilitiesMask = newVal.Value.CallCapabilitiesMask = val.CallCapabilitiesMask; }
            }

            if (val.ReplacesCall != null)
            {
                if (val.ReplacesCall != fullUpdate.ReplacesCall) { fullUpdate.ReplacesCall = newVal.Value.ReplacesCall = val.ReplacesCall; }
            }

            if (val.ReplacesLeg != null)
            {
                if (val.ReplacesLeg != fullUpdate.ReplacesLeg) { fullUpdate.ReplacesLeg = newVal.Value.ReplacesLeg = val.ReplacesLeg; }
            }

            if (val.OtherPartyDn != null && !val.OtherPartyDn.Equals(fullUpdate.OtherPartyDn))
                fullUpdate.OtherPartyDn = newVal.Value.OtherPartyDn = val.OtherPartyDn;

            if (val.OwnerCallerId != null && !val.OwnerCallerId.Equals(fullUpdate.OwnerCallerId))
                fullUpdate.OwnerCallerId = newVal.Value.OwnerCallerId = val.OwnerCallerId;

            if (val.OtherPartyCompanyContactRefs != null &&
                !val.OtherPartyCompanyContactRefs.Equals(fullUpdate.OtherPartyCompanyContactRefs))
                fullUpdate.OtherPartyCompanyContactRefs = newVal.Value.OtherPartyCompanyContactRefs = val.OtherPartyCompanyContactRefs;

            if (val.SLABreach != null)
            {
                if (val.SLABreach != fullUpdate.SLABreach) { fullUpdate.SLABreach = newVal.Value.SLABreach = val.SLABreach; }
            }

            if (val.DeviceContact != null && !val.DeviceContact.Equals(fullUpdate.DeviceContact))
                fullUpdate.DeviceContact = newVal.Value.DeviceContact = val.DeviceContact;

            if (val.Recording != null)
            {
                if (val.Recording != fullUpdate.Recording) { fullUpdate.Recording = newVal.Value.Recording = val.Recording; }
            }

            if (val.tag3cx != null && !val.tag3cx.Equals(fullUpdate.tag3cx))
                fullUpdate.tag3cx = newVal.Value.tag3cx = val.tag3cx;

            if (val.RecordingPaused != null)
            {
                if (val.RecordingPaused != fullUpdate.RecordingPaused) { fullUpdate.RecordingPaused = newVal.Value.RecordingPaused = val.RecordingPaused; }
            }

            if (val.DeviceDirectControl != null)
            {
                if (val.DeviceDirectControl != fullUpdate.DeviceDirectControl) { fullUpdate.DeviceDirectControl = newVal.Value.DeviceDirectControl = val.DeviceDirectControl; }
            }

            if (val.SIPDialogID != null && !val.SIPDialogID.Equals(fullUpdate.SIPDialogID))
                fullUpdate.SIPDialogID = newVal.Value.SIPDialogID = val.SIPDialogID;

            if (val.CrmContactUrl != null && !val.CrmContactUrl.Equals(fullUpdate.CrmContactUrl))
                fullUpdate.CrmContactUrl = newVal.Value.CrmContactUrl = val.CrmContactUrl;

            if (val.ConferenceStateID != null)
            {
                if (val.ConferenceStateID != fullUpdate.ConferenceStateID) { fullUpdate.ConferenceStateID = newVal.Value.ConferenceStateID = val.ConferenceStateID; }
            }

            if (val.ConferenceType != null)
            {
                if (val.ConferenceType != fullUpdate.ConferenceType) { fullUpdate.ConferenceType = newVal.Value.ConferenceType = val.ConferenceType; }
            }

            if (val.ConferenceName != null && !val.ConferenceName.Equals(fullUpdate.ConferenceName))
                fullUpdate.ConferenceName = newVal.Value.ConferenceName = val.ConferenceName;

            if (val.ConferenceOwner != null && !val.ConferenceOwner.Equals(fullUpdate.ConferenceOwner))
                fullUpdate.ConferenceOwner = newVal.Value.ConferenceOwner = val.ConferenceOwner;

            // Nothing differed, so no delta exists and the caller has nothing to send.
            if (!newVal.IsValueCreated)
                return null;

            return newVal.Value;
        }

        /// <summary>
        /// Produces a multi-line debug summary that prints only the groups holding at least one
        /// value, with "???" standing for missing names and numbers.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"AC.{Id} - {Action}");
            // This text is written with Append, so the direction word or the bare line break below
            // finishes the same line.
            if (CallId != null || LegId != null || State != null)
                sb.Append($"Call state: {CallId}.{LegId} {State}");
            // Without a direction only the line break is written, so the next section always
            // starts on a new line.
            if (IsIncoming != null)
                sb.AppendLine($"{(IsIncoming.Value ? "Incoming" : "Outgoing")}");
            else
                sb.AppendLine();
            if (OriginatorType != null || OriginatorDn != null || OriginatorName != null)
                sb.AppendLine($"\tOriginator - {OriginatorType} - {OriginatorDn ?? "???"} - {OriginatorName ?? "???"}");
            if (OtherPartyType != null || OtherPartyCallerId != null || OtherPartyDisplayName != null || OtherPartyDn != null)
                sb.AppendLine($"\tOtherPArty - {OtherPartyType} - {OtherPartyCallerId ?? "???"} - {OtherPartyDisplayName ?? "???"} - {OtherPartyDn ?? "???"}");
            // This prints both times using DateTime's default formatting.
            if (StartedAt != default || AnsweredAt != default)
                sb.AppendLine($"\tStarted {StartedAt} - Connected {AnsweredAt}");
            if (OwnerType != null || OwnerDisplayName != null || OwnerCallerId != null || OwnerDn != null)
                sb.AppendLine($"\tOwner: {OwnerType} '{OwnerDisplayName ?? "???"}' {OwnerCallerId ?? "???"} [{OwnerDn ?? "???"}]");
            if (!string.IsNullOrEmpty(LocalID))
                sb.AppendLine($"\tLocalID: {LocalID}");
            if (ReplacesCall != null || ReplacesLeg != null)
                sb.AppendLine($"\tReplaces: call={ReplacesCall}, leg={ReplacesLeg}");
            // The mask is printed as a decimal number, not as separate flag names.
            if (CallCapabilitiesMask != null)
                sb.AppendLine($"\tCapabilities: {CallCapabilitiesMask}");
            if (!string.IsNullOrEmpty(OtherPartyCompanyContactRefs))
                sb.AppendLine($"\tOtherPartyCompanyContactRefs: {OtherPartyCompanyContactRefs}");
            if (ConferenceStateID != null)
                sb.AppendLine($"\tConferenceStateID: {ConferenceStateID}");
            if (ConferenceType != null)
                sb.AppendLine($"\tConferenceType: {ConferenceType}");
            if (!string.IsNullOrEmpty(ConferenceOwner))
                sb.AppendLine($"\tConferenceOwner: {ConferenceOwner}");
            if (!string.IsNullOrEmpty(ConferenceName))
                sb.AppendLine($"\tConferenceName: {ConferenceName}");

            // The result always ends with a line break.
            return sb.ToString();
        }

        /// <summary>
        /// Copies the listed properties into a new instance. Strings, DateTime and nullable values
        /// cannot be changed in place, so edits to the copy do not show up in the original.
        /// </summary>
        public LocalConnection Clone()
        {
            return new LocalConnection
            {
                Action = this.Action,
                AnsweredAt = this.AnsweredAt,
                CallCapabilitiesMask = this.CallCapabilitiesMask,
                CallId = this.CallId,
                Id = this.Id,
                IsIncoming = this.IsIncoming,
                LegId = this.LegId,
                LocalID = this.LocalID,
                OriginatorDn = this.OriginatorDn,
                OriginatorName = this.OriginatorName,
                OriginatorType = this.OriginatorType,
                OtherPartyCallerId = this.OtherPartyCallerId,
                OtherPartyDisplayName = this.OtherPartyDisplayName,
                OtherPartyDn = this.OtherPartyDn,
                OtherPartyType = this.OtherPartyType,
                OwnerCallerId = this.OwnerCallerId,
                OwnerDisplayName = this.OwnerDisplayName,
                OwnerDn = this.OwnerDn,
                OwnerType = this.OwnerType,
                ReplacesCall = this.ReplacesCall,
                ReplacesLeg = this.ReplacesLeg,
                SLABreach = this.SLABreach,
                StartedAt = this.StartedAt,
                State = this.State,
                DeviceContact = this.DeviceContact,
                Recording = this.Recording,
                tag3cx = this.tag3cx,
                RecordingPaused = this.RecordingPaused,
                DeviceDirectControl = this.DeviceDirectControl,
                SIPDialogID = this.SIPDialogID,
                CrmContactUrl = this.CrmContactUrl,
                OtherPartyCompanyContactRefs = this.OtherPartyCompanyContactRefs,
                ConferenceStateID = this.ConferenceStateID,
                ConferenceType = this.ConferenceType,
                ConferenceName = this.ConferenceName,
                ConferenceOwner = this.ConferenceOwner,
            };
        }
    }
}
