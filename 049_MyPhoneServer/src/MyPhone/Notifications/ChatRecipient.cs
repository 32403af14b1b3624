/*
 * Protobuf message describing one chat recipient: its identity, contact details and role, with
 * every field optional on the wire. Two boolean flags sit outside the contract and exist only in
 * memory. ToString gives a one-line summary.
 */
namespace MyPhone.Notifications
{
  [global::ProtoBuf.ProtoContract(Name=@"ChatRecipient")]
  public class ChatRecipient : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// This flag has no ProtoMember attribute, so protobuf-net neither writes nor reads it. It
    /// keeps its value only in this process and is false on a deserialised copy.
    /// </summary>
    public bool IsQM { get; set; }
    /// <summary>
    /// Also outside the contract, so a recipient read from the wire has this flag false, since the
    /// constructor sets nothing.
    /// </summary>
    public bool IsRemoved { get; set; }

    public override string ToString()
    {
      // Null strings interpolate as empty text, and Contact?. yields null for a missing contact. A
      // recipient with ExtNumber 100, Name Ann and nothing else prints as '100@(Ann, Id=,
      // Contact=)'.
      return $"{ExtNumber}@{BridgeNumber}({Name}, Id={IdRecipient}, Contact={Contact?.ToString()})";
    }

    public ChatRecipient() {}

    private string _ExtNumber;
    /// <summary>
    /// The numbers in ProtoMember are the wire tags. Peers match fields by these numbers, so
    /// changing or reusing one breaks exchange with existing senders and receivers.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"ExtNumber", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string ExtNumber
    {
      get { return _ExtNumber; }
      set { _ExtNumber = value; }
    }

    private string _Name;
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"Name", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string Name
    {
      get { return _Name; }
      set { _Name = value; }
    }

    private string _BridgeNumber;
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"BridgeNumber", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string BridgeNumber
    {
      get { return _BridgeNumber; }
      set { _BridgeNumber = value; }
    }

    private string _Email;
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"Email", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string Email
    {
      get { return _Email; }
      set { _Email = value; }
    }

    private Contact _Contact;
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"Contact", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public Contact Contact
    {
      get { return _Contact; }
      set { _Contact = value; }
    }

    /// <summary>
    /// Nullable, so an absent tag stays null instead of reading as 0. TwosComplement sends it as a
    /// plain varint.
    /// </summary>
    private int? _IdRecipient;
    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name=@"IdRecipient", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public int? IdRecipient
    {
      get { return _IdRecipient; }
      set { _IdRecipient = value; }
    }

    /// <summary>
    /// The enum travels as its integer value, so its numbering must agree on both ends.
    /// </summary>
    private ChatRecipientType? _RecipientType;
    [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name=@"RecipientType", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ChatRecipientType? RecipientType
    {
      get { return _RecipientType; }
      set { _RecipientType = value; }
    }

    private string _PhoneNumber;
    [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name=@"PhoneNumber", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string PhoneNumber
    {
      get { return _PhoneNumber; }
      set { _PhoneNumber = value; }
    }

    private string _IpAddress;
    [global::ProtoBuf.ProtoMember(9, IsRequired = false, Name=@"IpAddress", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string IpAddress
    {
      get { return _IpAddress; }
      set { _IpAddress = value; }
    }

    /// <summary>
    /// Null means the field was absent, which stays distinct from an explicit false.
    /// </summary>
    private bool? _IsModerator;
    [global::ProtoBuf.ProtoMember(10, IsRequired = false, Name=@"IsModerator", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public bool? IsModerator
    {
      get { return _IsModerator; }
      set { _IsModerator = value; }
    }

    private string _MemberGid;
    [global::ProtoBuf.ProtoMember(11, IsRequired = false, Name=@"MemberGid", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string MemberGid
    {
      get { return _MemberGid; }
      set { _MemberGid = value; }
    }

    private string _UserData;
    [global::ProtoBuf.ProtoMember(12, IsRequired = false, Name=@"UserData", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string UserData
    {
      get { return _UserData; }
      set { _UserData = value; }
    }

    /// <summary>
    /// protobuf-net keeps fields with unknown tags here, so they survive a read followed by a
    /// re-write.
    /// </summary>
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
}
