/*
 * Declares protobuf-net message contracts. Each class is a mutable bag of properties, and its
 * ProtoMember numbers fix the wire tags, so peers must agree on those numbers rather than on the
 * C# property names. Nullable value fields stay null when a field is absent from the wire, which
 * lets a reader tell "not sent" apart from false or zero. Collections are getter-only lists that
 * the deserializer fills in place. Some messages nest others: RequestUpdatePushSubscriptions holds
 * PushSubscriptions, which holds PushSubscription items, each carrying a PushSubscriptionData.
 * Every class keeps an extension store so that fields it does not declare survive a read followed
 * by a re-write.
 */
namespace MyPhone.Notifications
{
  [global::ProtoBuf.ProtoContract(Name=@"ResponseWebRTCChangeSDPState")]
  public partial class ResponseWebRTCChangeSDPState : global::ProtoBuf.IExtensible
  {
    private bool? _Success;
    /// <summary>
    /// IsRequired makes protobuf-net write Success whenever it has a value, even when that value is
    /// false. For example, true encodes as tag byte 0x08 (field 1, varint wire type) followed by
    /// 0x01, and false as 0x08 0x00.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Success", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public bool? Success
    {
      get { return _Success; }
      set { _Success = value; }
    }
    private string _Message;
    /// <summary>
    /// Message is optional with a null default, so a null Message is left off the wire entirely.
    /// When set, it is written length-prefixed under tag byte 0x12 (field 2, wire type 2).
    /// </summary>
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"Message", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Message
    {
      get { return _Message; }
      set { _Message = value; }
    }
    private int? _CallId;
    /// <summary>
    /// TwosComplement writes CallId as a plain varint, so 5 becomes the bytes 0x18 0x05. Any
    /// negative value takes ten bytes, because it is sign-extended to 64 bits before encoding.
    /// </summary>
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"CallId", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public int? CallId
    {
      get { return _CallId; }
      set { _CallId = value; }
    }
    /// <summary>
    /// Holds fields read from the wire that this contract does not declare. protobuf-net writes
    /// them back out when the object is serialized again, so removing this field would silently
    /// drop such data on a round trip.
    /// </summary>
    private global::ProtoBuf.IExtension extensionObject;
    /// <summary>
    /// Explicit IExtensible implementation. The library helper creates the extension store only
    /// when createIfMissing is true, so a message that never met an unknown field carries no extra
    /// object.
    /// </summary>
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContract(Name=@"WebRTCTransferCall")]
  public partial class WebRTCTransferCall : global::ProtoBuf.IExtensible
  {
    private int? _Id;
    /// <summary>
    /// Id is marked required, so a value of 0 is still written rather than skipped as a default.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int? Id
    {
      get { return _Id; }
      set { _Id = value; }
    }
    private string _destination;
    /// <summary>
    /// The property keeps its lowercase name both in C# and in the contract Name. Peers match on
    /// tag 2, not on the name, so renaming the property alone does not change the binary format.
    /// </summary>
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"destination", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string destination
    {
      get { return _destination; }
      set { _destination = value; }
    }
    private int? _ToCallId;
    /// <summary>
    /// ToCallId is optional. When it is null, only Id and destination go on the wire, and a reader
    /// sees ToCallId as null rather than 0.
    /// </summary>
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"ToCallId", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public int? ToCallId
    {
      get { return _ToCallId; }
      set { _ToCallId = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContractAttribute(Name=@"RequestRegisterWebRTCEndpoint")]
  public partial class RequestRegisterWebRTCEndpoint : global::ProtoBuf.IExtensible
  {
    private bool? _register;
    /// <summary>
    /// register is required, so false is still emitted as 0x08 0x00 instead of being dropped as a
    /// default.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"register", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public bool? register
    {
      get { return _register; }
      set { _register = value; }
    }
    private bool? _NeedsRegistration;
    /// <summary>
    /// NeedsRegistration carries three states on the wire: null when the sender omitted it,
    /// otherwise true or false.
    /// </summary>
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"NeedsRegistration", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public bool? NeedsRegistration
    {
      get { return _NeedsRegistration; }
      set { _NeedsRegistration = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContractAttribute(Name=@"RequestChangeWebClientPassword")]
  public partial class RequestChangeWebClientPassword : global::ProtoBuf.IExtensible
  {
    private string _OldPassword;
    /// <summary>
    /// Both password fields are optional strings with a null default. An unset one is simply not
    /// written, and the receiver reads it back as null. The contract itself does not demand that
    /// either is present or that they differ.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"OldPassword", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string OldPassword
    {
      get { return _OldPassword; }
      set { _OldPassword = value; }
    }
    private string _NewPassword;
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"NewPassword", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string NewPassword
    {
      get { return _NewPassword; }
      set { _NewPassword = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContractAttribute(Name=@"RequestUnreadMessagesCount")]
  public partial class RequestUnreadMessagesCount : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// RequestUnreadMessagesCount declares no fields, so a fresh instance serializes to zero bytes.
    /// Only unknown fields captured in the extension store would add content.
    /// </summary>
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContractAttribute(Name=@"PartyWithUnreadMessages")]
  public partial class PartyWithUnreadMessages : global::ProtoBuf.IExtensible
  {
    private string _Party;
    /// <summary>
    /// Party, Count, IdConversation and IsArchived are all optional, so any subset may arrive. A
    /// null Count therefore means "not sent" and should not be read as zero.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"Party", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Party
    {
      get { return _Party; }
      set { _Party = value; }
    }
    private int? _Count;
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"Count", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public int? Count
    {
      get { return _Count; }
      set { _Count = value; }
    }
    private int? _IdConversation;
    /// <summary>
    /// Tags are scoped to each message, so IdConversation using tag 3 here does not clash with tag
    /// 3 in ChatTyping or any other class.
    /// </summary>
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"IdConversation", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public int? IdConversation
    {
      get { return _IdConversation; }
      set { _IdConversation = value; }
    }
    private bool? _IsArchived;
    /// <summary>
    /// IsArchived is written under tag byte 0x20 (field 4, varint), so true encodes as 0x20 0x01.
    /// When null, nothing is written for field 4.
    /// </summary>
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"IsArchived", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public bool? IsArchived
    {
      get { return _IsArchived; }
      set { _IsArchived = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContractAttribute(Name=@"ResponseUnreadMessagesCount")]
  public partial class ResponseUnreadMessagesCount : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// The list is created once and is readonly. protobuf-net appends each incoming item to it, so
    /// deserializing into an instance that already has items adds to them instead of replacing
    /// them.
    /// </summary>
    private readonly global::System.Collections.Generic.List<PartyWithUnreadMessages> _Items = new global::System.Collections.Generic.List<PartyWithUnreadMessages>();
    /// <summary>
    /// Items is repeated and not packed, so each PartyWithUnreadMessages is written as its own
    /// length-delimited field-1 record. An empty list writes nothing and reads back as an empty
    /// list, never null.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, Name=@"Items", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<PartyWithUnreadMessages> Items
    {
      get { return _Items; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContract(Name=@"RequestContactsByRef")]
  public partial class RequestContactsByRef : global::ProtoBuf.IExtensible
  {
    private readonly global::System.Collections.Generic.List<int?> _IntRefs = new global::System.Collections.Generic.List<int?>();
    /// <summary>
    /// IntRefs is written unpacked: each element becomes tag byte 0x08 plus its varint. For
    /// example, refs 3 and 7 encode as 08 03 08 07.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, Name=@"IntRefs", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public global::System.Collections.Generic.List<int?> IntRefs
    {
      get { return _IntRefs; }
    }

    private string _StrRefs;
    /// <summary>
    /// StrRefs is a single string, not a list, even though IntRefs beside it is repeated. The
    /// contract defines no separator for putting several references into it.
    /// </summary>
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"StrRefs", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string StrRefs
    {
      get { return _StrRefs; }
      set { _StrRefs = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContractAttribute(Name=@"RequestCleanExtension")]
  public partial class RequestCleanExtension : global::ProtoBuf.IExtensible
  {
    private string _TargetExtension;
    /// <summary>
    /// TargetExtension is required and is the only member. Unlike the optional strings elsewhere it
    /// has no DefaultValue, so a non-null value is always written, under tag byte 0x0A.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"TargetExtension", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string TargetExtension
    {
      get { return _TargetExtension; }
      set { _TargetExtension = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContractAttribute(Name=@"RequestAssignExtension")]
  public partial class RequestAssignExtension : global::ProtoBuf.IExtensible
  {
    private string _TargetExtension;
    /// <summary>
    /// Only TargetExtension is required here. A minimal request is just that string under tag 0x0A,
    /// with every other field left unset.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"TargetExtension", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string TargetExtension
    {
      get { return _TargetExtension; }
      set { _TargetExtension = value; }
    }
    private string _FirstName;
    /// <summary>
    /// FirstName, LastName, Email and Mobile each default to null and are left off the wire when
    /// unset. A reader therefore cannot tell whether a sender omitted one or explicitly cleared it.
    /// </summary>
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"FirstName", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string FirstName
    {
      get { return _FirstName; }
      set { _FirstName = value; }
    }
    private string _LastName;
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"LastName", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string LastName
    {
      get { return _LastName; }
      set { _LastName = value; }
    }
    private string _Email;
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"Email", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Email
    {
      get { return _Email; }
      set { _Email = value; }
    }
    private string _Mobile;
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"Mobile", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Mobile
    {
      get { return _Mobile; }
      set { _Mobile = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContractAttribute(Name=@"RequestSetWakeupCall")]
  public partial class RequestSetWakeupCall : global::ProtoBuf.IExtensible
  {
    private string _TargetExtension;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"TargetExtension", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string TargetExtension
    {
      get { return _TargetExtension; }
      set { _TargetExtension = value; }
    }
    private System.DateTime _When;
    /// <summary>
    /// When is a non-nullable DateTime marked required, so it is always written. A request built
    /// without setting When goes out carrying default(DateTime) rather than omitting the field.
    /// </summary>
    [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name=@"When", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public System.DateTime When
    {
      get { return _When; }
      set { _When = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContractAttribute(Name=@"RequestDeleteWakeupCall")]
  public partial class RequestDeleteWakeupCall : global::ProtoBuf.IExtensible
  {
    private string _TargetExtension;
    /// <summary>
    /// This message carries only an extension string and no time. A request therefore identifies
    /// its target by extension alone, not by a particular scheduled When.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"TargetExtension", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string TargetExtension
    {
      get { return _TargetExtension; }
      set { _TargetExtension = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContractAttribute(Name=@"RequestGetWakeupCalls")]
  public partial class RequestGetWakeupCalls : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// RequestGetWakeupCalls has no fields of its own, so an instance serializes to zero bytes
    /// unless unknown fields were captured.
    /// </summary>
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContractAttribute(Name=@"WakeupCall")]
  public partial class WakeupCall : global::ProtoBuf.IExtensible
  {
    private string _ExtensionNumber;
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"ExtensionNumber", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string ExtensionNumber
    {
      get { return _ExtensionNumber; }
      set { _ExtensionNumber = value; }
    }
    private System.DateTime _When;
    /// <summary>
    /// Unlike RequestSetWakeupCall, this When is optional and non-nullable. If the field is absent,
    /// the property keeps default(DateTime), so a reader cannot tell a missing time from
    /// DateTime.MinValue.
    /// </summary>
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"When", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public System.DateTime When
    {
      get { return _When; }
      set { _When = value; }
    }
    private string _Status;
    /// <summary>
    /// Status is a free-form string. The contract defines no fixed set of values for it.
    /// </summary>
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"Status", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Status
    {
      get { return _Status; }
      set { _Status = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContractAttribute(Name=@"ResponseWakeupCalls")]
  public partial class ResponseWakeupCalls : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// This is a readonly list filled in place by the deserializer. Each WakeupCall becomes its own
    /// length-delimited field-1 record, and an empty list writes nothing.
    /// </summary>
    private readonly global::System.Collections.Generic.List<WakeupCall> _WakeupCalls = new global::System.Collections.Generic.List<WakeupCall>();
    [global::ProtoBuf.ProtoMember(1, Name=@"WakeupCalls", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<WakeupCall> WakeupCalls
    {
      get { return _WakeupCalls; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContractAttribute(Name=@"RequestOneTimeLogin")]
  public partial class RequestOneTimeLogin : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// RequestOneTimeLogin declares no fields, so an instance serializes to zero bytes unless
    /// unknown fields were captured.
    /// </summary>
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContractAttribute(Name=@"ResponseOneTimeLogin")]
  public partial class ResponseOneTimeLogin : global::ProtoBuf.IExtensible
  {
    private string _Token;
    /// <summary>
    /// Obsolete only raises a compiler warning wherever Token is used in code. protobuf-net still
    /// reads and writes the field, and IsRequired keeps it on the wire whenever it is set.
    /// </summary>
    [global::System.Obsolete]
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Token", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string Token
    {
      get { return _Token; }
      set { _Token = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

#if !MYPHONESERVER // 049 declares this type again (its copy is built)
  [global::ProtoBuf.ProtoContractAttribute(Name=@"PushSubscriptionData")]
  public partial class PushSubscriptionData : global::ProtoBuf.IExtensible
  {
    private string _DeliveryType;
    /// <summary>
    /// All six strings in PushSubscriptionData are optional with null defaults, so any of them may
    /// be missing. Unset ones are simply not written.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"DeliveryType", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string DeliveryType
    {
      get { return _DeliveryType; }
      set { _DeliveryType = value; }
    }
    private string _DestinationAddress;
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"DestinationAddress", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string DestinationAddress
    {
      get { return _DestinationAddress; }
      set { _DestinationAddress = value; }
    }
    private string _ModelName;
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"ModelName", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string ModelName
    {
      get { return _ModelName; }
      set { _ModelName = value; }
    }
    private string _CustomName;
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"CustomName", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string CustomName
    {
      get { return _CustomName; }
      set { _CustomName = value; }
    }
    private string _Instance;
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"Instance", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Instance
    {
      get { return _Instance; }
      set { _Instance = value; }
    }
    private string _Options;
    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name=@"Options", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Options
    {
      get { return _Options; }
      set { _Options = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
#endif

#if !MYPHONESERVER // 049 declares this type again (its copy is built)
  [global::ProtoBuf.ProtoContractAttribute(Name=@"PushSubscription")]
  public partial class PushSubscription : global::ProtoBuf.IExtensible
  {
    private ActionType? _Action;
    /// <summary>
    /// Action is an ActionType enum marked required. It is written as a varint of its numeric value
    /// under tag byte 0x08, so changing the enum's member numbers changes what peers read.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public ActionType? Action
    {
      get { return _Action; }
      set { _Action = value; }
    }
    private int? _Id;
    /// <summary>
    /// Id is required, so a value of 0 is still written under tag byte 0x10.
    /// </summary>
    [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name=@"Id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int? Id
    {
      get { return _Id; }
      set { _Id = value; }
    }
    private PushSubscriptionData _Subscription;
    /// <summary>
    /// Subscription is a nested message written length-delimited under tag byte 0x1A when it is
    /// non-null. When it is null, field 3 is omitted and the reader gets null.
    /// </summary>
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"Subscription", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(PushSubscriptionData))]
    public PushSubscriptionData Subscription
    {
      get { return _Subscription; }
      set { _Subscription = value; }
    }
    private System.DateTime _LastActivity;
    /// <summary>
    /// LastActivity is non-nullable but optional. If it is absent from the wire, the property stays
    /// default(DateTime), so that value cannot be told apart from "not sent".
    /// </summary>
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"LastActivity", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public System.DateTime LastActivity
    {
      get { return _LastActivity; }
      set { _LastActivity = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
#endif

  [global::ProtoBuf.ProtoContractAttribute(Name=@"PushSubscriptions")]
  public partial class PushSubscriptions : global::ProtoBuf.IExtensible
  {
    private ActionType? _Action;
    /// <summary>
    /// This batch-level Action sits alongside each item's own required Action. The contract sets no
    /// rule tying the two together.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public ActionType? Action
    {
      get { return _Action; }
      set { _Action = value; }
    }
    private readonly global::System.Collections.Generic.List<PushSubscription> _Items = new global::System.Collections.Generic.List<PushSubscription>();
    /// <summary>
    /// Items is getter-only and unpacked. Each PushSubscription goes out as a separate field-2
    /// record, and deserialization appends to the existing list.
    /// </summary>
    [global::ProtoBuf.ProtoMember(2, Name=@"Items", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<PushSubscription> Items
    {
      get { return _Items; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContractAttribute(Name=@"RequestUpdatePushSubscriptions")]
  public partial class RequestUpdatePushSubscriptions : global::ProtoBuf.IExtensible
  {
    private PushSubscriptions _Subscriptions;
    /// <summary>
    /// A null Subscriptions leaves field 1 off the wire, so the request can be sent with no content
    /// at all. When set, the whole PushSubscriptions tree is nested inside field 1.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"Subscriptions", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(PushSubscriptions))]
    public PushSubscriptions Subscriptions
    {
      get { return _Subscriptions; }
      set { _Subscriptions = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContractAttribute(Name=@"ChatTyping")]
  public partial class ChatTyping : global::ProtoBuf.IExtensible
  {
    private string _Party;
    /// <summary>
    /// Party is marked Obsolete, which only raises compiler warnings where it is used. It is still
    /// serialized under tag 1 when set.
    /// </summary>
    [global::System.Obsolete]
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"Party", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Party
    {
      get { return _Party; }
      set { _Party = value; }
    }
    private string _User;
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"User", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string User
    {
      get { return _User; }
      set { _User = value; }
    }
    private int? _IdConversation;
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"IdConversation", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public int? IdConversation
    {
      get { return _IdConversation; }
      set { _IdConversation = value; }
    }
    private int? _IdRecipient;
    /// <summary>
    /// IdRecipient and IdConversation are numeric identifiers, while CnvGid and MemberGid below are
    /// string identifiers. Every one of them is optional, so the contract does not require any
    /// particular one to be present.
    /// </summary>
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"IdRecipient", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public int? IdRecipient
    {
      get { return _IdRecipient; }
      set { _IdRecipient = value; }
    }
    private string _CnvGid;
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"CnvGid", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string CnvGid
    {
      get { return _CnvGid; }
      set { _CnvGid = value; }
    }
    private string _MemberGid;
    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name=@"MemberGid", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string MemberGid
    {
      get { return _MemberGid; }
      set { _MemberGid = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContractAttribute(Name=@"RequestBlacklistAnonymous")]
  public partial class RequestBlacklistAnonymous : global::ProtoBuf.IExtensible
  {
    private string _SessionId;
    /// <summary>
    /// SessionId is Obsolete only at the C# level. protobuf-net still writes it under tag 1 when it
    /// is non-null.
    /// </summary>
    [global::System.Obsolete]
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"SessionId", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string SessionId
    {
      get { return _SessionId; }
      set { _SessionId = value; }
    }
    private int? _ForMinutes;
    /// <summary>
    /// ForMinutes is an optional varint with no range enforced by the contract. A null value is
    /// omitted, and a negative value would cost ten bytes on the wire.
    /// </summary>
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"ForMinutes", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public int? ForMinutes
    {
      get { return _ForMinutes; }
      set { _ForMinutes = value; }
    }
    private string _Reason;
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"Reason", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Reason
    {
      get { return _Reason; }
      set { _Reason = value; }
    }
    private string _MemberGid;
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"MemberGid", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string MemberGid
    {
      get { return _MemberGid; }
      set { _MemberGid = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  [global::ProtoBuf.ProtoContractAttribute(Name=@"NotificationC2CState")]
  public partial class NotificationC2CState : global::ProtoBuf.IExtensible
  {
    private bool? _Connected;
    /// <summary>
    /// Connected carries three states on the wire: null when omitted, otherwise true (0x08 0x01) or
    /// false (0x08 0x00).
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"Connected", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public bool? Connected
    {
      get { return _Connected; }
      set { _Connected = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
}
