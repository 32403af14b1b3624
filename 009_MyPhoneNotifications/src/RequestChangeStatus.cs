/*
 * Describes a change to the user's status and profile details as a protobuf message in which every
 * field is optional. Each property wraps a private backing field with no validation, so any value,
 * including null, passes straight through. Nullable fields left null are not written, so a sender
 * can include only the settings it sets, and the receiver reads absent fields as null. Fields 12
 * to 15 share the Override prefix, and the extension object keeps any fields this type does not
 * declare.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using ProtoBuf;

namespace MyPhone.Notifications
{
    [ProtoContract(Name=@"RequestChangeStatus")]
    public  class RequestChangeStatus : global::ProtoBuf.IExtensible
    {

        /// <summary>
        /// This is a numeric profile selector sent as a plain varint, and null leaves it out of the
        /// message.
        /// </summary>
        private System.Nullable<int> _ProfileId;
        [ProtoMember(1, IsRequired = false, Name=@"ProfileId", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public System.Nullable<int> ProfileId
        {
            get {return _ProfileId;}
            set {_ProfileId = value;}
        }
        /// <summary>
        /// Free text carried as a protobuf string; a null reference is not written.
        /// </summary>
        private string _CustomMessage;
        [ProtoMember(2, IsRequired = false, Name=@"CustomMessage", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string CustomMessage
        {
            get {return _CustomMessage;}
            set {_CustomMessage = value;}
        }
        /// <summary>
        /// This and the other bool? fields in this class are tri-state: null leaves the field out,
        /// while true and false are both written, so an explicit false differs from not set.
        /// </summary>
        private System.Nullable<bool> _QueueStatus;
        [ProtoMember(3, IsRequired = false, Name=@"QueueStatus", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public System.Nullable<bool> QueueStatus
        {
            get {return _QueueStatus;}
            set {_QueueStatus = value;}
        }
        private System.Nullable<bool> _DND;
        [ProtoMember(4, IsRequired = false, Name=@"DND", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public System.Nullable<bool> DND
        {
            get {return _DND;}
            set {_DND = value;}
        }
        /// <summary>
        /// FirstName and LastName are independent strings, and nothing here combines them or
        /// requires both.
        /// </summary>
        private string _FirstName;
        [ProtoMember(5, IsRequired = false, Name=@"FirstName", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string FirstName
        {
            get {return _FirstName;}
            set {_FirstName = value;}
        }
        private string _LastName;
        [ProtoMember(6, IsRequired = false, Name=@"LastName", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string LastName
        {
            get {return _LastName;}
            set {_LastName = value;}
        }
        /// <summary>
        /// An int? sent as a plain varint, so a negative value would take ten bytes on the wire.
        /// </summary>
        private System.Nullable<int> _OfficeHours;
        [ProtoMember(7, IsRequired = false, Name=@"OfficeHours", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public System.Nullable<int> OfficeHours
        {
            get {return _OfficeHours;}
            set {_OfficeHours = value;}
        }
        /// <summary>
        /// The ChatStatusType enum travels as its underlying integer value.
        /// </summary>
        private System.Nullable<ChatStatusType> _ChatStatus;
        [ProtoMember(8, IsRequired = false, Name=@"ChatStatus", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public System.Nullable<ChatStatusType> ChatStatus
        {
            get {return _ChatStatus;}
            set {_ChatStatus = value;}
        }
        private string _CustomName;
        [ProtoMember(9, IsRequired = false, Name=@"CustomName", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string CustomName
        {
            get {return _CustomName;}
            set {_CustomName = value;}
        }
        /// <summary>
        /// Nested GroupIds message written as a length-prefixed sub-message; the reference is
        /// stored as given, and null omits it.
        /// </summary>
        private MyPhone.Notifications.GroupIds _MyGroupSettings;
        [ProtoMember(10, IsRequired = false, Name=@"MyGroupSettings", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public MyPhone.Notifications.GroupIds MyGroupSettings
        {
            get {return _MyGroupSettings;}
            set {_MyGroupSettings = value;}
        }
        private string _MobileNumber;
        [ProtoMember(11, IsRequired = false, Name=@"MobileNumber", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string MobileNumber
        {
            get {return _MobileNumber;}
            set {_MobileNumber = value;}
        }
        /// <summary>
        /// Enum sent as its integer value, one of the four fields that share the Override prefix.
        /// </summary>
        private System.Nullable<FPStatusOverrideAction> _OverrideProfileAction;
        [ProtoMember(12, IsRequired = false, Name=@"OverrideProfileAction", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public System.Nullable<FPStatusOverrideAction> OverrideProfileAction
        {
            get {return _OverrideProfileAction;}
            set {_OverrideProfileAction = value;}
        }
        /// <summary>
        /// Unlike the other fields, this is a non-nullable DateTime, so an unset instance holds
        /// DateTime.MinValue rather than null, and the setter stores whatever Kind it is given.
        /// </summary>
        private System.DateTime _OverrideExpiresAtUTCtime;
        [ProtoMember(13, IsRequired = false, Name=@"OverrideExpiresAtUTCtime", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public System.DateTime OverrideExpiresAtUTCtime
        {
            get {return _OverrideExpiresAtUTCtime;}
            set {_OverrideExpiresAtUTCtime = value;}
        }
        /// <summary>
        /// Sent as a plain varint, so a value such as 3600 takes two bytes, while any negative
        /// value takes ten.
        /// </summary>
        private System.Nullable<int> _OverrideExpiresSeconds;
        [ProtoMember(14, IsRequired = false, Name=@"OverrideExpiresSeconds", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public System.Nullable<int> OverrideExpiresSeconds
        {
            get {return _OverrideExpiresSeconds;}
            set {_OverrideExpiresSeconds = value;}
        }
        /// <summary>
        /// An opaque string that is stored and sent without parsing.
        /// </summary>
        private string _OverrideAttachedData;
        [ProtoMember(15, IsRequired = false, Name=@"OverrideAttachedData", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string OverrideAttachedData
        {
            get {return _OverrideAttachedData;}
            set {_OverrideAttachedData = value;}
        }
        /// <summary>
        /// Tri-state, like QueueStatus and DND.
        /// </summary>
        private System.Nullable<bool> _IsInternal;
        [ProtoMember(16, IsRequired = false, Name=@"IsInternal", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public System.Nullable<bool> IsInternal
        {
            get {return _IsInternal;}
            set {_IsInternal = value;}
        }
        /// <summary>
        /// Kept as a string, so no numeric format is imposed on it.
        /// </summary>
        private string _TargetExtension;
        [ProtoMember(17, IsRequired = false, Name=@"TargetExtension", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string TargetExtension
        {
            get {return _TargetExtension;}
            set {_TargetExtension = value;}
        }
        private string _InternalProfileName;
        [ProtoMember(18, IsRequired = false, Name=@"InternalProfileName", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string InternalProfileName
        {
            get {return _InternalProfileName;}
            set {_InternalProfileName = value;}
        }
        /// <summary>
        /// Stored as given, with no format check on the address.
        /// </summary>
        private string _Email;
        [ProtoMember(19, IsRequired = false, Name=@"Email", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string Email
        {
            get {return _Email;}
            set {_Email = value;}
        }
        /// <summary>
        /// Created on demand by Extensible.GetExtensionObject, and it holds fields received from
        /// the wire that this class does not declare.
        /// </summary>
        private global::ProtoBuf.IExtension extensionObject;

        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
    }
}
