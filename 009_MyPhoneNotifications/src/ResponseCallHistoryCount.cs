/*
 * Defines the reply that carries one required Count, written as a varint under tag 1 even when it
 * is 0, so the receiver reads 0 rather than null.
 */
using ProtoBuf;
namespace MyPhone.Notifications {
  [global::ProtoBuf.ProtoContractAttribute(Name=@"ResponseCallHistoryCount")]
  public class ResponseCallHistoryCount : global::ProtoBuf.IExtensible {
    private int? _Count;
    [global::ProtoBuf.ProtoMemberAttribute(1, IsRequired = true, Name=@"Count", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int? Count {
      get { return _Count; }
      set { _Count = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  
}
