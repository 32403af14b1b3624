/*
 * Defines the LocalConnection message as a protobuf-net contract. Each property wraps a private
 * backing field and carries a fixed tag number, so the serializer reads and writes the properties
 * and skips the methods. Nullable members let a value that was never sent differ from zero or
 * false, and DefaultValue(null) keeps unset members out of the encoded message. ToString builds a
 * multi-line text summary from whichever members are set, and Clone makes a member-by-member copy.
 * Fields the contract does not declare are kept in the extension object, so they survive being
 * read and written again.
 */
using ProtoBuf;
using System;
using System.ComponentModel;
using System.Text;

namespace MyPhone.Notifications {
	/// <summary>
	/// The wire format carries only the tag numbers, not the names. Renaming a property keeps old
	/// messages readable, but changing or reusing a tag number does not.
	/// </summary>
	[ProtoContract(Name = @"LocalConnection")]
	public class LocalConnection : IExtensible {

		/// <summary>
		/// Builds the summary line by line. It starts with a header for Id and Action, then adds
		/// one tab-indented line per group of related members, written only when at least one
		/// member of that group is set. Inside a printed group, null strings appear as ??? while a
		/// null enum or number interpolates as empty text.
		/// </summary>
		public override string ToString () {
			StringBuilder result = new StringBuilder ();
			// Always written, even when Id and Action are null, so the result is never empty. For
			// example, Id 7 with a null Action gives "AC.7 - " and nothing after the dash.
			result.AppendLine ($"AC.{Id} - {Action}");
			// Append rather than AppendLine leaves the line open, so the direction text from the
			// next step lands on the same line. For CallId 5 and LegId 2, the line starts with
			// "Call state: 5.2" followed by the state name.
			if (CallId.HasValue || LegId.HasValue || State.HasValue)
				result.Append ($"Call state: {CallId}.{LegId} {State}");
			// Closes the line opened above. When IsIncoming is null, the bare AppendLine still
			// ends it, which yields an empty line if no call state was printed either.
			if (IsIncoming.HasValue)
				result.AppendLine ($"{(IsIncoming.Value ? "Incoming" : "Outgoing")}");
			else
				result.AppendLine ();
			// Printed when any originator member is set. A missing DN or name shows as ???, and a
			// missing type shows as empty text.
			if (OriginatorType != null || OriginatorDn != null || OriginatorName != null) 
				result.AppendLine ($"\tOriginator - {OriginatorType} - {OriginatorDn ?? "???"} - {OriginatorName ?? "???"}");
			// The group also checks OtherPartyDn, so a DN alone is enough to print this line with
			// the other three parts as placeholders.
			if (OtherPartyType != null || OtherPartyCallerId != null || OtherPartyDisplayName != null || OtherPartyDn != null) 
				result.AppendLine ($"\tOtherPArty - {OtherPartyType} - {OtherPartyCallerId ?? "???"} - {OtherPartyDisplayName ?? "???"} - {OtherPartyDn ?? "???"}");
			if (StartedAt != default(DateTime) || AnsweredAt != default(DateTime)) 
				result.AppendLine ($"\tStarted {StartedAt} - Connected {AnsweredAt}");
			// The owner line wraps the display name in quotes and the DN in brackets. For example,
			// an owner with only OwnerDn "100" set prints as: Owner:  '???' ??? [100].
			if (OwnerType != null || OwnerDisplayName != null || OwnerCallerId != null || OwnerDn != null)
				result.AppendLine ($"\tOwner: {OwnerType} '{OwnerDisplayName ?? "???"}' {OwnerCallerId ?? "???"} [{OwnerDn ?? "???"}]");
			// IsNullOrEmpty here and below skips empty strings as well as nulls. The grouped lines
			// above differ: there an empty string prints as blank text rather than ???.
			if (!string.IsNullOrEmpty (LocalID))
				result.AppendLine ($"\tLocalID: {LocalID}");
			// Either half of the replaced call and leg pair is enough to print the line; the
			// missing half prints as empty.
			if (ReplacesCall.HasValue || ReplacesLeg.HasValue)
				result.AppendLine ($"\tReplaces: call={ReplacesCall}, leg={ReplacesLeg}");
			// The mask prints as a plain decimal integer, not as named flags.
			if (CallCapabilitiesMask.HasValue)
				result.AppendLine ($"\tCapabilities: {CallCapabilitiesMask}");
			if (!string.IsNullOrEmpty (OtherPartyCompanyContactRefs))
				result.AppendLine ($"\tOtherPartyCompanyContactRefs: {OtherPartyCompanyContactRefs}");
			if (ConferenceStateID.HasValue)
				result.AppendLine ($"\tConferenceStateID: {ConferenceStateID}");
			if (ConferenceType.HasValue)
				result.AppendLine ($"\tConferenceType: {ConferenceType}");
			if (!string.IsNullOrEmpty (ConferenceOwner))
				result.AppendLine ($"\tConferenceOwner: {ConferenceOwner}");
			if (!string.IsNullOrEmpty (ConferenceName))
				result.AppendLine ($"\tConferenceName: {ConferenceName}");
			return result.ToString ();
		}

