/*
 * Updates one queued call, picked by Id, with an optional handling status, visibility flag and
 * queue number. Any optional field left null is not written, so a receiver can tell it apart from
 * a set value.
 */
namespace MyPhone.Notifications
{
  [global::ProtoBuf.ProtoContract(Name=@"RequestSetQueueCallData")]
  public  class RequestSetQueueCallData : global::ProtoBuf.IExtensible
  {
    private int? _Id;
    private QueueCallDealStatus? _DealStatus = null;
    private bool? _IsVisible = null;
    private string _QueueNumber = null;

    /// <summary>
    /// Id is the only member that picks the record, and it is required, so a set value is written
    /// even at its default.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int? Id
    {
      get { return _Id; }
      set { _Id = value; }
    }

    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"DealStatus", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public QueueCallDealStatus? DealStatus
    {
      get { return _DealStatus; }
      set { _DealStatus = value; }
    }

    /// <summary>
    /// IsVisible is a nullable bool, so three states exist on the wire: absent, true and false.
    /// </summary>
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"IsVisible", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public bool? IsVisible
    {
      get { return _IsVisible; }
      set { _IsVisible = value; }
    }

    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"QueueNumber", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string QueueNumber
    {
      get { return _QueueNumber; }
      set { _QueueNumber = value; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
}
