/*
 * Returns queued calls as a single repeated field of QueueCallRecord messages.
 */
namespace MyPhone.Notifications
{
  [global::ProtoBuf.ProtoContract(Name=@"ResponseQueueCalls")]
  public  class ResponseQueueCalls : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Each record is written as its own nested message, in list order. The list always exists, so
    /// an empty reply reads back as an empty list, not null.
    /// </summary>
    private readonly global::System.Collections.Generic.List<QueueCallRecord> _Records = new global::System.Collections.Generic.List<QueueCallRecord>();
    [global::ProtoBuf.ProtoMember(1, Name=@"Records", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<QueueCallRecord> Records
    {
      get { return _Records; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
}