		/// <summary>
		/// Copies members one by one into a new instance. Every copied value is a value type, a
		/// nullable or a string, so the copy shares no mutable state with the original. Only
		/// members named in this initializer are carried over, and the extension object holding
		/// unknown fields is not, so a new member must be added here to appear in copies.
		/// </summary>
		public LocalConnection Clone () {
			return new LocalConnection () {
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
                Recording =  this.Recording,
                tag3cx = this.tag3cx,
                RecordingPaused = this.RecordingPaused,
                DeviceDirectControl  = this.DeviceDirectControl,
                SIPDialogID = this.SIPDialogID,
                CrmContactUrl = this.CrmContactUrl,
                OtherPartyCompanyContactRefs = this.OtherPartyCompanyContactRefs,
                ConferenceStateID = this.ConferenceStateID,
                ConferenceType = this.ConferenceType,
                ConferenceName = this.ConferenceName,
                ConferenceOwner = this.ConferenceOwner
			};
		}

		/// <summary>
		/// Backing fields for the properties below; a null in a nullable field means the member was
		/// absent from the message.
		/// </summary>
		private ActionType? _Action;
		private int? _Id;
		private int? _CallId;
		private int? _LegId;
		private LocalConnectionState? _State;
		private DnType? _OriginatorType;
		private string _OriginatorDn;
		private string _OriginatorName;
		private DnType? _OtherPartyType;
		private string _OtherPartyDisplayName;
		private string _OtherPartyCallerId;
		private bool? _IsIncoming;
		private DateTime _StartedAt;
		private DateTime _AnsweredAt;
		private DnType? _OwnerType;
		private string _OwnerDn;
		private string _OwnerDisplayName;
		private string _LocalID;
		private int? _CallCapabilitiesMask;
		private int? _ReplacesCall;
		private int? _ReplacesLeg;
		private string _OtherPartyDn;
		private string _OwnerCallerId;
        private bool? _SLABreach;
        private string _DeviceContact;
        private bool? _Recording;
        private string _tag3cx;
        private bool? _RecordingPaused;
        private bool? _DeviceDirectControl;
        private string _OtherPartyCompanyContactRefs;
		private string _SIPDialogID;        
        private string _CrmContactUrl;
        private int? _ConferenceStateID;
        private LocalConnectionConferenceType? _ConferenceType;
        private string _ConferenceName;
        private string _ConferenceOwner;
    
        /// <summary>
        /// Holds fields read from a message that this class declares no property for. It stays null
        /// until protobuf-net asks for it through GetExtensionObject with createIfMissing set to
        /// true.
        /// </summary>
        private IExtension extensionObject;
    
		/// <summary>
		/// Tags 1 and 2 are the only members marked IsRequired; every later member is optional and
		/// declares DefaultValue(null).
		/// </summary>
		[ProtoMember(1, IsRequired = true, Name = @"Action", DataFormat = DataFormat.ZigZag)]
		public ActionType? Action {
			get {
				return this._Action;
			}
			set {
				this._Action = value;
			}
		}
		
