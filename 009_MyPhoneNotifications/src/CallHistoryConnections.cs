/*
 * Wraps a list of CallHistoryParty messages in one repeated field.
 */
namespace MyPhone.Notifications
{
  [global::ProtoBuf.ProtoContract(Name=@"CallHistoryConnections")]
  public class CallHistoryConnections : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// The member keeps its lower-case wire name, parties. The list is created once and filled in
    /// place on read, in the order the parties appear in the message.
    /// </summary>
    private readonly global::System.Collections.Generic.List<CallHistoryParty> _parties = new global::System.Collections.Generic.List<CallHistoryParty>();

    [global::ProtoBuf.ProtoMember(1, Name=@"parties", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<CallHistoryParty> parties
    {
      get { return _parties; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
}
