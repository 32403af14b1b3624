/*
 * Defines the response to a call history query as a list of CallHistoryRecord messages, each
 * serialized as its own length-prefixed entry under tag 1 in list order.
 */
using System.Collections.Generic;
using ProtoBuf;
namespace MyPhone.Notifications {
  [global::ProtoBuf.ProtoContractAttribute(Name=@"ResponseCallHistory")]
  public class ResponseCallHistory : global::ProtoBuf.IExtensible {
    /// <summary>
    /// Never null and filled in place during deserialization, so an empty page arrives as an empty
    /// list.
    /// </summary>
    private readonly global::System.Collections.Generic.List<MyPhone.Notifications.CallHistoryRecord> _Records = new global::System.Collections.Generic.List<MyPhone.Notifications.CallHistoryRecord>();
    [global::ProtoBuf.ProtoMemberAttribute(1, Name=@"Records", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<MyPhone.Notifications.CallHistoryRecord> Records {
      get { return _Records; }
    }
  
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  
}