		[ProtoMember(2, IsRequired = true, Name = @"Id", DataFormat = DataFormat.ZigZag)]
		public int? Id {
			get {
				return this._Id;
			}
			set {
				this._Id = value;
			}
		}
		
		/// <summary>
		/// ZigZag maps signed values to small unsigned varints: 0 to 0, -1 to 1, 1 to 2, -2 to 3.
		/// This keeps small negative numbers at one byte instead of the ten a plain varint needs.
		/// </summary>
		[ProtoMember(3, IsRequired = false, Name = @"CallId", DataFormat = DataFormat.ZigZag)]
		[DefaultValue(null)]
		public int? CallId {
			get {
				return this._CallId;
			}
			set {
				this._CallId = value;
			}
		}
		
		/// <summary>
		/// Read together with CallId; ToString prints the pair as CallId.LegId.
		/// </summary>
		[ProtoMember(4, IsRequired = false, Name = @"LegId", DataFormat = DataFormat.ZigZag)]
		[DefaultValue(null)]
		public int? LegId {
			get {
				return this._LegId;
			}
			set {
				this._LegId = value;
			}
		}
		
		[ProtoMember(5, IsRequired = false, Name = @"State", DataFormat = DataFormat.ZigZag)]
		[DefaultValue(null)]
		public LocalConnectionState? State {
			get {
				return this._State;
			}
			set {
				this._State = value;
			}
		}
		
		[ProtoMember(6, IsRequired = false, Name = @"OriginatorType", DataFormat = DataFormat.ZigZag)]
		[DefaultValue(null)]
		public DnType? OriginatorType {
			get {
				return this._OriginatorType;
			}
			set {
				this._OriginatorType = value;
			}
		}
		
		/// <summary>
		/// Strings are written as length-prefixed UTF-8, and a null string is not written at all.
		/// </summary>
		[ProtoMember(7, IsRequired = false, Name = @"OriginatorDn", DataFormat = DataFormat.Default)]
		[DefaultValue(null)]
		public string OriginatorDn {
			get {
				return this._OriginatorDn;
			}
			set {
				this._OriginatorDn = value;
			}
		}
		
		[ProtoMember(8, IsRequired = false, Name = @"OriginatorName", DataFormat = DataFormat.Default)]
		[DefaultValue(null)]
		public string OriginatorName {
			get {
				return this._OriginatorName;
			}
			set {
				this._OriginatorName = value;
			}
		}
		
		[ProtoMember(9, IsRequired = false, Name = @"OtherPartyType", DataFormat = DataFormat.ZigZag)]
		[DefaultValue(null)]
		public DnType? OtherPartyType {
			get {
				return this._OtherPartyType;
			}
			set {
				this._OtherPartyType = value;
			}
		}
		
		[ProtoMember(10, IsRequired = false, Name = @"OtherPartyDisplayName", DataFormat = DataFormat.Default)]
		[DefaultValue(null)]
		public string OtherPartyDisplayName {
			get {
				return this._OtherPartyDisplayName;
			}
			set {
				this._OtherPartyDisplayName = value;
			}
		}
		
		[ProtoMember(11, IsRequired = false, Name = @"OtherPartyCallerId", DataFormat = DataFormat.Default)]
		[DefaultValue(null)]
		public string OtherPartyCallerId {
			get {
				return this._OtherPartyCallerId;
			}
			set {
				this._OtherPartyCallerId = value;
			}
		}
		
		/// <summary>
		/// A bool goes on the wire as a varint 0 or 1. A null here means no direction was sent, and
		/// ToString then prints no direction.
		/// </summary>
		[ProtoMember(12, IsRequired = false, Name = @"IsIncoming", DataFormat = DataFormat.Default)]
		[DefaultValue(null)]
		public bool? IsIncoming {
			get {
				return this._IsIncoming;
			}
			set {
				this._IsIncoming = value;
			}
		}
		
		/// <summary>
		/// Unlike most members, this is a non-nullable DateTime, so an unset value reads as
		/// default(DateTime) rather than null.
		/// </summary>
		[ProtoMember(13, IsRequired = false, Name = @"StartedAt", DataFormat = DataFormat.Default)]
		[DefaultValue(null)]
		public DateTime StartedAt {
			get {
				return this._StartedAt;
			}
			set {
				this._StartedAt = value;
			}
		}
		
