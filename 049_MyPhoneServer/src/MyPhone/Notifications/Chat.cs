/*
 * Declares protobuf-net data contracts for chat traffic: ChatMessage carries one message with
 * sender, recipients, conversation ids and reply, edit and forward details, and
 * ChatMonitoringEvent carries chat notifications, one of which is a ChatMessage. Each ProtoMember
 * tag fixes a field's number on the wire. Both classes keep fields they do not declare in an
 * extension object, so those survive being read and written again. ToString on each gives a
 * summary for logs.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPhone.Notifications
{

    /// <summary>
    /// The tags define the encoding peers rely on: renaming a property leaves it unchanged, while
    /// changing a tag breaks decoding for peers still using the old number.
    /// </summary>
    [ProtoBuf.ProtoContractAttribute(Name = @"ChatMessage")]
    public class ChatMessage : ProtoBuf.IExtensible
    {
        /// <summary>
        /// Nullable value types let unset be told apart from zero or false; Time and EditedAt are
        /// plain DateTime and cannot be null.
        /// </summary>
        private int? _Id;
        private string _SenderNumber;
        private string _SenderName;
        private string _SenderBridgeNumber;
        private ChatRecipient _Recipient;
        private string _Message;
        private System.DateTime _Time;
        private bool? _IsNew;
        private string _Party;
        private string _PartyNew;
        private ChatFile _File;
        private bool? _IsAnonymousActive;
        private int? _IdConversation;
        private ChatMessageType? _MessageType;
        private string _MsgGid;
        private string _CnvGid;
        private string _Param;
        private int? _ReplyOnIdMessage;
        private string _ReplyOnMsgGid;
        private System.DateTime _EditedAt;
        private ForwardInfo _Forwarded;

        public override string ToString()
        {
            string temp = SenderNumber;
            if (!string.IsNullOrEmpty(SenderBridgeNumber))
            {
                temp += "@" + SenderBridgeNumber;
            }
            temp += "(" + SenderName + ")";
            string recs = string.Join(',', Recipients.Select(x => x.IdRecipient));

            // Prints PartyNew under the label Party.
            return $"ChatMessage: IdConversation={IdConversation}, Party={PartyNew}, Id={Id}, Sender={temp}, Recipients: {recs}";
        }

        /// <summary>
        /// The only member marked IsRequired. TwosComplement encodes it as a plain varint, so a
        /// negative Id takes ten bytes on the wire.
        /// </summary>
        [ProtoBuf.ProtoMemberAttribute(1, IsRequired = true, Name = @"Id", DataFormat = ProtoBuf.DataFormat.TwosComplement)]
        public int? Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        /// <summary>
        /// Obsolete members keep their tags and are still read and written, so older peers keep
        /// receiving them; using them elsewhere raises Obsolete warnings.
        /// </summary>
        [System.Obsolete]
        [ProtoBuf.ProtoMemberAttribute(2, IsRequired = false, Name = @"SenderNumber", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string SenderNumber
        {
            get { return _SenderNumber; }
            set { _SenderNumber = value; }
        }

        [System.Obsolete]
        [ProtoBuf.ProtoMemberAttribute(3, IsRequired = false, Name = @"SenderName", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string SenderName
        {
            get { return _SenderName; }
            set { _SenderName = value; }
        }

        [System.Obsolete]
        [ProtoBuf.ProtoMemberAttribute(4, IsRequired = false, Name = @"SenderBridgeNumber", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string SenderBridgeNumber
        {
            get { return _SenderBridgeNumber; }
            set { _SenderBridgeNumber = value; }
        }
        [System.Obsolete]
        [ProtoBuf.ProtoMemberAttribute(5, IsRequired = false, Name = @"Recipient", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public ChatRecipient Recipient
        {
            get { return _Recipient; }
            set { _Recipient = value; }
        }

        [ProtoBuf.ProtoMemberAttribute(6, IsRequired = false, Name = @"Message", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string Message
        {
            get { return _Message; }
            set { _Message = value; }
        }

        /// <summary>
        /// DateTime is a value type, so an unset Time reads as DateTime.MinValue rather than null.
        /// </summary>
        [ProtoBuf.ProtoMemberAttribute(7, IsRequired = false, Name = @"Time", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public System.DateTime Time
        {
            get { return _Time; }
            set { _Time = value; }
        }

        [ProtoBuf.ProtoMemberAttribute(8, IsRequired = false, Name = @"IsNew", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public bool? IsNew
        {
            get { return _IsNew; }
            set { _IsNew = value; }
        }

        [System.Obsolete]
        [ProtoBuf.ProtoMemberAttribute(9, IsRequired = false, Name = @"Party", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string Party
        {
            get { return _Party; }
            set { _Party = value; }
        }

        [System.Obsolete]
        [ProtoBuf.ProtoMemberAttribute(10, IsRequired = false, Name = @"PartyNew", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string PartyNew
        {
            get { return _PartyNew; }
            set { _PartyNew = value; }
        }

        [ProtoBuf.ProtoMemberAttribute(11, IsRequired = false, Name = @"File", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public ChatFile File
        {
            get { return _File; }
            set { _File = value; }
        }

        [System.Obsolete]
        [ProtoBuf.ProtoMemberAttribute(12, IsRequired = false, Name = @"IsAnonymousActive", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public bool? IsAnonymousActive
        {
            get { return _IsAnonymousActive; }
            set { _IsAnonymousActive = value; }
        }

        [ProtoBuf.ProtoMemberAttribute(13, IsRequired = false, Name = @"IdConversation", DataFormat = ProtoBuf.DataFormat.TwosComplement)]
        [System.ComponentModel.DefaultValue(null)]
        public int? IdConversation
        {
            get { return _IdConversation; }
            set { _IdConversation = value; }
        }

        /// <summary>
        /// No setter, so protobuf-net fills the existing list when decoding and callers add to it
        /// instead of assigning one. It starts empty, so ToString enumerates it without a null
        /// check.
        /// </summary>
        [global::ProtoBuf.ProtoMemberAttribute(14, Name = @"Recipients", DataFormat = ProtoBuf.DataFormat.Default)]
        public List<ChatRecipientRef> Recipients { get; set; } = new List<ChatRecipientRef>();


        /// <summary>
        /// Nullable enum: null means no type was sent, which differs from the enum's zero value.
        /// </summary>
        [ProtoBuf.ProtoMemberAttribute(15, IsRequired = false, Name = @"MessageType", DataFormat = ProtoBuf.DataFormat.TwosComplement)]
        [System.ComponentModel.DefaultValue(null)]
        public ChatMessageType? MessageType
        {
            get { return _MessageType; }
            set { _MessageType = value; }
        }

        [ProtoBuf.ProtoMemberAttribute(16, IsRequired = false, Name = @"MsgGid", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string MsgGid
        {
            get { return _MsgGid; }
            set { _MsgGid = value; }
        }

        [ProtoBuf.ProtoMemberAttribute(17, IsRequired = false, Name = @"CnvGid", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string CnvGid
        {
            get { return _CnvGid; }
            set { _CnvGid = value; }
        }


        [ProtoBuf.ProtoMemberAttribute(18, IsRequired = false, Name = @"Param", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string Param
        {
            get { return _Param; }
            set { _Param = value; }
        }

        [ProtoBuf.ProtoMemberAttribute(19, IsRequired = false, Name = @"ReplyOnIdMessage", DataFormat = ProtoBuf.DataFormat.TwosComplement)]
        [System.ComponentModel.DefaultValue(null)]
        public int? ReplyOnIdMessage
        {
            get { return _ReplyOnIdMessage; }
            set { _ReplyOnIdMessage = value; }
        }

        [ProtoBuf.ProtoMemberAttribute(20, IsRequired = false, Name = @"ReplyOnMsgGid", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string ReplyOnMsgGid
        {
            get { return _ReplyOnMsgGid; }
            set { _ReplyOnMsgGid = value; }
        }

        /// <summary>
        /// As with Time, an unedited message has EditedAt at DateTime.MinValue unless a value was
        /// set or decoded.
        /// </summary>
        [ProtoBuf.ProtoMemberAttribute(21, IsRequired = false, Name = @"EditedAt", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public System.DateTime EditedAt
        {
            get { return _EditedAt; }
            set { _EditedAt = value; }
        }

        [ProtoBuf.ProtoMemberAttribute(22, IsRequired = false, Name = @"Forwarded", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public ForwardInfo Forwarded
        {
            get { return _Forwarded; }
            set { _Forwarded = value; }
        }
        /// <summary>
        /// Holds wire fields whose tags this class does not declare, so a newer peer's data is
        /// written back out unchanged; GetExtensionObject creates it lazily only when
        /// createIfMissing is true.
        /// </summary>
        private ProtoBuf.IExtension extensionObject;
        ProtoBuf.IExtension ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
        { return ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
    }

    /// <summary>
    /// Each property carries one kind of chat event. Tags 3 and 4 are not declared here, so data
    /// sent under them goes to the extension object.
    /// </summary>
    [ProtoBuf.ProtoContractAttribute(Name = @"ChatMonitoringEvent")]
    public class ChatMonitoringEvent : ProtoBuf.IExtensible
    {
        /// <summary>
        /// Lists the four events on CRLF-separated lines in a fixed order that differs from tag
        /// order; unset events print as empty text, and OnNewMessage prints ChatMessage's own
        /// summary.
        /// </summary>
        public override string ToString()
        {
            string str = $"ChatMonitoringEvent. OnCloseConversation = {OnCloseConversation}\r\n";
            str += $"OnConversationChanged = {OnConversationChanged}\r\n";
            str += $"OnNewMessage = {OnNewMessage}\r\n";
            str += $"OnTyping = {OnTyping}";
            return str;
        }
        private ResponseConversationInfo _OnConversationChanged;
        [ProtoBuf.ProtoMemberAttribute(1, IsRequired = false, Name = @"OnConversationChanged", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public ResponseConversationInfo OnConversationChanged
        {
            get { return _OnConversationChanged; }
            set { _OnConversationChanged = value; }
        }

        private AnonymousSessionClosed _OnCloseConversation;
        [ProtoBuf.ProtoMemberAttribute(2, IsRequired = false, Name = @"OnCloseConversation", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public AnonymousSessionClosed OnCloseConversation
        {
            get { return _OnCloseConversation; }
            set { _OnCloseConversation = value; }
        }

        private ChatTyping _OnTyping;
        [ProtoBuf.ProtoMemberAttribute(5, IsRequired = false, Name = @"OnTyping", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public ChatTyping OnTyping
        {
            get { return _OnTyping; }
            set { _OnTyping = value; }
        }

        private ChatMessage _OnNewMessage;
        [ProtoBuf.ProtoMemberAttribute(6, IsRequired = false, Name = @"OnNewMessage", DataFormat = ProtoBuf.DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public ChatMessage OnNewMessage
        {
            get { return _OnNewMessage; }
            set { _OnNewMessage = value; }
        }
        /// <summary>
        /// Same unknown-field store as in ChatMessage, kept separately for each event instance.
        /// </summary>
        private ProtoBuf.IExtension extensionObject;
        ProtoBuf.IExtension ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
        { return ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
    }

}
