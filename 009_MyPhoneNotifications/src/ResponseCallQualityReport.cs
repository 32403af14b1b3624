/*
 * Defines a response that carries a list of QualityReport messages, each written as its own
 * length-prefixed entry under tag 1 in list order.
 */
using System.Collections.Generic;
using ProtoBuf;
namespace MyPhone.Notifications {
  [global::ProtoBuf.ProtoContractAttribute(Name=@"ResponseCallQualityReport")]
  public class ResponseCallQualityReport : global::ProtoBuf.IExtensible {
    /// <summary>
    /// Getter-only and initialized at construction, so deserialization appends into this instance;
    /// an empty result is an empty list, never null, and writes no bytes.
    /// </summary>
    private readonly global::System.Collections.Generic.List<MyPhone.Notifications.QualityReport> _Quality = new global::System.Collections.Generic.List<MyPhone.Notifications.QualityReport>();
    [global::ProtoBuf.ProtoMemberAttribute(1, Name=@"Quality", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<MyPhone.Notifications.QualityReport> Quality {
      get { return _Quality; }
    }
  
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  
}