		[ProtoMember(14, IsRequired = false, Name = @"AnsweredAt", DataFormat = DataFormat.Default)]
		[DefaultValue(null)]
		public DateTime AnsweredAt {
			get {
				return this._AnsweredAt;
			}
			set {
				this._AnsweredAt = value;
			}
		}
		
		[ProtoMember(15, IsRequired = false, Name = @"OwnerType", DataFormat = DataFormat.ZigZag)]
		[DefaultValue(null)]
		public DnType? OwnerType {
			get {
				return this._OwnerType;
			}
			set {
				this._OwnerType = value;
			}
		}
		
		[ProtoMember(16, IsRequired = false, Name = @"OwnerDn", DataFormat = DataFormat.Default)]
		[DefaultValue(null)]
		public string OwnerDn {
			get {
				return this._OwnerDn;
			}
			set {
				this._OwnerDn = value;
			}
		}
		
		[ProtoMember(17, IsRequired = false, Name = @"OwnerDisplayName", DataFormat = DataFormat.Default)]
		[DefaultValue(null)]
		public string OwnerDisplayName {
			get {
				return this._OwnerDisplayName;
			}
			set {
				this._OwnerDisplayName = value;
			}
		}
		
		[ProtoMember(18, IsRequired = false, Name = @"LocalID", DataFormat = DataFormat.Default)]
		[DefaultValue(null)]
		public string LocalID {
			get {
				return this._LocalID;
			}
			set {
				this._LocalID = value;
			}
		}
		
		/// <summary>
		/// Stored and sent as a single integer.
		/// </summary>
		[ProtoMember(19, IsRequired = false, Name = @"CallCapabilitiesMask", DataFormat = DataFormat.ZigZag)]
		[DefaultValue(null)]
		public int? CallCapabilitiesMask {
			get {
				return this._CallCapabilitiesMask;
			}
			set {
				this._CallCapabilitiesMask = value;
			}
		}
		
		/// <summary>
		/// ReplacesCall and ReplacesLeg form a call and leg pair in the same shape as CallId and
		/// LegId.
		/// </summary>
		[ProtoMember(20, IsRequired = false, Name = @"ReplacesCall", DataFormat = DataFormat.ZigZag)]
		[DefaultValue(null)]
		public int? ReplacesCall {
			get {
				return this._ReplacesCall;
			}
			set {
				this._ReplacesCall = value;
			}
		}
		
		[ProtoMember(21, IsRequired = false, Name = @"ReplacesLeg", DataFormat = DataFormat.ZigZag)]
		[DefaultValue(null)]
		public int? ReplacesLeg {
			get {
				return this._ReplacesLeg;
			}
			set {
				this._ReplacesLeg = value;
			}
		}
		
		[ProtoMember(22, IsRequired = false, Name = @"OtherPartyDn", DataFormat = DataFormat.Default)]
		[DefaultValue(null)]
		public string OtherPartyDn {
			get {
				return this._OtherPartyDn;
			}
			set {
				this._OtherPartyDn = value;
			}
		}
		
		[ProtoMember(23, IsRequired = false, Name = @"OwnerCallerId", DataFormat = DataFormat.Default)]
		[DefaultValue(null)]
		public string OwnerCallerId {
			get {
				return this._OwnerCallerId;
			}
			set {
				this._OwnerCallerId = value;
			}
		}


