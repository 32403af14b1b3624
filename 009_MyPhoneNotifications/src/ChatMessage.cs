/*
 * Defines the protobuf-net contract for one chat message: its id, text, time, attached file, reply
 * and forward links, recipients and older sender and party fields still on the wire. Each property
 * maps to a fixed ProtoMember tag, and an extension object keeps fields this class does not
 * declare so they survive a read and write. ToString gives a one-line log summary built from the
 * sender fields, PartyNew and the recipient ids.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ProtoBuf;

namespace MyPhone.Notifications;

[ProtoContract(Name = @"ChatMessage")]
public class ChatMessage : IExtensible
{
    public override string ToString()
    {
        var senderAsString = SenderNumber;
        if (!string.IsNullOrEmpty(SenderBridgeNumber))
        {
            senderAsString += "@" + SenderBridgeNumber;
        }

        senderAsString += "(" + SenderName + ")";

        // Recipient ids are joined with commas; a null IdRecipient adds an empty entry, so ids 3,
        // null, 9 print as 3,,9. The Party label shows PartyNew, not Party.
        var participants = string.Join(',', Recipients.Select(x => x.IdRecipient));
        return
            $"ChatMessage: IdConversation={IdConversation}, Party={PartyNew}, Id={Id}, Sender={senderAsString}, Recipients: {participants}";
    }

    /// <summary>
    /// Created once and exposed through a getter-only property, so Recipients is never null;
    /// protobuf-net adds decoded entries to this same list, and callers add to it rather than
    /// assign a new one.
    /// </summary>
    private readonly List<ChatRecipientRef> _Recipients = new List<ChatRecipientRef>();

    private int? _Id;

    /// <summary>
    /// The only member marked IsRequired. TwosComplement writes a plain varint, so a negative id
    /// takes ten bytes on the wire.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"Id",
        DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int? Id
    {
        get { return _Id; }
        set { _Id = value; }
    }

    private string _SenderNumber;

    /// <summary>
    /// Obsolete but still tagged, so it is still written and read; tags 2 to 5, 9, 10 and 12 stay
    /// taken and must not be reused for new fields.
    /// </summary>
    [global::System.Obsolete]
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name = @"SenderNumber",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string SenderNumber
    {
        get { return _SenderNumber; }
        set { _SenderNumber = value; }
    }

    private string _SenderName;

    [global::System.Obsolete]
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name = @"SenderName",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string SenderName
    {
        get { return _SenderName; }
        set { _SenderName = value; }
    }

    private string _SenderBridgeNumber;

    [global::System.Obsolete]
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name = @"SenderBridgeNumber",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string SenderBridgeNumber
    {
        get { return _SenderBridgeNumber; }
        set { _SenderBridgeNumber = value; }
    }

    /// <summary>
    /// A single recipient under tag 5, alongside the Recipients list under tag 14; the two are set
    /// independently.
    /// </summary>
    private ChatRecipient _Recipient;

    [global::System.Obsolete]
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name = @"Recipient",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public ChatRecipient Recipient
    {
        get { return _Recipient; }
        set { _Recipient = value; }
    }

    private string _Message;

    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name = @"Message",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Message
    {
        get { return _Message; }
        set { _Message = value; }
    }

    /// <summary>
    /// Non-nullable, so an unset time reads back as DateTime.MinValue rather than null; the same
    /// holds for EditedAt.
    /// </summary>
    private System.DateTime _Time;

    [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name = @"Time",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public System.DateTime Time
    {
        get { return _Time; }
        set { _Time = value; }
    }

    private bool? _IsNew;

    [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name = @"IsNew",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public bool? IsNew
    {
        get { return _IsNew; }
        set { _IsNew = value; }
    }

    private string _Party;

    [global::System.Obsolete]
    [global::ProtoBuf.ProtoMember(9, IsRequired = false, Name = @"Party",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Party
    {
        get { return _Party; }
        set { _Party = value; }
    }

    /// <summary>
    /// ToString prints this field under the Party label; Party itself is not printed.
    /// </summary>
    private string _PartyNew;

    [global::System.Obsolete]
    [global::ProtoBuf.ProtoMember(10, IsRequired = false, Name = @"PartyNew",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string PartyNew
    {
        get { return _PartyNew; }
        set { _PartyNew = value; }
    }

    /// <summary>
    /// Nested ChatFile message; when null it is not written.
    /// </summary>
    private ChatFile _File;

    [global::ProtoBuf.ProtoMember(11, IsRequired = false, Name = @"File",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public ChatFile File
    {
        get { return _File; }
        set { _File = value; }
    }

    private bool? _IsAnonymousActive;

    [global::System.Obsolete]
    [global::ProtoBuf.ProtoMember(12, IsRequired = false, Name = @"IsAnonymousActive",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public bool? IsAnonymousActive
    {
        get { return _IsAnonymousActive; }
        set { _IsAnonymousActive = value; }
    }

    private int? _IdConversation;

    [global::ProtoBuf.ProtoMember(13, IsRequired = false, Name = @"IdConversation",
        DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public int? IdConversation
    {
        get { return _IdConversation; }
        set { _IdConversation = value; }
    }

    /// <summary>
    /// No setter; see the backing field for how the list is filled.
    /// </summary>
    [global::ProtoBuf.ProtoMember(14, Name = @"Recipients", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public List<ChatRecipientRef> Recipients
    {
        get { return _Recipients; }
    }

    private ChatMessageType? _MessageType;

    [global::ProtoBuf.ProtoMember(15, IsRequired = false, Name = @"MessageType",
        DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public ChatMessageType? MessageType
    {
        get { return _MessageType; }
        set { _MessageType = value; }
    }

    /// <summary>
    /// MsgGid and CnvGid are strings kept beside the numeric Id and IdConversation; ToString shows
    /// only the numeric ones.
    /// </summary>
    private string _MsgGid;

    [global::ProtoBuf.ProtoMember(16, IsRequired = false, Name = @"MsgGid",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string MsgGid
    {
        get { return _MsgGid; }
        set { _MsgGid = value; }
    }

    private string _CnvGid;

    [global::ProtoBuf.ProtoMember(17, IsRequired = false, Name = @"CnvGid",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string CnvGid
    {
        get { return _CnvGid; }
        set { _CnvGid = value; }
    }

    private string _Param;

    [global::ProtoBuf.ProtoMember(18, IsRequired = false, Name = @"Param",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Param
    {
        get { return _Param; }
        set { _Param = value; }
    }

    /// <summary>
    /// Refers to another message by number here and by global id in ReplyOnMsgGid; nothing in this
    /// class keeps the two in step.
    /// </summary>
    private int? _ReplyOnIdMessage;

    [global::ProtoBuf.ProtoMember(19, IsRequired = false, Name = @"ReplyOnIdMessage",
        DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public int? ReplyOnIdMessage
    {
        get { return _ReplyOnIdMessage; }
        set { _ReplyOnIdMessage = value; }
    }

    private string _ReplyOnMsgGid;

    [global::ProtoBuf.ProtoMember(20, IsRequired = false, Name = @"ReplyOnMsgGid",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string ReplyOnMsgGid
    {
        get { return _ReplyOnMsgGid; }
        set { _ReplyOnMsgGid = value; }
    }

    private System.DateTime _EditedAt;

    [global::ProtoBuf.ProtoMember(21, IsRequired = false, Name = @"EditedAt",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public System.DateTime EditedAt
    {
        get { return _EditedAt; }
        set { _EditedAt = value; }
    }
    
    private ForwardInfo _Forwarded;

    [global::ProtoBuf.ProtoMember(22, IsRequired = false, Name = @"Forwarded",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public ForwardInfo Forwarded
    {
        get { return _Forwarded; }
        set { _Forwarded = value; }
    }

    /// <summary>
    /// Holds fields read from the wire that have no property here, so they are written back out
    /// unchanged; GetExtensionObject creates it only when createIfMissing is true.
    /// </summary>
    private IExtension extensionObject;

    IExtension IExtensible.GetExtensionObject(bool createIfMissing)
    {
        return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }
}
