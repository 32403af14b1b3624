/*
 * Defines the protobuf-net message classes that carry chat operations between peers: requests to
 * send text or files, edit a message, set an emoji, fetch messages and mark them received, plus
 * notifications of edits and file transfer progress. Each class stores values in private backing
 * fields and maps each property to a fixed field number through ProtoMember. Those numbers, not
 * the property names, are the wire contract, so renaming a property is harmless but renumbering a
 * tag or changing a DataFormat breaks existing peers. Messages nest: the progress notification
 * embeds a ChatFile, ResponseMyMessages holds ChatMessage entries, and the change notification
 * lists ChatRecipientRef entries. Every class implements IExtensible, so fields it does not know
 * are kept and written back when the object is re-serialized.
 */
using System;

namespace MyPhone.Notifications
{
  [global::ProtoBuf.ProtoContract(Name=@"RequestSetMessageEmoji")]
  public partial class RequestSetMessageEmoji : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// The message being reacted to can be named two ways: MsgGid as a string under tag 1, and
    /// IdMessage as a number under tag 4. A sender fills whichever it has, so a reader has to
    /// expect either one to be null.
    /// </summary>
    private string _MsgGid;
    private string _MemberGid;
    private string _Emoji;
    private int? _IdMessage;
    
    /// <summary>
    /// Tag 1 is what identifies this value on the wire. With IsRequired false and a null default, a
    /// null MsgGid is left out of the output entirely.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"MsgGid", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string MsgGid
    {
      get { return _MsgGid; }
      set { _MsgGid = value; }
    }
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"MemberGid", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string MemberGid
    {
      get { return _MemberGid; }
      set { _MemberGid = value; }
    }
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"Emoji", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Emoji
    {
      get { return _Emoji; }
      set { _Emoji = value; }
    }
    /// <summary>
    /// TwosComplement writes the int as a plain varint: an id of 300 takes two bytes, but a
    /// negative id takes ten. A null IdMessage leaves tag 4 out of the message.
    /// </summary>
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"IdMessage", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]

    [global::System.ComponentModel.DefaultValue(default(string))]
    public int? IdMessage
    {
      get { return _IdMessage; }
      set { _IdMessage = value; }
    }
    /// <summary>
    /// Holds any fields read from the wire that have no matching ProtoMember here, so that a round
    /// trip through this class does not drop them.
    /// </summary>
    private global::ProtoBuf.IExtension extensionObject;
    /// <summary>
    /// Hands the call to protobuf-net through the ref, which allocates extensionObject only when
    /// createIfMissing is true. A message with no unknown fields therefore carries no extra object.
    /// </summary>
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContract(Name=@"RequestEditChatMessage")]
  public partial class RequestEditChatMessage : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Here IdMessage is tag 1 and MsgGid is tag 2, the reverse of RequestSetMessageEmoji. Values
    /// copied between these classes must be matched by name, never by tag number.
    /// </summary>
    private int? _IdMessage;
    private string _MsgGid;
    private string _Message;
    
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"IdMessage", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]

    [global::System.ComponentModel.DefaultValue(default(string))]
    public int? IdMessage
    {
      get { return _IdMessage; }
      set { _IdMessage = value; }
    }
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"MsgGid", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string MsgGid
    {
      get { return _MsgGid; }
      set { _MsgGid = value; }
    }
    /// <summary>
    /// Message carries the replacement text. A null string is left off the wire, while an empty
    /// string is written as a zero-length field, so a reader can tell the two apart.
    /// </summary>
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"Message", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Message
    {
      get { return _Message; }
      set { _Message = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  
  [global::ProtoBuf.ProtoContract(Name=@"NotificationChatMessageChanged")]
  public partial class NotificationChatMessageChanged : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// The list is created with the object and the property has no setter, so it is never null.
    /// Deserialization adds entries into this same instance, and callers must add to it rather than
    /// assign a new list.
    /// </summary>
    private global::System.Collections.Generic.List<ChatRecipientRef> _Recipients = new global::System.Collections.Generic.List<ChatRecipientRef>();
    
    private int? _IdMessage;
    private string _MsgGid;
    private int? _IdConversation;
    private string _CnvGid;
    private string _Message;
    /// <summary>
    /// EditedAt is a non-nullable DateTime, so when tag 7 is absent it keeps default(DateTime),
    /// which is DateTime.MinValue, instead of reading as null.
    /// </summary>
    private DateTime _EditedAt;
    
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"IdMessage", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]

    [global::System.ComponentModel.DefaultValue(default(string))]
    public int? IdMessage
    {
      get { return _IdMessage; }
      set { _IdMessage = value; }
    }
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"MsgGid", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string MsgGid
    {
      get { return _MsgGid; }
      set { _MsgGid = value; }
    }
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"IdConversation", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]

    [global::System.ComponentModel.DefaultValue(default(string))]
    public int? IdConversation
    {
      get { return _IdConversation; }
      set { _IdConversation = value; }
    }
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"CnvGid", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string CnvGid
    {
      get { return _CnvGid; }
      set { _CnvGid = value; }
    }
    /// <summary>
    /// A repeated field with no DefaultValue: each recipient is written as its own length-prefixed
    /// entry under tag 5, and an empty list writes nothing.
    /// </summary>
    [global::ProtoBuf.ProtoMember(5, Name=@"Recipients", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<ChatRecipientRef> Recipients
    {
      get { return _Recipients; }
    }
  
    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name=@"Message", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Message
    {
      get { return _Message; }
      set { _Message = value; }
    }
    /// <summary>
    /// DataFormat.Default uses protobuf-net's own DateTime encoding, so a peer must decode tag 7
    /// with the same scheme.
    /// </summary>
    [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name=@"EditedAt", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public DateTime EditedAt
    {
      get { return _EditedAt; }
      set { _EditedAt = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContract(Name=@"ForwardInfo")]
  public partial class ForwardInfo : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// ForwardInfo carries a single optional number. When OriginalMsgId is null the serialized
    /// message is empty, apart from any preserved unknown fields.
    /// </summary>
    private int? _OriginalMsgId;
    
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"OriginalMsgId", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]

    [global::System.ComponentModel.DefaultValue(default(string))]
    public int? OriginalMsgId
    {
      get { return _OriginalMsgId; }
      set { _OriginalMsgId = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContract(Name=@"ChatFile")]
  public partial class ChatFile : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Every ChatFile field is nullable or a reference, so each one is written only when set. A
    /// sender can therefore send a partial ChatFile carrying just the values it has.
    /// </summary>
    private string _FileName;
    private string _FileLink;
    /// <summary>
    /// ChatFileState and FileType are enums written with TwosComplement, so their underlying
    /// integer values go on the wire. Renumbering an enum member changes what existing peers read.
    /// </summary>
    private ChatFileState? _FileState;
    /// <summary>
    /// FixedSize writes a float as exactly four bytes under tag 4, whatever the value, instead of
    /// as a varint.
    /// </summary>
    private float? _Progress;
    private bool? _HasPreview;
    /// <summary>
    /// FileSize is an unsigned varint. For example, 1,048,576 needs 21 bits, which fit in three
    /// 7-bit varint bytes.
    /// </summary>
    private ulong? _FileSize;
    private int? _Width;
    private int? _Height;
    private FileType? _Type;
    private string _Format;
    private int? _DurationMs;
    
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"FileName", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string FileName
    {
      get { return _FileName; }
      set { _FileName = value; }
    }
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"FileLink", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string FileLink
    {
      get { return _FileLink; }
      set { _FileLink = value; }
    }
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"FileState", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]

    [global::System.ComponentModel.DefaultValue(default(string))]
    public ChatFileState? FileState
    {
      get { return _FileState; }
      set { _FileState = value; }
    }
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"Progress", DataFormat = global::ProtoBuf.DataFormat.FixedSize)]

    [global::System.ComponentModel.DefaultValue(default(string))]
    public float? Progress
    {
      get { return _Progress; }
      set { _Progress = value; }
    }
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"HasPreview", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public bool? HasPreview
    {
      get { return _HasPreview; }
      set { _HasPreview = value; }
    }
    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name=@"FileSize", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]

    [global::System.ComponentModel.DefaultValue(default(string))]
    public ulong? FileSize
    {
      get { return _FileSize; }
      set { _FileSize = value; }
    }
    [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name=@"Width", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]

    [global::System.ComponentModel.DefaultValue(default(string))]
    public int? Width
    {
      get { return _Width; }
      set { _Width = value; }
    }
    [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name=@"Height", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]

    [global::System.ComponentModel.DefaultValue(default(string))]
    public int? Height
    {
      get { return _Height; }
      set { _Height = value; }
    }
    [global::ProtoBuf.ProtoMember(9, IsRequired = false, Name=@"Type", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]

    [global::System.ComponentModel.DefaultValue(default(string))]
    public FileType? Type
    {
      get { return _Type; }
      set { _Type = value; }
    }
    [global::ProtoBuf.ProtoMember(10, IsRequired = false, Name=@"Format", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Format
    {
      get { return _Format; }
      set { _Format = value; }
    }
    [global::ProtoBuf.ProtoMember(11, IsRequired = false, Name=@"DurationMs", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]

    [global::System.ComponentModel.DefaultValue(default(string))]
    public int? DurationMs
    {
      get { return _DurationMs; }
      set { _DurationMs = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContract(Name=@"NotificationChatFileProgress")]
  public partial class NotificationChatFileProgress : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// A null Party or File is left out of the message. Only Id is marked required in this class.
    /// </summary>
    private int? _Id;
    
    private string _Party;
    
    /// <summary>
    /// File is embedded as a length-prefixed ChatFile sub-message under tag 3. Its own unset fields
    /// are omitted inside that payload.
    /// </summary>
    private ChatFile _File;
    private int? _IdConversation;

    /// <summary>
    /// Id is the only member here with IsRequired = true and no DefaultValue, so any value it
    /// holds, including zero, is written under tag 1.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int? Id
    {
      get { return _Id; }
      set { _Id = value; }
    }
    /// <summary>
    /// Obsolete only produces compiler warnings where C# code uses Party. protobuf-net still reads
    /// and writes it under tag 2.
    /// </summary>
    [global::System.Obsolete()]
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"Party", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Party
    {
      get { return _Party; }
      set { _Party = value; }
    }
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"File", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public ChatFile File
    {
      get { return _File; }
      set { _File = value; }
    }
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"IdConversation", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]

    [global::System.ComponentModel.DefaultValue(default(string))]
    public int? IdConversation
    {
      get { return _IdConversation; }
      set { _IdConversation = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContract(Name=@"RequestSendChatMessage")]
  public partial class RequestSendChatMessage : global::ProtoBuf.IExtensible
  {
    
    /// <summary>
    /// Every member of RequestSendChatMessage is marked Obsolete. The class still serializes tags 1
    /// to 3 unchanged, so peers that send it can still be read.
    /// </summary>
    private string _Message;
    /// <summary>
    /// A getter-only list created with the object. Deserialization appends to it, and each
    /// ChatRecipient is written as its own entry under tag 2.
    /// </summary>
    private global::System.Collections.Generic.List<ChatRecipient> _Recipients = new global::System.Collections.Generic.List<ChatRecipient>();
    private string _SipFrom;

    [global::System.Obsolete()]
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"Message", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Message
    {
      get { return _Message; }
      set { _Message = value; }
    }
    [global::System.Obsolete()]
    [global::ProtoBuf.ProtoMember(2, Name=@"Recipients", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<ChatRecipient> Recipients
    {
      get { return _Recipients; }
    }
  
    [global::System.Obsolete()]
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"SipFrom", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string SipFrom
    {
      get { return _SipFrom; }
      set { _SipFrom = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContract(Name=@"RequestSendChatMessageToConversation")]
  public partial class RequestSendChatMessageToConversation : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// The conversation is named only by number here, under required tag 1. The reply target may be
    /// given by numeric id under tag 3 or by gid under tag 4.
    /// </summary>
    private int? _IdConversation;
    
    private string _Message;
    /// <summary>
    /// When both reply fields are null, tags 3 and 4 are absent from the output. Setting both sends
    /// both, and this class does nothing to check that they refer to the same message.
    /// </summary>
    private int? _ReplyOnIdMessage;
    private string _ReplyOnMsgGid;

    /// <summary>
    /// IsRequired = true with no DefaultValue means that any value IdConversation holds, including
    /// zero, is serialized.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"IdConversation", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int? IdConversation
    {
      get { return _IdConversation; }
      set { _IdConversation = value; }
    }
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"Message", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Message
    {
      get { return _Message; }
      set { _Message = value; }
    }
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"ReplyOnIdMessage", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]

    [global::System.ComponentModel.DefaultValue(default(string))]
    public int? ReplyOnIdMessage
    {
      get { return _ReplyOnIdMessage; }
      set { _ReplyOnIdMessage = value; }
    }
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"ReplyOnMsgGid", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string ReplyOnMsgGid
    {
      get { return _ReplyOnMsgGid; }
      set { _ReplyOnMsgGid = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContract(Name=@"RequestSendChatFile")]
  public partial class RequestSendChatFile : global::ProtoBuf.IExtensible
  {
     

    /// <summary>
    /// Name is the only required member, tag 1. The reference is held as a plain string, so a null
    /// Name is still possible in memory.
    /// </summary>
    private string _Name;
    private string _Party;

    /// <summary>
    /// The reply fields use tags 6 and 7 here but tags 3 and 4 in
    /// RequestSendChatMessageToConversation. Moving values between the two classes must go by
    /// property name.
    /// </summary>
    private int? _IdConversation;
    private int? _IdSender;
    private string _Message;
    private int? _ReplyOnIdMessage;
    private string _ReplyOnMsgGid;
    /// <summary>
    /// MsgGid under tag 8 is the only message gid a caller supplies among the send requests here.
    /// </summary>
    private string _MsgGid;

    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Name", DataFormat = global::ProtoBuf.DataFormat.Default)]

    public string Name
    {
      get { return _Name; }
      set { _Name = value; }
    }
    [global::System.Obsolete()]
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"Party", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Party
    {
      get { return _Party; }
      set { _Party = value; }
    }

    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"IdConversation", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]

    [global::System.ComponentModel.DefaultValue(default(string))]
    public int? IdConversation
    {
      get { return _IdConversation; }
      set { _IdConversation = value; }
    }
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"IdSender", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]

    [global::System.ComponentModel.DefaultValue(default(string))]
    public int? IdSender
    {
      get { return _IdSender; }
      set { _IdSender = value; }
    }
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"Message", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Message
    {
      get { return _Message; }
      set { _Message = value; }
    }
    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name=@"ReplyOnIdMessage", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]

    [global::System.ComponentModel.DefaultValue(default(string))]
    public int? ReplyOnIdMessage
    {
      get { return _ReplyOnIdMessage; }
      set { _ReplyOnIdMessage = value; }
    }
    [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name=@"ReplyOnMsgGid", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string ReplyOnMsgGid
    {
      get { return _ReplyOnMsgGid; }
      set { _ReplyOnMsgGid = value; }
    }
    [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name=@"MsgGid", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string MsgGid
    {
      get { return _MsgGid; }
      set { _MsgGid = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContract(Name=@"RequestGetMyMessages")]
  public partial class RequestGetMyMessages : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// All four members are marked Obsolete, but they still map to tags 1 to 4 for peers that send
    /// this request.
    /// </summary>
    private bool ? _OnlyNew;
    private string _FromNumber;
    private string _FromBridgeNumber;
    /// <summary>
    /// StartingFrom is a non-nullable DateTime, so it always holds a value. When tag 4 is absent,
    /// the value stays DateTime.MinValue.
    /// </summary>
    private DateTime _StartingFrom;

    [global::System.Obsolete()]
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"OnlyNew", DataFormat = global::ProtoBuf.DataFormat.Default)]

    public bool? OnlyNew
    {
      get { return _OnlyNew; }
      set { _OnlyNew = value; }
    }
    [global::System.Obsolete()]
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"FromNumber", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string FromNumber
    {
      get { return _FromNumber; }
      set { _FromNumber = value; }
    }
    [global::System.Obsolete()]
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"FromBridgeNumber", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string FromBridgeNumber
    {
      get { return _FromBridgeNumber; }
      set { _FromBridgeNumber = value; }
    }
    [global::System.Obsolete()]
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"StartingFrom", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public DateTime StartingFrom
    {
      get { return _StartingFrom; }
      set { _StartingFrom = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContract(Name=@"RequestGetMyLastMessages")]
  public partial class RequestGetMyLastMessages : global::ProtoBuf.IExtensible
  {
    private string _Party;
    /// <summary>
    /// Count, StartFromId and IdConversation are nullable, so the request can leave out any of
    /// them. How an omitted value is handled is up to the receiver.
    /// </summary>
    private int? _Count;
    private int? _StartFromId;
    /// <summary>
    /// IdConversation is tag 4 here but tag 1 in RequestGetQMLastMessages, while Count (2) and
    /// StartFromId (3) share tags across both classes.
    /// </summary>
    private int? _IdConversation;

    [global::System.Obsolete()]
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"Party", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Party
    {
      get { return _Party; }
      set { _Party = value; }
    }
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"Count", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]

    [global::System.ComponentModel.DefaultValue(default(string))]
    public int? Count
    {
      get { return _Count; }
      set { _Count = value; }
    }
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"StartFromId", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]

    [global::System.ComponentModel.DefaultValue(default(string))]
    public int? StartFromId
    {
      get { return _StartFromId; }
      set { _StartFromId = value; }
    }
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"IdConversation", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]

    [global::System.ComponentModel.DefaultValue(default(string))]
    public int? IdConversation
    {
      get { return _IdConversation; }
      set { _IdConversation = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContract(Name=@"RequestGetMessages")]
  public partial class RequestGetMessages : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// A getter-only list of nullable ints, each written as a varint entry under tag 1. It is
    /// appended to on read and never replaced.
    /// </summary>
    private global::System.Collections.Generic.List<int?> _Ids = new global::System.Collections.Generic.List<int?>();
    [global::ProtoBuf.ProtoMember(1, Name=@"Ids", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]

    public global::System.Collections.Generic.List<int?> Ids
    {
      get { return _Ids; }
    }
  
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContract(Name=@"RequestGetQMLastMessages")]
  public partial class RequestGetQMLastMessages : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// This has the same three paging values as RequestGetMyLastMessages, without the Party field,
    /// but with IdConversation moved to tag 1.
    /// </summary>
    private int? _IdConversation;
    private int? _Count;

    private int? _StartFromId;

    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"IdConversation", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]

    [global::System.ComponentModel.DefaultValue(default(string))]
    public int? IdConversation
    {
      get { return _IdConversation; }
      set { _IdConversation = value; }
    }
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"Count", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]

    [global::System.ComponentModel.DefaultValue(default(string))]
    public int? Count
    {
      get { return _Count; }
      set { _Count = value; }
    }
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"StartFromId", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]

    [global::System.ComponentModel.DefaultValue(default(string))]
    public int? StartFromId
    {
      get { return _StartFromId; }
      set { _StartFromId = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContract(Name=@"ResponseMyMessages")]
  public partial class ResponseMyMessages : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// The list starts empty and is filled in place during deserialization. With no messages, tag 1
    /// never appears in the output.
    /// </summary>
    private global::System.Collections.Generic.List<ChatMessage> _Messages = new global::System.Collections.Generic.List<ChatMessage>();
    [global::ProtoBuf.ProtoMember(1, Name=@"Messages", DataFormat = global::ProtoBuf.DataFormat.Default)]

    public global::System.Collections.Generic.List<ChatMessage> Messages
    {
      get { return _Messages; }
    }
  
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);

        /// <summary>
        /// Builds a header line, then one line per message from each ChatMessage's own ToString, in
        /// list order. Two messages give three lines, and an empty list gives only the header.
        /// </summary>
        public override string ToString()
        {
            var str = new System.Text.StringBuilder();
            str.AppendLine("ResponseMyMessages. Messages:");
            foreach (var message in Messages)
            {
                // AppendLine ends every entry with Environment.NewLine, so the returned text
                // always ends with a line break.
                str.AppendLine(message.ToString());
            }

            return str.ToString();
        }
    }

  [global::ProtoBuf.ProtoContract(Name=@"RequestSetChatReceived")]
  public partial class RequestSetChatReceived : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Items is written as one varint per entry under tag 1, in list order. Being a List, it keeps
    /// duplicates exactly as they were added.
    /// </summary>
    private global::System.Collections.Generic.List<int?> _Items = new global::System.Collections.Generic.List<int?>();
    [global::ProtoBuf.ProtoMember(1, Name=@"Items", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]

    public global::System.Collections.Generic.List<int?> Items
    {
      get { return _Items; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
}
