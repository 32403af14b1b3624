/*
 * Describes one party in a call's history as a protobuf-net message. It carries the party's DN, DN
 * type, DN name, caller id and Contact, along with a matching set of via fields with their own
 * role. It also holds start, connect and end times and a call type. The properties pass straight
 * through to their fields, and fields this contract does not declare are kept in the extension
 * slot.
 */
namespace MyPhone.Notifications
{
  [global::ProtoBuf.ProtoContract(Name=@"CallHistoryParty")]
  public class CallHistoryParty : global::ProtoBuf.IExtensible
  {
    private int? _Id;
    /// <summary>
    /// All three times are DateTime values, so ConnectedAt and EndedAt start at DateTime.MinValue
    /// even without an initializer. If a sender never sets ConnectedAt, EndedAt minus ConnectedAt
    /// spans back to year 1, so an elapsed time must first check for MinValue.
    /// </summary>
    private DateTime _StartTime = default(DateTime);
    private DateTime _ConnectedAt;
    private DateTime _EndedAt;
   
    private string _PartyDN = null;
    private DnType? _PartyDNType = null;
    private string _PartyDNName = null;
    private string _PartyCallerId = null;
    
    private CallHistoryViaRole? _ViaRole = null;
    private string _ViaDN = null;
    private DnType? _ViaDNType = null;
    private string _ViaDNName = null;
    private string _ViaCallerId = null;
    private CallHistoryType? _CallType = null;
    private Contact _PartyContact = null;
    private Contact _ViaContact = null;

    /// <summary>
    /// Id is the only required member, so a set value is always written.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"Id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int? Id
    {
      get { return _Id; }
      set { _Id = value; }
    }

    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"StartTime", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public DateTime StartTime
    {
      get { return _StartTime; }
      set { _StartTime = value; }
    }
  
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"ConnectedAt", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public DateTime ConnectedAt
    {
      get { return _ConnectedAt; }
      set { _ConnectedAt = value; }
    }
  
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"EndedAt", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public DateTime EndedAt
    {
      get { return _EndedAt; }
      set { _EndedAt = value; }
    }
  
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"PartyDN", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string PartyDN
    {
      get { return _PartyDN; }
      set { _PartyDN = value; }
    }

    /// <summary>
    /// The DnType, CallHistoryViaRole and CallHistoryType members are nullable and use
    /// TwosComplement. Each is written as a varint of its stored value, or left out entirely while
    /// null.
    /// </summary>
    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name=@"PartyDNType", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public DnType? PartyDNType
    {
      get { return _PartyDNType; }
      set { _PartyDNType = value; }
    }

    [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name=@"PartyDNName", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string PartyDNName
    {
      get { return _PartyDNName; }
      set { _PartyDNName = value; }
    }

    [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name=@"PartyCallerId", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string PartyCallerId
    {
      get { return _PartyCallerId; }
      set { _PartyCallerId = value; }
    }

    /// <summary>
    /// Members 10 to 13 and 16 describe the via side in the same shape that members 5 to 8 and 15
    /// describe the party. ViaRole has no party-side counterpart.
    /// </summary>
    [global::ProtoBuf.ProtoMember(9, IsRequired = false, Name=@"ViaRole", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public CallHistoryViaRole? ViaRole
    {
      get { return _ViaRole; }
      set { _ViaRole = value; }
    }

    [global::ProtoBuf.ProtoMember(10, IsRequired = false, Name=@"ViaDN", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string ViaDN
    {
      get { return _ViaDN; }
      set { _ViaDN = value; }
    }

    [global::ProtoBuf.ProtoMember(11, IsRequired = false, Name=@"ViaDNType", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public DnType? ViaDNType
    {
      get { return _ViaDNType; }
      set { _ViaDNType = value; }
    }

    [global::ProtoBuf.ProtoMember(12, IsRequired = false, Name=@"ViaDNName", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string ViaDNName
    {
      get { return _ViaDNName; }
      set { _ViaDNName = value; }
    }

    [global::ProtoBuf.ProtoMember(13, IsRequired = false, Name=@"ViaCallerId", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string ViaCallerId
    {
      get { return _ViaCallerId; }
      set { _ViaCallerId = value; }
    }

    [global::ProtoBuf.ProtoMember(14, IsRequired = false, Name=@"CallType", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public CallHistoryType? CallType
    {
      get { return _CallType; }
      set { _CallType = value; }
    }

    /// <summary>
    /// Contact values are written as nested messages, and a null Contact leaves its field out.
    /// </summary>
    [global::ProtoBuf.ProtoMember(15, IsRequired = false, Name=@"PartyContact", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public Contact PartyContact
    {
      get { return _PartyContact; }
      set { _PartyContact = value; }
    }

    [global::ProtoBuf.ProtoMember(16, IsRequired = false, Name=@"ViaContact", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public Contact ViaContact
    {
      get { return _ViaContact; }
      set { _ViaContact = value; }
    }

    /// <summary>
    /// Keeps undeclared fields from the wire so that a re-sent party does not lose them.
    /// </summary>
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
}
