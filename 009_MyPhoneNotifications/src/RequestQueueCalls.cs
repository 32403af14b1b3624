/*
 * Carries the paging and filter fields of a request for queued calls: a start time, a record
 * limit, a record offset and a search string, all optional on the wire.
 */
namespace MyPhone.Notifications
{
  [global::ProtoBuf.ProtoContract(Name=@"RequestQueueCalls")]
  public  class RequestQueueCalls : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// An unset TimeStart still carries DateTime.MinValue, since a DateTime cannot be null.
    /// </summary>
    private DateTime _TimeStart = default(DateTime);
    private int? _RecordLimit;
    private int? _RecordOffset;
    private string _Search = null;

    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"TimeStart", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public DateTime TimeStart
    {
      get { return _TimeStart; }
      set { _TimeStart = value; }
    }

    /// <summary>
    /// Both paging fields are nullable and left out of the message while null, so "not given"
    /// differs from zero. A value of 0 is a real value and is still written, as a varint.
    /// </summary>
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"RecordLimit", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public int? RecordLimit
    {
      get { return _RecordLimit; }
      set { _RecordLimit = value; }
    }

    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"RecordOffset", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public int? RecordOffset
    {
      get { return _RecordOffset; }
      set { _RecordOffset = value; }
    }

    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"Search", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string Search
    {
      get { return _Search; }
      set { _Search = value; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
}
