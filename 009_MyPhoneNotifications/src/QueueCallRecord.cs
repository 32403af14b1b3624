/*
 * Describes one call waiting in a queue as a protobuf-net message. It carries the queue number,
 * the time waiting began, waiting and polling text, the caller's user part and display name, a
 * handling status, a manager flag and two Contact values. Every property passes straight through
 * to its backing field with no checks, so the serializer reads and writes exactly what callers
 * store. Fields this contract does not declare are kept in the extension slot.
 */
namespace MyPhone.Notifications
{
  [global::ProtoBuf.ProtoContract(Name=@"QueueCallRecord")]
  public  class QueueCallRecord : global::ProtoBuf.IExtensible
  {
    private int? _Id;
    private string _QueueNumber = null;
    /// <summary>
    /// DateTime is a value type, so an unset TimeStart holds DateTime.MinValue rather than null,
    /// and readers cannot tell an unset time from that value.
    /// </summary>
    private DateTime _TimeStart = default(DateTime);
    private string _Waiting = null;
    private string _Polling = null;
    private string _FromUserPart = null;
    private string _FromDisplayName = null;
    private QueueCallDealStatus? _DealStatus = null;
    private bool? _IsManager = null;
    private Contact _Queue = null;
    private Contact _User = null;
  
    /// <summary>
    /// Field numbers, not property names, identify members on the wire, so renumbering or reusing
    /// one breaks every peer reading this message. Id is required, so a set value is written even
    /// when it equals the default. TwosComplement sends it as a plain varint, where a negative id
    /// costs ten bytes.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int? Id
    {
      get { return _Id; }
      set { _Id = value; }
    }

    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"QueueNumber", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string QueueNumber
    {
      get { return _QueueNumber; }
      set { _QueueNumber = value; }
    }

    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"TimeStart", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public DateTime TimeStart
    {
      get { return _TimeStart; }
      set { _TimeStart = value; }
    }

    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"Waiting", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string Waiting
    {
      get { return _Waiting; }
      set { _Waiting = value; }
    }

    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"Polling", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string Polling
    {
      get { return _Polling; }
      set { _Polling = value; }
    }

    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name=@"FromUserPart", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string FromUserPart
    {
      get { return _FromUserPart; }
      set { _FromUserPart = value; }
    }

    [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name=@"FromDisplayName", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string FromDisplayName
    {
      get { return _FromDisplayName; }
      set { _FromDisplayName = value; }
    }

    /// <summary>
    /// DealStatus and IsManager start as null, and a null value is not written, so a receiver sees
    /// it as absent rather than as zero or false.
    /// </summary>
    [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name=@"DealStatus", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public QueueCallDealStatus? DealStatus
    {
      get { return _DealStatus; }
      set { _DealStatus = value; }
    }

    [global::ProtoBuf.ProtoMember(9, IsRequired = false, Name=@"IsManager", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public bool? IsManager
    {
      get { return _IsManager; }
      set { _IsManager = value; }
    }

    [global::ProtoBuf.ProtoMember(10, IsRequired = false, Name=@"Queue", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public Contact Queue
    {
      get { return _Queue; }
      set { _Queue = value; }
    }

    [global::ProtoBuf.ProtoMember(11, IsRequired = false, Name=@"User", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public Contact User
    {
      get { return _User; }
      set { _User = value; }
    }

    /// <summary>
    /// Holds fields that this contract does not declare, so a record read from a newer sender and
    /// sent on again keeps them. The library creates it only when called with createIfMissing set.
    /// </summary>
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
}
