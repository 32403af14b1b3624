/*
 * Defines protobuf-net message contracts for chat conversations, message status, whispers,
 * voicemail and call dropping. Each class pairs numbered ProtoMember properties with private
 * backing fields and is converted to and from the protobuf wire format by the library. Optional
 * values use nullable fields, so null means the field was absent on read and is left off on write.
 * Repeated values are get-only lists that are created with the object and filled in place during
 * deserialization. Every class keeps an extension object so that fields with unknown tags survive
 * a read followed by a write. Two classes add ToString overrides that build readable text dumps.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace MyPhone.Notifications
{
    /// <summary>
    /// Every field is optional, so an instance with nothing set serializes to an empty message and
    /// reads back with all properties null.
    /// </summary>
    [ProtoContract(Name = "RequestMyChatParties")]
    public class RequestMyChatParties : IExtensible
    {
        /// <summary>
        /// TwosComplement writes a plain varint, so a negative From or Count is valid on the wire
        /// but takes ten bytes, while null leaves tag 1 out entirely.
        /// </summary>
        [ProtoMember(1, IsRequired = false, Name = "From", DataFormat = DataFormat.TwosComplement)]
        [System.ComponentModel.DefaultValue(null)]
        public int? From
        {
            get { return _From; }
            set { _From = value; }
        }

        [ProtoMember(2, IsRequired = false, Name = "Count", DataFormat = DataFormat.TwosComplement)]
        [System.ComponentModel.DefaultValue(null)]
        public int? Count
        {
            get { return _Count; }
            set { _Count = value; }
        }

        /// <summary>
        /// Obsolete only raises compiler warnings at call sites, and the property is still
        /// serialized under tag 3. That tag number must stay reserved and must not be reused for a
        /// different field.
        /// </summary>
        [Obsolete]
        [ProtoMember(3, IsRequired = false, Name = "FillParticipants", DataFormat = DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public bool? FillParticipants
        {
            get { return _FillParticipants; }
            set { _FillParticipants = value; }
        }

        [ProtoMember(4, IsRequired = false, Name = "IsArchived", DataFormat = DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public bool? IsArchived
        {
            get { return _IsArchived; }
            set { _IsArchived = value; }
        }

        /// <summary>
        /// A null SearchString is omitted, but an empty string is written as a zero-length field,
        /// so the receiver can tell the two apart.
        /// </summary>
        [ProtoMember(5, IsRequired = false, Name = "SearchString", DataFormat = DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string SearchString
        {
            get { return _SearchString; }
            set { _SearchString = value; }
        }

        [ProtoMember(6, IsRequired = false, Name = "IsActive", DataFormat = DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public bool? IsActive
        {
            get { return _IsActive; }
            set { _IsActive = value; }
        }

        /// <summary>
        /// The nullable backing fields record whether each optional value was set: null stays null
        /// after a read when the tag was missing, and it is skipped on write.
        /// </summary>
        private int? _From;
        private int? _Count;
        private bool? _FillParticipants;
        private bool? _IsArchived;
        private string _SearchString;
        private bool? _IsActive;

        /// <summary>
        /// Stores fields whose tags this contract does not declare, so that they are written back
        /// out unchanged. It stays null until protobuf-net asks for it with createIfMissing set to
        /// true.
        /// </summary>
        private IExtension extensionObject;
        #region Implementation of IExtensible

        /// <summary>
        /// The explicit interface implementation keeps this method off the public surface.
        /// Extensible.GetExtensionObject creates the extension object lazily through the ref
        /// argument and stores it in the field.
        /// </summary>
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
        #endregion
    }

    /// <summary>
    /// Carries conversation entries and their latest messages. All three members are repeated
    /// fields, so an empty response writes no tags at all.
    /// </summary>
    [ProtoContract(Name = "ResponseMyChatParties")]
    public class ResponseMyChatParties : IExtensible
    {
        /// <summary>
        /// This property has no setter, so during deserialization protobuf-net appends decoded
        /// items to the list created below. The property is therefore never null, even though the
        /// member is obsolete.
        /// </summary>
        [Obsolete]
        [ProtoMember(1, Name = "Items", DataFormat = DataFormat.Default)]
        public List<string> Items => _Items;

        [ProtoMember(2, Name = "LastMessages", DataFormat = DataFormat.Default)]
        public List<ChatMessage> LastMessages => _LastMessages;

        [ProtoMember(3, Name = "Participants", DataFormat = DataFormat.Default)]
        public List<ChatPartyInfo> Participants => _Participants;

        /// <summary>
        /// Initializing each readonly list once per object is what makes the get-only properties
        /// work: the list instance never changes, only its contents do.
        /// </summary>
        private readonly List<string> _Items = new();

        private readonly List<ChatMessage> _LastMessages = new();

        private readonly List<ChatPartyInfo> _Participants = new();

        private IExtension extensionObject;
        #region Implementation of IExtensible

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
        #endregion

        /// <summary>
        /// Builds a multi-line text dump. It writes one header line per participant, an indented
        /// line per recipient, and then one line per last message, using StringBuilder so that long
        /// lists avoid repeated string concatenation.
        /// </summary>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("ResponseMyChatParties. Participants:");
            foreach(var chatPartyInfo in Participants)
            {
                // The PrivateName value is printed under the label Name. Each value is
                // interpolated through its own ToString, and a null reference prints as empty
                // text.
                sb.AppendLine($"IdConversation={chatPartyInfo.IdConversation}, Party={chatPartyInfo.Party}, Name={chatPartyInfo.PrivateName}, IsArchived={chatPartyInfo.IsArchived}, IsExternal={chatPartyInfo.IsExternal}, Recipients:");
                foreach(var cpc in chatPartyInfo.Recipients)
                {
                    // Each recipient line is indented three spaces and joins BridgeNumber and
                    // ExtNumber with @, replacing null parts with empty text. For example, with
                    // BridgeNumber null, ExtNumber "100" and Name null, the line starts "
                    // Ext=@100, Name=, IsRemoved=".
                    sb.Append($"   Ext={(cpc.Recipient.BridgeNumber ?? string.Empty)}@{(cpc.Recipient.ExtNumber ?? string.Empty)}, Name={(cpc.Recipient.Name ?? string.Empty)}, IsRemoved={cpc.IsRemoved}, IsWhisperer={cpc.IsWhisperer}");
                    // Ends the recipient line. Append followed by AppendLine produces the same
                    // text as a single AppendLine call.
                    sb.AppendLine();
                }
            }
            sb.AppendLine("LastMessages:");
            foreach(var chatMessage in LastMessages)
            {
                // Each message adds whatever its own ToString returns, one line per message, in
                // list order.
                sb.AppendLine(chatMessage.ToString());
            }
            return sb.ToString();
        }
    }


    /// <summary>
    /// Every field is optional. Tags 3 and 6 carry an integer id and a string CnvGid independently,
    /// and nothing in this class requires either one or ties the two together.
    /// </summary>
    [ProtoContract(Name = "RequestCreateConversation")]
    public class RequestCreateConversation : IExtensible
    {
        [ProtoMember(1, IsRequired = false, Name = "Party", DataFormat = DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string Party
        {
            get { return _Party; }
            set { _Party = value; }
        }

        [ProtoMember(2, IsRequired = false, Name = "PublicName", DataFormat = DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string PublicName
        {
            get { return _PublicName; }
            set { _PublicName = value; }
        }

        [ProtoMember(3, IsRequired = false, Name = "IdConversation", DataFormat = DataFormat.TwosComplement)]
        [System.ComponentModel.DefaultValue(null)]
        public int? IdConversation
        {
            get { return _IdConversation; }
            set { _IdConversation = value; }
        }

        [ProtoMember(4, IsRequired = false, Name = "PrivateName", DataFormat = DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string PrivateName
        {
            get { return _PrivateName; }
            set { _PrivateName = value; }
        }

        /// <summary>
        /// UserData is an opaque string as far as this class is concerned. It is copied to and from
        /// the wire without any parsing.
        /// </summary>
        [ProtoMember(5, IsRequired = false, Name = "UserData", DataFormat = DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string UserData
        {
            get { return _UserData; }
            set { _UserData = value; }
        }

        [ProtoMember(6, IsRequired = false, Name = "CnvGid", DataFormat = DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string CnvGid
        {
            get { return _CnvGid; }
            set { _CnvGid = value; }
        }

        private string _Party;
        private string _PublicName;
        private int? _IdConversation;
        private string _PrivateName;
        private string _UserData;
        private string _CnvGid;

        private IExtension extensionObject;
        #region Implementation of IExtensible

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
        #endregion
    }

    /// <summary>
    /// Wraps a single nested ChatPartyInfo message together with an IsNew flag. Both are optional,
    /// so either one can be absent after a read.
    /// </summary>
    [ProtoContract(Name = "ResponseConversationInfo")]
    public class ResponseConversationInfo : IExtensible
    {
        [ProtoMember(1, IsRequired = false, Name = "Conversation", DataFormat = DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public ChatPartyInfo Conversation
        {
            get { return _Conversation; }
            set { _Conversation = value; }
        }

        [ProtoMember(2, IsRequired = false, Name = "IsNew", DataFormat = DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public bool? IsNew
        {
            get { return _IsNew; }
            set { _IsNew = value; }
        }

        private ChatPartyInfo _Conversation;
        private bool? _IsNew;

        private IExtension extensionObject;
        #region Implementation of IExtensible

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
        #endregion

        public override string ToString()
        {
            // String interpolation turns a null Conversation into empty text, so the result is
            // then just the prefix. Otherwise the text comes from the ToString of ChatPartyInfo.
            return $"ResponseConversationInfo.Conversation={Conversation}";
        }
    }

    /// <summary>
    /// Carries two repeated fields. The obsolete string list still occupies tag 1, and the integer
    /// ids travel under tag 2.
    /// </summary>
    [ProtoContract(Name = "RequestDeleteChat")]
    public class RequestDeleteChat : IExtensible
    {
        [Obsolete]
        [ProtoMember(1, Name = "Items", DataFormat = DataFormat.Default)]
        public List<string> Items => _Items;

        /// <summary>
        /// Ids are written as varints and appended on read in the order they were sent. The list
        /// keeps duplicates and does no checking of its own.
        /// </summary>
        [ProtoMember(2, Name = "ConversationIds", DataFormat = DataFormat.TwosComplement)]
        public List<int?> ConversationIds => _ConversationIds;

        private readonly List<string> _Items = new();

        private readonly List<int?> _ConversationIds = new();
        private IExtension extensionObject;

        #region Implementation of IExtensible

        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref extensionObject, createIfMissing);

        #endregion
    }

    /// <summary>
    /// IdConversation is the only required member. Every other field is optional and is sent only
    /// when it is set.
    /// </summary>
    [ProtoContract(Name = "RequestUpdateConversation")]
    public class RequestUpdateConversation : IExtensible
    {
        /// <summary>
        /// Tag 1 is marked IsRequired and therefore has no DefaultValue attribute. Its nullable
        /// type still lets an instance hold null before a caller fills it in.
        /// </summary>
        [ProtoMember(1, IsRequired = true, Name = "IdConversation", DataFormat = DataFormat.TwosComplement)]
        public int? IdConversation
        {
            get { return _IdConversation; }
            set { _IdConversation = value; }
        }

        /// <summary>
        /// Each optional field left null is omitted from the message. The receiver can therefore
        /// tell an untouched field apart from one explicitly set to false or to empty text.
        /// </summary>
        [ProtoMember(2, IsRequired = false, Name = "IsArchived", DataFormat = DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public bool? IsArchived
        {
            get { return _IsArchived; }
            set { _IsArchived = value; }
        }

        [ProtoMember(3, IsRequired = false, Name = "PrivateName", DataFormat = DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string PrivateName
        {
            get { return _PrivateName; }
            set { _PrivateName = value; }
        }

        [ProtoMember(4, IsRequired = false, Name = "PublicName", DataFormat = DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string PublicName
        {
            get { return _PublicName; }
            set { _PublicName = value; }
        }

        /// <summary>
        /// A repeated ChatRecipientEx message field. An empty list writes nothing for tag 5, and on
        /// read each decoded entry is appended to the existing list.
        /// </summary>
        [ProtoMember(5, Name = "ParticipantUpdates", DataFormat = DataFormat.Default)]
        public List<ChatRecipientEx> ParticipantUpdates => _ParticipantUpdates;

        private int? _IdConversation;
        private bool? _IsArchived;
        private string _PrivateName;
        private string _PublicName;

        private readonly List<ChatRecipientEx> _ParticipantUpdates = new();
        private IExtension extensionObject;

        #region Implementation of IExtensible

        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref extensionObject, createIfMissing);

        #endregion
    }

    /// <summary>
    /// Holds only a list of CnvGid strings. When the list is empty, the serialized message is empty
    /// apart from any preserved extension fields.
    /// </summary>
    [ProtoContract(Name = "RequestGetConversations")]
    public class RequestGetConversations : IExtensible
    {
        [ProtoMember(1, Name = "CnvGids", DataFormat = DataFormat.Default)]
        public List<string> CnvGids => _CnvGids;

        private readonly List<string> _CnvGids = new();

        private IExtension extensionObject;
        #region Implementation of IExtensible

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
        #endregion
    }

    /// <summary>
    /// A single repeated ChatPartyInfo field. Conversations is never null, and it is empty when tag
    /// 1 is absent.
    /// </summary>
    [ProtoContract(Name = "ResponseGetConversations")]
    public class ResponseGetConversations : IExtensible
    {
        [ProtoMember(1, Name = "Conversations", DataFormat = DataFormat.Default)]
        public List<ChatPartyInfo> Conversations => _Conversations;

        private readonly List<ChatPartyInfo> _Conversations = new();

        private IExtension extensionObject;

        #region Implementation of IExtensible

        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref extensionObject, createIfMissing);

        #endregion
    }

    /// <summary>
    /// Pairs a required conversation id with an optional nested ChatRecipient. When Participant is
    /// non-null, it is written as a length-delimited sub-message.
    /// </summary>
    [ProtoContract(Name = "RequestTransferChatTo")]
    public class RequestTransferChatTo : IExtensible
    {
        [ProtoMember(1, IsRequired = true, Name = "IdConversation", DataFormat = DataFormat.TwosComplement)]
        public int? IdConversation
        {
            get { return _IdConversation; }
            set { _IdConversation = value; }
        }

        [ProtoMember(2, IsRequired = false, Name = "Participant", DataFormat = DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public ChatRecipient Participant
        {
            get { return _Participant; }
            set { _Participant = value; }
        }

        private int? _IdConversation;

        private ChatRecipient _Participant;

        private IExtension extensionObject;
        #region Implementation of IExtensible

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
        #endregion
    }

    /// <summary>
    /// Carries only a required conversation id. IsRequired means tag 1 has no DefaultValue
    /// attribute.
    /// </summary>
    [ProtoContract(Name = "RequestAgentTakesOverChat")]
    public class RequestAgentTakesOverChat : IExtensible
    {
        [ProtoMember(1, IsRequired = true, Name = "IdConversation", DataFormat = DataFormat.TwosComplement)]
        public int? IdConversation
        {
            get { return _IdConversation; }
            set { _IdConversation = value; }
        }

        private int? _IdConversation;

        private IExtension extensionObject;
        #region Implementation of IExtensible

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
        #endregion
    }

    /// <summary>
    /// Unlike the update and transfer requests, IdConversation here is optional. All three fields
    /// may be absent.
    /// </summary>
    [ProtoContract(Name = "RequestCloseConversation")]
    public class RequestCloseConversation : IExtensible
    {
        [ProtoMember(1, IsRequired = false, Name = "IdConversation", DataFormat = DataFormat.TwosComplement)]
        [System.ComponentModel.DefaultValue(null)]
        public int? IdConversation
        {
            get { return _IdConversation; }
            set { _IdConversation = value; }
        }

        [ProtoMember(2, IsRequired = false, Name = "IsHandled", DataFormat = DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public bool? IsHandled
        {
            get { return _IsHandled; }
            set { _IsHandled = value; }
        }

        /// <summary>
        /// CloseReason is a plain nullable int here. AnonymousSessionClosed carries the
        /// ExternalChatCloseReason enum at its own tag 2, and both encode as varints.
        /// </summary>
        [ProtoMember(3, IsRequired = false, Name = "CloseReason", DataFormat = DataFormat.TwosComplement)]
        [System.ComponentModel.DefaultValue(null)]
        public int? CloseReason
        {
            get { return _CloseReason;}
            set { _CloseReason = value; }
        }

        private int? _IdConversation;
        private bool? _IsHandled;
        private int? _CloseReason;

        private IExtension extensionObject;
        #region Implementation of IExtensible

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
        #endregion
    }

    /// <summary>
    /// Carries an optional conversation id and an optional enum close reason. Either one may be
    /// missing after a read.
    /// </summary>
    [ProtoContract(Name = "AnonymousSessionClosed")]
    public class AnonymousSessionClosed : IExtensible
    {
        [ProtoMember(1, IsRequired = false, Name = "IdConversation", DataFormat = DataFormat.TwosComplement)]
        [System.ComponentModel.DefaultValue(null)]
        public int? IdConversation
        {
            get { return _IdConversation; }
            set { _IdConversation = value; }
        }

        /// <summary>
        /// The enum is written as a varint of its underlying numeric value, so the numbering of
        /// ExternalChatCloseReason members is part of the wire contract.
        /// </summary>
        [ProtoMember(2, IsRequired = false, Name = "CloseReason", DataFormat = DataFormat.TwosComplement)]
        [System.ComponentModel.DefaultValue(null)]
        public ExternalChatCloseReason? CloseReason
        {
            get { return _CloseReason; }
            set { _CloseReason = value; }
        }

        private int? _IdConversation;
        private ExternalChatCloseReason? _CloseReason;

        private IExtension extensionObject;
        #region Implementation of IExtensible

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
        #endregion
    }

    /// <summary>
    /// Identifies messages in two parallel repeated fields: integer ids under tag 1 and string gids
    /// under tag 4. The class does not require the two lists to match in length or order.
    /// </summary>
    [ProtoContract(Name = "NotificationChatMessageStatus")]
    public class NotificationChatMessageStatus : IExtensible
    {
        [ProtoMember(1, Name = "IdMessage", DataFormat = DataFormat.TwosComplement)]
        public List<int?> IdMessage => _IdMessage;

        /// <summary>
        /// A single nested ChatRecipientRef that applies to the whole notice rather than to each
        /// listed message. It is omitted when null.
        /// </summary>
        [ProtoMember(2, IsRequired = false, Name = "RecipientStatus", DataFormat = DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public ChatRecipientRef RecipientStatus
        {
            get { return _RecipientStatus; }
            set { _RecipientStatus = value; }
        }

        [ProtoMember(3, IsRequired = false, Name = "IdConversation", DataFormat = DataFormat.TwosComplement)]
        [System.ComponentModel.DefaultValue(null)]
        public int? IdConversation
        {
            get { return _IdConversation; }
            set { _IdConversation = value; }
        }

        [ProtoMember(4, Name = "MsgGid", DataFormat = DataFormat.Default)]
        public List<string> MsgGid => _MsgGid;

        /// <summary>
        /// CnvGid and SenderGid are independent optional strings. A null value is left off the
        /// wire, and an empty string is sent as an empty field.
        /// </summary>
        [ProtoMember(5, IsRequired = false, Name = "CnvGid", DataFormat = DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string CnvGid
        {
            get { return _CnvGid; }
            set { _CnvGid = value; }
        }

        [ProtoMember(6, IsRequired = false, Name = "SenderGid", DataFormat = DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string SenderGid
        {
            get { return _SenderGid; }
            set { _SenderGid = value; }
        }

        private readonly List<int?> _IdMessage = new();

        private ChatRecipientRef _RecipientStatus;

        private int? _IdConversation;

        private readonly List<string> _MsgGid = new();

        private string _CnvGid;

        private string _SenderGid;

        private IExtension extensionObject;

        #region Implementation of IExtensible

        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref extensionObject, createIfMissing);

        #endregion
    }

    /// <summary>
    /// The conversation id is required, and the text, the file name and the reply reference are
    /// each optional. Nothing in the class enforces that Message or FileName is present.
    /// </summary>
    [ProtoContract(Name = "RequestWhisperMessage")]
    public class RequestWhisperMessage : IExtensible
    {
        [ProtoMember(1, IsRequired = true, Name = "IdConversation", DataFormat = DataFormat.TwosComplement)]
        public int? IdConversation
        {
            get { return _IdConversation; }
            set { _IdConversation = value; }
        }

        [ProtoMember(2, IsRequired = false, Name = "Message", DataFormat = DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string Message
        {
            get { return _Message; }
            set { _Message = value; }
        }

        [ProtoMember(3, IsRequired = false, Name = "FileName", DataFormat = DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string FileName
        {
            get { return _FileName; }
            set { _FileName = value; }
        }

        /// <summary>
        /// ReplyOnIdMessage is an optional varint. When it is null, tag 4 is not written at all.
        /// </summary>
        [ProtoMember(4, IsRequired = false, Name = "ReplyOnIdMessage", DataFormat = DataFormat.TwosComplement)]
        [System.ComponentModel.DefaultValue(null)]
        public int? ReplyOnIdMessage
        {
            get { return _ReplyOnIdMessage; }
            set { _ReplyOnIdMessage = value; }
        }

        private int? _IdConversation;

        private string _Message;

        private string _FileName;

        private int? _ReplyOnIdMessage;

        private IExtension extensionObject;
        #region Implementation of IExtensible

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
        #endregion
    }

    /// <summary>
    /// Both fields are marked required. Id names the voicemail and IsHeard carries the flag value,
    /// which can be true or false.
    /// </summary>
    [ProtoContract(Name = "RequestSetVoiceMailHeard")]
    public class RequestSetVoiceMailHeard : IExtensible
    {
        [ProtoMember(1, IsRequired = true, Name = "Id", DataFormat = DataFormat.TwosComplement)]
        public int? Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        [ProtoMember(2, IsRequired = true, Name = "IsHeard", DataFormat = DataFormat.Default)]
        public bool? IsHeard
        {
            get { return _IsHeard; }
            set { _IsHeard = value; }
        }

        private int? _Id;

        private bool? _IsHeard;

        private IExtension extensionObject;
        #region Implementation of IExtensible

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
        #endregion
    }


    /// <summary>
    /// Carries a single required Id as well as a repeated Ids list. The class neither merges nor
    /// checks them, so it is up to the receiver how the two combine.
    /// </summary>
    [ProtoContract(Name = "RequestDeleteVoiceMail")]
    public class RequestDeleteVoiceMail : IExtensible
    {
        [ProtoMember(1, IsRequired = true, Name = "Id", DataFormat = DataFormat.TwosComplement)]
        public int? Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        [ProtoMember(2, Name = "Ids", DataFormat = DataFormat.TwosComplement)]
        public List<int?> Ids => _Ids;

        private int? _Id;

        private readonly List<int?> _Ids = new();

        private IExtension extensionObject;
        #region Implementation of IExtensible

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
        #endregion
    }

    /// <summary>
    /// Carries only a required voicemail id.
    /// </summary>
    [ProtoContract(Name = "RequestPlayVoiceMail")]
    public class RequestPlayVoiceMail : IExtensible
    {
        [ProtoMember(1, IsRequired = true, Name = "Id", DataFormat = DataFormat.TwosComplement)]
        public int? Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        private int? _Id;

        private IExtension extensionObject;
        #region Implementation of IExtensible

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
        #endregion
    }

    /// <summary>
    /// LocalConnectionId and IsLocal are required. The optional ActionIfRinging travels under tag
    /// 3.
    /// </summary>
    [ProtoContract(Name = "RequestDropCall")]
    public class RequestDropCall : IExtensible
    {
        [ProtoMember(1, IsRequired = true, Name = "LocalConnectionId", DataFormat = DataFormat.TwosComplement)]
        public int? LocalConnectionId
        {
            get { return _LocalConnectionId; }
            set { _LocalConnectionId = value; }
        }

        [ProtoMember(2, IsRequired = true, Name = "IsLocal", DataFormat = DataFormat.Default)]
        public bool? IsLocal
        {
            get { return _IsLocal; }
            set { _IsLocal = value; }
        }

        /// <summary>
        /// ActionIfRinging is an optional RejectAction enum, encoded as the varint of its numeric
        /// value. When it is null, the field is omitted and the receiver sees no value.
        /// </summary>
        [ProtoMember(3, IsRequired = false, Name = "ActionIfRinging", DataFormat = DataFormat.TwosComplement)]
        [System.ComponentModel.DefaultValue(null)]
        public RejectAction? ActionIfRinging
        {
            get { return _ActionIfRinging; }
            set { _ActionIfRinging = value; }
        }

        private int? _LocalConnectionId;

        private bool? _IsLocal;

        private RejectAction? _ActionIfRinging;

        private IExtension extensionObject;
        #region Implementation of IExtensible

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
        #endregion
    }

    /// <summary>
    /// Success is required, while Message and LocalConnectionId are optional. The result can
    /// therefore carry a connection id and explanatory text alongside the flag.
    /// </summary>
    [ProtoContract(Name = "ResponseCallControl")]
    public class ResponseCallControl : IExtensible
    {
        [ProtoMember(1, IsRequired = true, Name = "Success", DataFormat = DataFormat.Default)]
        public bool? Success
        {
            get { return _Success; }
            set { _Success = value; }
        }

        [ProtoMember(2, IsRequired = false, Name = "Message", DataFormat = DataFormat.Default)]
        [System.ComponentModel.DefaultValue(null)]
        public string Message
        {
            get { return _Message; }
            set { _Message = value; }
        }

        [ProtoMember(3, IsRequired = false, Name = "LocalConnectionId", DataFormat = DataFormat.TwosComplement)]
        [System.ComponentModel.DefaultValue(null)]
        public int? LocalConnectionId
        {
            get { return _LocalConnectionId; }
            set { _LocalConnectionId = value; }
        }

        private bool? _Success;

        private string _Message;

        private int? _LocalConnectionId;

        private IExtension extensionObject;
        #region Implementation of IExtensible

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
        #endregion
    }
}