        /// <summary>
        /// Optional flag. Like the members from here to tag 33, it is copied by Clone but not shown
        /// by ToString.
        /// </summary>
        [ProtoMember(24, IsRequired = false, Name = @"SLABreach", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public bool? SLABreach
        {
            get
            {
                return this._SLABreach;
            }
            set
            {
                this._SLABreach = value;
            }
        }


        [ProtoMember(25, IsRequired = false, Name = @"DeviceContact", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string DeviceContact
        {
            get
            {
                return this._DeviceContact;
            }
            set
            {
                this._DeviceContact = value;
            }
        }

        [ProtoMember(26, IsRequired = false, Name = @"Recording", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public bool? Recording
        {
            get
            {
                return this._Recording;
            }
            set
            {
                this._Recording = value;
            }
        }

        /// <summary>
        /// The Name setting keeps the contract name identical to the property name tag3cx; the
        /// value is a plain string.
        /// </summary>
        [ProtoMember(27, IsRequired = false, Name = @"tag3cx", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string tag3cx
        {
            get
            {
                return this._tag3cx;
            }
            set
            {
                this._tag3cx = value;
            }
        }

        /// <summary>
        /// Kept as a separate nullable flag from Recording. The code sets no link between them, so
        /// each may be present or absent on its own.
        /// </summary>
        [ProtoMember(28, IsRequired = false, Name = @"RecordingPaused", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public bool? RecordingPaused
        {
            get
            {
                return this._RecordingPaused;
            }
            set
            {
                this._RecordingPaused = value;
            }
        }

        [ProtoMember(29, IsRequired = false, Name = @"DeviceDirectControl", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public bool? DeviceDirectControl
        {
            get
            {
                return this._DeviceDirectControl;
            }
            set
            {
                this._DeviceDirectControl = value;
            }
        }


        /// <summary>
        /// The expression-bodied accessors behave the same as the block accessors elsewhere;
        /// ToString shows this member only when it is not empty.
        /// </summary>
        [ProtoMember (30, IsRequired = false, Name = @"OtherPartyCompanyContactRefs", DataFormat = DataFormat.Default)]
        [DefaultValue (null)]
        public string OtherPartyCompanyContactRefs {
            get => this._OtherPartyCompanyContactRefs;
            set => this._OtherPartyCompanyContactRefs = value;
        }
		
		
		/// <summary>
		/// Tag numbers only need to be unique within the contract, not consecutive, so the gap
		/// before 32 is harmless.
		/// </summary>
		[ProtoMember (32, IsRequired = false, Name = @"SIPDialogID", DataFormat = DataFormat.Default)]
		[DefaultValue (null)]
		public string SIPDialogID {
			get {
				return this._SIPDialogID;
			}
			set {
				this._SIPDialogID = value;
			}
		}
        [ProtoMember(33, IsRequired = false, Name = @"CrmContactUrl", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string CrmContactUrl
        {
            get
            {
                return this._CrmContactUrl;
            }
            set
            {
                this._CrmContactUrl = value;
            }
        }

        /// <summary>
        /// The conference members at tags 34 to 37 are each printed by ToString when set.
        /// </summary>
        [ProtoMember(34, IsRequired = false, Name = @"ConferenceStateID", DataFormat = DataFormat.ZigZag)]
        [DefaultValue(null)]
        public int? ConferenceStateID
        {
            get
            {
                return this._ConferenceStateID;
            }
            set
            {
                this._ConferenceStateID = value;
            }
        }

        [ProtoMember(35, IsRequired = false, Name = @"ConferenceType", DataFormat = DataFormat.ZigZag)]
        [DefaultValue(null)]
        public LocalConnectionConferenceType? ConferenceType
        {
            get
            {
                return this._ConferenceType;
            }
            set
            {
                this._ConferenceType = value;
            }
        }

        [ProtoMember(36, IsRequired = false, Name = @"ConferenceName", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string ConferenceName
        {
            get
            {
                return this._ConferenceName;
            }
            set
            {
                this._ConferenceName = value;
            }
        }

        [ProtoMember(37, IsRequired = false, Name = @"ConferenceOwner", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string ConferenceOwner
        {
            get
            {
                return this._ConferenceOwner;
            }
            set
            {
                this._ConferenceOwner = value;
            }
        }

		#region IExtensible Members
		
		/// <summary>
		/// Explicit implementation called by protobuf-net. Extensible.GetExtensionObject creates
		/// the store on demand when createIfMissing is true and otherwise returns what the field
		/// already holds, which may be null.
		/// </summary>
		IExtension IExtensible.GetExtensionObject(bool createIfMissing) {
		    return Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
		}
		
	#endregion
		
	}
}
