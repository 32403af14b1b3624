/*
 * Carries only the filter part of RequestQueueCalls, with the start time as field 1 and the search
 * as field 2, and no paging fields.
 */
namespace MyPhone.Notifications
{
  [global::ProtoBuf.ProtoContract(Name=@"RequestQueueCallsCount")]
  public  class RequestQueueCallsCount : global::ProtoBuf.IExtensible
  {
    private DateTime _TimeStart = default(DateTime);
    private string _Search = null;

    /// <summary>
    /// TimeStart falls back to DateTime.MinValue when unset. Search stays null, and a null string
    /// is left out of the output.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"TimeStart", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public DateTime TimeStart
    {
      get { return _TimeStart; }
      set { _TimeStart = value; }
    }

    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"Search", DataFormat = global::ProtoBuf.DataFormat.Default)]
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
