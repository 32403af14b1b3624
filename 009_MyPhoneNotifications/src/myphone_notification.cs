#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace MyPhone.Notifications
{

#if !MYPHONESERVER // 049 declares this type again (its copy is built)
    /// <summary>
    /// Holds one extension's whole profile as sent to the client. Only tags 1 and 2 are marked
    /// required; every other member is optional, so a message can carry just the parts that apply.
    /// After decoding, any reference or nullable member that was not on the wire reads as null.
    /// Tags run from 1 to 50 with 19 unused, and a new member needs a number no peer already uses,
    /// because changing an existing number breaks decoding on the other side.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name = @"MyExtensionInfo")]
    public class MyExtensionInfo : global::ProtoBuf.IExtensible
    {
        /// <summary>
        /// protobuf-net builds instances through this parameterless constructor when decoding and
        /// then fills them through the property setters.
        /// </summary>
        public MyExtensionInfo() { }

        /// <summary>
        /// Nullable even though the contract marks it required, so code working with a built object
        /// still has to handle an unset value.
        /// </summary>
        private global::MyPhone.Notifications.ActionType? _Action;
        /// <summary>
        /// TwosComplement writes the enum as a plain varint, not zigzag, so a negative value would
        /// take ten bytes on the wire.
        /// </summary>
        [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public global::MyPhone.Notifications.ActionType? Action
        {
            get { return _Action; }
            set { _Action = value; }
        }

        /// <summary>
        /// Encoded the same way as Action: a non-negative id takes one to five bytes, for example
        /// 300 encodes in two.
        /// </summary>
        private int? _Id;
        [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name = @"Id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public int? Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        /// <summary>
        /// String members stay null when the sender omits them, which a reader can tell apart from
        /// an empty string that was actually sent.
        /// </summary>
        private string _Number;
        [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name = @"Number", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string Number
        {
            get { return _Number; }
            set { _Number = value; }
        }

        private string _MobileNumber;
        [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name = @"MobileNumber", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string MobileNumber
        {
            get { return _MobileNumber; }
            set { _MobileNumber = value; }
        }

        private string _Email;
        [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name = @"Email", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string Email
        {
            get { return _Email; }
            set { _Email = value; }
        }

        /// <summary>
        /// Three states: null when omitted, otherwise true or false, so treating null as false is a
        /// choice the reader has to make.
        /// </summary>
        private bool? _QueueStatus;
        [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name = @"QueueStatus", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(bool))]
        public bool? QueueStatus
        {
            get { return _QueueStatus; }
            set { _QueueStatus = value; }
        }

        private string _FirstName;
        [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name = @"FirstName", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string FirstName
        {
            get { return _FirstName; }
            set { _FirstName = value; }
        }

        private string _LastName;
        [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name = @"LastName", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string LastName
        {
            get { return _LastName; }
            set { _LastName = value; }
        }

        /// <summary>
        /// Nested message, written as a length-delimited submessage. After decoding it is null when
        /// absent, so this and the other nested members below need a null check before use.
        /// </summary>
        private global::MyPhone.Notifications.Registrations _ActiveDevices;
        [global::ProtoBuf.ProtoMember(9, IsRequired = false, Name = @"ActiveDevices", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(global::MyPhone.Notifications.Registrations))]
        public global::MyPhone.Notifications.Registrations ActiveDevices
        {
            get { return _ActiveDevices; }
            set { _ActiveDevices = value; }
        }

        /// <summary>
        /// A plain int; the shown code never checks it against the entries in MyProfiles.
        /// </summary>
        private int? _CurrentProfile;
        [global::ProtoBuf.ProtoMember(10, IsRequired = false, Name = @"CurrentProfile", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [global::System.ComponentModel.DefaultValue(default(int))]
        public int? CurrentProfile
        {
            get { return _CurrentProfile; }
            set { _CurrentProfile = value; }
        }

        private global::MyPhone.Notifications.VoiceMails _VoiceMailBox;
        [global::ProtoBuf.ProtoMember(11, IsRequired = false, Name = @"VoiceMailBox", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(global::MyPhone.Notifications.VoiceMails))]
        public global::MyPhone.Notifications.VoiceMails VoiceMailBox
        {
            get { return _VoiceMailBox; }
            set { _VoiceMailBox = value; }
        }

        private global::MyPhone.Notifications.GroupIds _MyGroups;
        [global::ProtoBuf.ProtoMember(12, IsRequired = false, Name = @"MyGroups", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(global::MyPhone.Notifications.GroupIds))]
        public global::MyPhone.Notifications.GroupIds MyGroups
        {
            get { return _MyGroups; }
            set { _MyGroups = value; }
        }

        private global::MyPhone.Notifications.ForwardingProfiles _MyProfiles;
        [global::ProtoBuf.ProtoMember(13, IsRequired = false, Name = @"MyProfiles", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(global::MyPhone.Notifications.ForwardingProfiles))]
        public global::MyPhone.Notifications.ForwardingProfiles MyProfiles
        {
            get { return _MyProfiles; }
            set { _MyProfiles = value; }
        }

        /// <summary>
        /// Like the other nullable flags, null here means the sender left it out rather than false.
        /// </summary>
        private bool? _DND;
        [global::ProtoBuf.ProtoMember(14, IsRequired = false, Name = @"DND", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(bool))]
        public bool? DND
        {
            get { return _DND; }
            set { _DND = value; }
        }

        private global::MyPhone.Notifications.Calls _MyCalls;
        [global::ProtoBuf.ProtoMember(15, IsRequired = false, Name = @"MyCalls", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(global::MyPhone.Notifications.Calls))]
        public global::MyPhone.Notifications.Calls MyCalls
        {
            get { return _MyCalls; }
            set { _MyCalls = value; }
        }

        /// <summary>
        /// A bit field, not an hour count. Bit value 1 backs UseGlobalOfficeHours, 2 backs
        /// AutoSwitchOfficeHours, 4 backs AutoSwitchQueueLogin and 16 backs DisableOutboundOutside,
        /// while bit value 8 is read by none of them. Only this integer goes on the wire, so the
        /// four flags change a message only through it. For example, 21 (binary 10101) reads as
        /// global hours on, office-hours auto switch off, queue-login auto switch on and outbound
        /// disabled.
        /// </summary>
        private int? _OfficeHours;
        [global::ProtoBuf.ProtoMember(16, IsRequired = false, Name = @"OfficeHours", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [global::System.ComponentModel.DefaultValue(default(int))]
        public int? OfficeHours
        {
            get { return _OfficeHours; }
            set { _OfficeHours = value; }
        }
        /// <summary>
        /// Derived from bit value 1 of OfficeHours and never serialized on its own.
        /// </summary>
        public bool UseGlobalOfficeHours
        {
            get
            {
                if (OfficeHours != null)
                {
                    int hours = OfficeHours.Value;
                    return ((hours & 1) == 1);
                }
                // Reached only when OfficeHours is null. Unlike its three sibling flags, which
                // read as false, this one reads as true, so an absent field means global hours
                // with everything else off.
                return true;
            }
            set
            {
                // Arithmetic on int? is lifted, so when OfficeHours is null both branches leave it
                // null and this flag keeps reading true until OfficeHours is assigned. Setting the
                // flag on 6 gives 6 | 1 = 7, and clearing it on 7 gives 7 & 0x7FFFFFFE = 6. The
                // mask keeps only bits 1 to 30, so clearing also drops the sign bit.
                if (value)
                    OfficeHours = OfficeHours | 1;
                else
                    OfficeHours = OfficeHours & 0x7FFFFFFE;
            }
        }
        /// <summary>
        /// Reads bit value 2, so 6 (binary 110) reports true because 6 &amp; 2 = 2.
        /// </summary>
        public bool AutoSwitchOfficeHours
        {
            get
            {
                if (OfficeHours != null)
                {
                    int hours = OfficeHours.Value;
                    return ((hours & 2) == 2);
                }
                // A null OfficeHours reads as false here, the opposite of UseGlobalOfficeHours.
                return false;
            }
            set
            {
                // Follows the same lifted-null rule: on a null OfficeHours, setting true changes
                // nothing and the getter keeps returning false. Clearing uses 0x7FFFFFFD, which
                // drops bit value 2 along with the sign bit, so 7 becomes 5.
                if (value)
                    OfficeHours = OfficeHours | 2;
                else
                    OfficeHours = OfficeHours & 0x7FFFFFFD;
            }
        }
        /// <summary>
        /// Reads bit value 4: 5 &amp; 4 = 4, so 5 reports true, while 3 &amp; 4 = 0, so 3 reports
        /// false.
        /// </summary>
        public bool AutoSwitchQueueLogin
        {
            get
            {
                if (OfficeHours != null)
                {
                    int hours = OfficeHours.Value;
                    return ((hours & 4) == 4);
                }
                // An absent OfficeHours reads as false.
                return false;
            }
            set
            {
                // Sets with | 4 and clears with 0x7FFFFFFB, so setting on 1 gives 5 and clearing
                // on 5 gives 1. A null OfficeHours stays null, so OfficeHours has to be assigned
                // before this setter has any effect.
                if (value)
                    OfficeHours = OfficeHours | 4;
                else
                    OfficeHours = OfficeHours & 0x7FFFFFFB;
            }
        }

        /// <summary>
        /// Reads bit value 16 and skips 8, which no accessor here touches. For example, 24 (16 + 8)
        /// reports true.
        /// </summary>
        public bool DisableOutboundOutside
        {
            get
            {
                if (OfficeHours != null)
                {
                    int hours = OfficeHours.Value;
                    return ((hours & 16) == 16);
                }
                return false;
            }
            set
            {
                // Clearing on 24 gives 24 & 0x7FFFFFEF = 8, so bit value 8 survives, as it does
                // under every clear mask in this class.
                if (value)
                    OfficeHours = OfficeHours | 16;
                else
                    OfficeHours = OfficeHours & 0x7FFFFFEF;
            }
        }

        /// <summary>
        /// Written as a varint like Action and null when omitted.
        /// </summary>
        private global::MyPhone.Notifications.ChatStatusType? _ChatStatus;
        [global::ProtoBuf.ProtoMember(17, IsRequired = false, Name = @"ChatStatus", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [global::System.ComponentModel.DefaultValue(default(global::MyPhone.Notifications.ChatStatusType))]
        public global::MyPhone.Notifications.ChatStatusType? ChatStatus
        {
            get { return _ChatStatus; }
            set { _ChatStatus = value; }
        }

        /// <summary>
        /// Connections and OtherConnections share a type but are separate fields with tags 18 and
        /// 20, so decoding fills each one only from its own tag.
        /// </summary>
        private global::MyPhone.Notifications.LocalConnections _Connections;
        [global::ProtoBuf.ProtoMember(18, IsRequired = false, Name = @"Connections", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(global::MyPhone.Notifications.LocalConnections))]
        public global::MyPhone.Notifications.LocalConnections Connections
        {
            get { return _Connections; }
            set { _Connections = value; }
        }

        private global::MyPhone.Notifications.LocalConnections _OtherConnections;
        [global::ProtoBuf.ProtoMember(20, IsRequired = false, Name = @"OtherConnections", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(global::MyPhone.Notifications.LocalConnections))]
        public global::MyPhone.Notifications.LocalConnections OtherConnections
        {
            get { return _OtherConnections; }
            set { _OtherConnections = value; }
        }

        private global::MyPhone.Notifications.ConferenceParticipants _PrivateConference;
        [global::ProtoBuf.ProtoMember(21, IsRequired = false, Name = @"PrivateConference", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(global::MyPhone.Notifications.ConferenceParticipants))]
        public global::MyPhone.Notifications.ConferenceParticipants PrivateConference
        {
            get { return _PrivateConference; }
            set { _PrivateConference = value; }
        }

        private bool? _AllowEditFwRules;
        [global::ProtoBuf.ProtoMember(22, IsRequired = false, Name = @"AllowEditFwRules", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(bool))]
        public bool? AllowEditFwRules
        {
            get { return _AllowEditFwRules; }
            set { _AllowEditFwRules = value; }
        }

        private string _DeskphonePassword;
        [global::ProtoBuf.ProtoMember(23, IsRequired = false, Name = @"DeskphonePassword", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string DeskphonePassword
        {
            get { return _DeskphonePassword; }
            set { _DeskphonePassword = value; }
        }

        /// <summary>
        /// Nullable, so a count the sender left out reads as null, not 0.
        /// </summary>
        private int? _MissedCallsCount;
        [global::ProtoBuf.ProtoMember(24, IsRequired = false, Name = @"MissedCallsCount", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [global::System.ComponentModel.DefaultValue(default(int))]
        public int? MissedCallsCount
        {
            get { return _MissedCallsCount; }
            set { _MissedCallsCount = value; }
        }

        private string _WebMeetingMD5Password;
        [global::ProtoBuf.ProtoMember(25, IsRequired = false, Name = @"WebMeetingMD5Password", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string WebMeetingMD5Password
        {
            get { return _WebMeetingMD5Password; }
            set { _WebMeetingMD5Password = value; }
        }

        private global::MyPhone.Notifications.WebRtcInboundRules _WebRtcInboundRules;
        [global::ProtoBuf.ProtoMember(26, IsRequired = false, Name = @"WebRtcInboundRules", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(global::MyPhone.Notifications.WebRtcInboundRules))]
        public global::MyPhone.Notifications.WebRtcInboundRules WebRtcInboundRules
        {
            get { return _WebRtcInboundRules; }
            set { _WebRtcInboundRules = value; }
        }

        /// <summary>
        /// The flag and CurrentProfileOverride are sent independently. Nothing shown sets either
        /// one from the other, so a reader may receive one without the other.
        /// </summary>
        private bool? _HasCurrentProfileOverride;
        [global::ProtoBuf.ProtoMember(27, IsRequired = false, Name = @"HasCurrentProfileOverride", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(bool))]
        public bool? HasCurrentProfileOverride
        {
            get { return _HasCurrentProfileOverride; }
            set { _HasCurrentProfileOverride = value; }
        }

        private int? _CurrentProfileOverride;
        [global::ProtoBuf.ProtoMember(28, IsRequired = false, Name = @"CurrentProfileOverride", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [global::System.ComponentModel.DefaultValue(default(int))]
        public int? CurrentProfileOverride
        {
            get { return _CurrentProfileOverride; }
            set { _CurrentProfileOverride = value; }
        }

        /// <summary>
        /// A non-nullable DateTime: when the field is absent it stays default(DateTime), which is
        /// DateTime.MinValue, so "not sent" looks the same as that minimal time.
        /// </summary>
        private global::System.DateTime _OverrideExpiresAtUTCTime;
        [global::ProtoBuf.ProtoMember(29, IsRequired = false, Name = @"OverrideExpiresAtUTCTime", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public global::System.DateTime OverrideExpiresAtUTCTime
        {
            get { return _OverrideExpiresAtUTCTime; }
            set { _OverrideExpiresAtUTCTime = value; }
        }

        private string _OverrideCurrentStatus;
        [global::ProtoBuf.ProtoMember(30, IsRequired = false, Name = @"OverrideCurrentStatus", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string OverrideCurrentStatus
        {
            get { return _OverrideCurrentStatus; }
            set { _OverrideCurrentStatus = value; }
        }

        private string _OverrideAttachedData;
        [global::ProtoBuf.ProtoMember(31, IsRequired = false, Name = @"OverrideAttachedData", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string OverrideAttachedData
        {
            get { return _OverrideAttachedData; }
            set { _OverrideAttachedData = value; }
        }

        private string _SharedBlfs;
        [global::ProtoBuf.ProtoMember(32, IsRequired = false, Name = @"SharedBlfs", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string SharedBlfs
        {
            get { return _SharedBlfs; }
            set { _SharedBlfs = value; }
        }

        private string _QuickMeetingLink;
        [global::ProtoBuf.ProtoMember(33, IsRequired = false, Name = @"QuickMeetingLink", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string QuickMeetingLink
        {
            get { return _QuickMeetingLink; }
            set { _QuickMeetingLink = value; }
        }

        private string _WmFriendlyName;
        [global::ProtoBuf.ProtoMember(34, IsRequired = false, Name = @"WmFriendlyName", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string WmFriendlyName
        {
            get { return _WmFriendlyName; }
            set { _WmFriendlyName = value; }
        }

        private bool? _WmPrivateRooms;
        [global::ProtoBuf.ProtoMember(35, IsRequired = false, Name = @"WmPrivateRooms", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(bool))]
        public bool? WmPrivateRooms
        {
            get { return _WmPrivateRooms; }
            set { _WmPrivateRooms = value; }
        }

        private bool? _WmModerateParticipants;
        [global::ProtoBuf.ProtoMember(36, IsRequired = false, Name = @"WmModerateParticipants", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(bool))]
        public bool? WmModerateParticipants
        {
            get { return _WmModerateParticipants; }
            set { _WmModerateParticipants = value; }
        }

        private string _QuickMeetingOpenLink;
        [global::ProtoBuf.ProtoMember(37, IsRequired = false, Name = @"QuickMeetingOpenLink", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string QuickMeetingOpenLink
        {
            get { return _QuickMeetingOpenLink; }
            set { _QuickMeetingOpenLink = value; }
        }

        private string _ContactImage;
        [global::ProtoBuf.ProtoMember(38, IsRequired = false, Name = @"ContactImage", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string ContactImage
        {
            get { return _ContactImage; }
            set { _ContactImage = value; }
        }

        private bool? _CanSeeRecordings;
        [global::ProtoBuf.ProtoMember(39, IsRequired = false, Name = @"CanSeeRecordings", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(bool))]
        public bool? CanSeeRecordings
        {
            get { return _CanSeeRecordings; }
            set { _CanSeeRecordings = value; }
        }

        private bool? _CanDeleteRecordings;
        [global::ProtoBuf.ProtoMember(40, IsRequired = false, Name = @"CanDeleteRecordings", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(bool))]
        public bool? CanDeleteRecordings
        {
            get { return _CanDeleteRecordings; }
            set { _CanDeleteRecordings = value; }
        }

        private string _ProvLink;
        /// <summary>
        /// Marked Obsolete but still carries tag 41, so it is still read and written; the
        /// file-level CS0612 suppression hides warnings about its use.
        /// </summary>
        [global::ProtoBuf.ProtoMember(41, IsRequired = false, Name = @"ProvLink", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        [global::System.Obsolete]
        public string ProvLink
        {
            get { return _ProvLink; }
            set { _ProvLink = value; }
        }

        private bool? _AllowControlOwnRecordings;
        [global::ProtoBuf.ProtoMember(42, IsRequired = false, Name = @"AllowControlOwnRecordings", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(bool))]
        public bool? AllowControlOwnRecordings
        {
            get { return _AllowControlOwnRecordings; }
            set { _AllowControlOwnRecordings = value; }
        }

        private global::MyPhone.Notifications.PushSubscriptions _Subscriptions;
        [global::ProtoBuf.ProtoMember(43, IsRequired = false, Name = @"Subscriptions", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(global::MyPhone.Notifications.PushSubscriptions))]
        public global::MyPhone.Notifications.PushSubscriptions Subscriptions
        {
            get { return _Subscriptions; }
            set { _Subscriptions = value; }
        }

        private bool? _AllowWebrtcEndpoint;
        [global::ProtoBuf.ProtoMember(44, IsRequired = false, Name = @"AllowWebrtcEndpoint", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(bool))]
        public bool? AllowWebrtcEndpoint
        {
            get { return _AllowWebrtcEndpoint; }
            set { _AllowWebrtcEndpoint = value; }
        }

        private global::MyPhone.Notifications.UserSettings _Settings;
        [global::ProtoBuf.ProtoMember(45, IsRequired = false, Name = @"Settings", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(global::MyPhone.Notifications.UserSettings))]
        public global::MyPhone.Notifications.UserSettings Settings
        {
            get { return _Settings; }
            set { _Settings = value; }
        }

        private global::MyPhone.Notifications.DIDRuleInfos _ActiveDids;
        [global::ProtoBuf.ProtoMember(46, IsRequired = false, Name = @"ActiveDids", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(global::MyPhone.Notifications.DIDRuleInfos))]
        public global::MyPhone.Notifications.DIDRuleInfos ActiveDids
        {
            get { return _ActiveDids; }
            set { _ActiveDids = value; }
        }

        private string _Language;
        [global::ProtoBuf.ProtoMember(47, IsRequired = false, Name = @"Language", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string Language
        {
            get { return _Language; }
            set { _Language = value; }
        }

        private bool? _Office365Enabled;
        [global::ProtoBuf.ProtoMember(48, IsRequired = false, Name = @"Office365Enabled", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(bool))]
        public bool? Office365Enabled
        {
            get { return _Office365Enabled; }
            set { _Office365Enabled = value; }
        }

        private bool? _HasExchangeLicense;
        [global::ProtoBuf.ProtoMember(49, IsRequired = false, Name = @"HasExchangeLicense", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(bool))]
        public bool? HasExchangeLicense
        {
            get { return _HasExchangeLicense; }
            set { _HasExchangeLicense = value; }
        }

        /// <summary>
        /// Same rule as OverrideExpiresAtUTCTime: when the field is absent it decodes as
        /// DateTime.MinValue, never null.
        /// </summary>
        private global::System.DateTime _MonitorExpiration;
        [global::ProtoBuf.ProtoMember(50, IsRequired = false, Name = @"MonitorExpiration", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public global::System.DateTime MonitorExpiration
        {
            get { return _MonitorExpiration; }
            set { _MonitorExpiration = value; }
        }

        /// <summary>
        /// Holds wire fields whose tags this contract does not declare, so they survive a decode
        /// followed by a re-encode. It stays null until protobuf-net first needs it.
        /// </summary>
        private global::ProtoBuf.IExtension extensionObject;
        /// <summary>
        /// Explicit interface member that protobuf-net calls. Extensible.GetExtensionObject creates
        /// the store on demand when createIfMissing is true; otherwise it returns the current
        /// store, which may be null.
        /// </summary>
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }
#endif

    /// <summary>
    /// Chat notice with two members: PartyInfo at tag 1 is marked required, and TransferredBy at
    /// tag 2 is optional.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name = @"NotificationChatTransferred")]
    public class NotificationChatTransferred : global::ProtoBuf.IExtensible
    {
        public NotificationChatTransferred() { }

        /// <summary>
        /// PartyInfo is dereferenced directly, so ToString throws a NullReferenceException unless
        /// it is set. A null TransferredBy just appears as empty text through the interpolation.
        /// </summary>
        public override string ToString()
        {
            return $"NotificationChatTransferred: TransferredBy={TransferredBy}, PartyInfo={PartyInfo.ToString()}";
        }

        /// <summary>
        /// The one member ToString cannot format when it is null.
        /// </summary>
        private global::MyPhone.Notifications.ChatPartyInfo _PartyInfo;
        [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"PartyInfo", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public global::MyPhone.Notifications.ChatPartyInfo PartyInfo
        {
            get { return _PartyInfo; }
            set { _PartyInfo = value; }
        }

        /// <summary>
        /// Left null when the sender omits it, which ToString tolerates.
        /// </summary>
        private global::MyPhone.Notifications.ChatRecipient _TransferredBy;
        [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name = @"TransferredBy", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(global::MyPhone.Notifications.ChatRecipient))]
        public global::MyPhone.Notifications.ChatRecipient TransferredBy
        {
            get { return _TransferredBy; }
            set { _TransferredBy = value; }
        }

        private global::ProtoBuf.IExtension extensionObject;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }

    /// <summary>
    /// Notice carrying a conversation id, with an optional ChatRecipient in TakenBy.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name = @"NotificationConversationRemoved")]
    public class NotificationConversationRemoved : global::ProtoBuf.IExtensible
    {
        public NotificationConversationRemoved() { }

        /// <summary>
        /// Interpolation turns a null IdConversation into empty text, producing "Cnv.Id= is
        /// removed", so this ToString never dereferences anything.
        /// </summary>
        public override string ToString()
        {
            return $"Cnv.Id={IdConversation} is removed";
        }

        /// <summary>
        /// Marked required but nullable, written as a plain varint like the other integer ids.
        /// </summary>
        private int? _IdConversation;
        [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"IdConversation", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public int? IdConversation
        {
            get { return _IdConversation; }
            set { _IdConversation = value; }
        }

        /// <summary>
        /// Optional; null when the sender left it out.
        /// </summary>
        private global::MyPhone.Notifications.ChatRecipient _TakenBy;
        [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name = @"TakenBy", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(global::MyPhone.Notifications.ChatRecipient))]
        public global::MyPhone.Notifications.ChatRecipient TakenBy
        {
            get { return _TakenBy; }
            set { _TakenBy = value; }
        }

        private global::ProtoBuf.IExtension extensionObject;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }

    /// <summary>
    /// Every member carries Obsolete, yet all keep tags 1 to 5 and are still serialized. User is
    /// the only one marked required.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name = @"Login")]
    public class Login : global::ProtoBuf.IExtensible
    {
        public Login() { }

        /// <summary>
        /// The file-level CS0612 suppression is what keeps these Obsolete members from raising
        /// warnings here.
        /// </summary>
        private string _User;
        [global::System.Obsolete]
        [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"User", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public string User
        {
            get { return _User; }
            set { _User = value; }
        }

        private string _Password;
        [global::System.Obsolete]
        [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name = @"Password", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string Password
        {
            get { return _Password; }
            set { _Password = value; }
        }

        private string _ClientVersion;
        [global::System.Obsolete]
        [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name = @"ClientVersion", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string ClientVersion
        {
            get { return _ClientVersion; }
            set { _ClientVersion = value; }
        }

        private string _ClientInfo;
        [global::System.Obsolete]
        [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name = @"ClientInfo", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string ClientInfo
        {
            get { return _ClientInfo; }
            set { _ClientInfo = value; }
        }

        private string _ProtocolVersion;
        [global::System.Obsolete]
        [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name = @"ProtocolVersion", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string ProtocolVersion
        {
            get { return _ProtocolVersion; }
            set { _ProtocolVersion = value; }
        }

        private global::ProtoBuf.IExtension extensionObject;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }

    /// <summary>
    /// Has no members, so its meaning comes only from its type. Its encoded form is empty apart
    /// from any unknown fields kept in the extension store.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name = @"Logout")]
    public class Logout : global::ProtoBuf.IExtensible
    {
        public Logout() { }

        private global::ProtoBuf.IExtension extensionObject;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }

    /// <summary>
    /// Holds seconds and nanos as two separate required numbers. The shown code neither limits
    /// nanos to a range nor converts the pair to a DateTime.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name = @"Timestamp")]
    public class Timestamp : global::ProtoBuf.IExtensible
    {
        public Timestamp() { }

        /// <summary>
        /// A long written as a plain varint, so a negative count of seconds takes ten bytes.
        /// </summary>
        private long? _seconds;
        [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"seconds", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public long? seconds
        {
            get { return _seconds; }
            set { _seconds = value; }
        }

        /// <summary>
        /// The lowercase names match the wire names given in Name, and the IDE1006 suppression
        /// covers them.
        /// </summary>
        private int? _nanos;
        [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name = @"nanos", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public int? nanos
        {
            get { return _nanos; }
            set { _nanos = value; }
        }

        private global::ProtoBuf.IExtension extensionObject;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }

#if !MYPHONESERVER // 049 declares this type again (its copy is built)
    /// <summary>
    /// FwdType at tag 1 is marked required and Number at tag 2 is optional, so a destination can be
    /// sent with a type and no number.
    /// </summary>
    [global::ProtoBuf.ProtoContract(Name = @"ForwardDestination")]
    public class ForwardDestination : global::ProtoBuf.IExtensible
    {
        public ForwardDestination() { }

        /// <summary>
        /// An enum written as a varint and nullable like the other required members.
        /// </summary>
        private global::MyPhone.Notifications.ForwardDestinationType? _FwdType;
        [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"FwdType", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public global::MyPhone.Notifications.ForwardDestinationType? FwdType
        {
            get { return _FwdType; }
            set { _FwdType = value; }
        }

        /// <summary>
        /// Null when omitted; nothing here checks whether a number is present for the type chosen.
        /// </summary>
        private string _Number;
        [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name = @"Number", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue(default(string))]
        public string Number
        {
            get { return _Number; }
            set { _Number = value; }
        }

        private global::ProtoBuf.IExtension extensionObject;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }
#endif
}
#pragma warning restore CS1591, CS0612, CS3021, IDE1006
