/*
 * Applies one status and visibility change to many queued calls at once, picked by a list of ids
 * and a list of queue numbers. The two lists are independent repeated fields: nothing here pairs
 * the n-th id with the n-th queue number.
 */
namespace MyPhone.Notifications
{
  [global::ProtoBuf.ProtoContract(Name=@"RequestSetQueueCallDataBulk")]
  public  class RequestSetQueueCallDataBulk : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// The lists are readonly fields created up front and exposed without setters. Deserialization
    /// therefore appends to the existing list instead of replacing it, and a sender fills it with
    /// Add. An empty list writes nothing.
    /// </summary>
    private readonly global::System.Collections.Generic.List<int?> _IdList = new global::System.Collections.Generic.List<int?>();
    [global::ProtoBuf.ProtoMember(1, Name=@"IdList", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public global::System.Collections.Generic.List<int?> IdList
    {
      get { return _IdList; }
    }

    private readonly global::System.Collections.Generic.List<string> _QueueNumbers = new global::System.Collections.Generic.List<string>();
    [global::ProtoBuf.ProtoMember(2, Name=@"QueueNumbers", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<string> QueueNumbers
    {
      get { return _QueueNumbers; }
    }

    /// <summary>
    /// A null DealStatus or IsVisible is not written, so one bulk request can carry only a status,
    /// only a visibility flag, or both.
    /// </summary>
    private QueueCallDealStatus? _DealStatus = null;
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"DealStatus", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public QueueCallDealStatus? DealStatus
    {
      get { return _DealStatus; }
      set { _DealStatus = value; }
    }

    private bool? _IsVisible = null;
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"IsVisible", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public bool? IsVisible
    {
      get { return _IsVisible; }
      set { _IsVisible = value; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
}
