/*
 * Defines a request carrying one required call id, which protobuf-net writes as a varint under tag
 * 1 even when it is 0; unknown fields from newer peers are kept in the extension store and written
 * back when the object is serialized again.
 */
using ProtoBuf;
namespace MyPhone.Notifications {
  [global::ProtoBuf.ProtoContractAttribute(Name=@"RequestCallQualityReport")]
  public class RequestCallQualityReport : global::ProtoBuf.IExtensible {
    private int? _CallId;
    [global::ProtoBuf.ProtoMemberAttribute(1, IsRequired = true, Name=@"CallId", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int? CallId {
      get { return _CallId; }
      set { _CallId = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  
}
