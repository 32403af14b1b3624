/*
 * Defines one call history entry as sent to a client: the owning extension number, a record id, an
 * optional nested connections message, an obsolete list of embedded quality reports and a flag
 * saying whether quality data exists. protobuf-net maps the numbered members to wire fields and
 * nests the other messages as length-prefixed sub-messages.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using System.ComponentModel;
namespace MyPhone.Notifications {
  [global::ProtoBuf.ProtoContractAttribute(Name=@"CallHistoryRecord")]
  public class CallHistoryRecord : global::ProtoBuf.IExtensible {
    private string _DnOwner;
    [global::ProtoBuf.ProtoMemberAttribute(1, IsRequired = true, Name=@"DnOwner", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string DnOwner {
      get { return _DnOwner; }
      set { _DnOwner = value; }
    }
    private int? _Id;
    [global::ProtoBuf.ProtoMemberAttribute(2, IsRequired = true, Name=@"Id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int? Id {
      get { return _Id; }
      set { _Id = value; }
    }
    /// <summary>
    /// Null means tag 3 is absent, and a reader that gets no connections keeps null.
    /// </summary>
    private CallHistoryConnections _connections = null;
    [global::ProtoBuf.ProtoMemberAttribute(3, IsRequired = false, Name=@"connections", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public CallHistoryConnections connections {
      get { return _connections; }
      set { _connections = value; }
    }
    
    /// <summary>
    /// Read-only and created with the object, so the list is never null; because there is no
    /// setter, protobuf-net fills this instance in place while reading, and an empty list writes
    /// nothing for tag 4.
    /// </summary>
    private readonly global::System.Collections.Generic.List<MyPhone.Notifications.QualityReport> _Quality = new global::System.Collections.Generic.List<MyPhone.Notifications.QualityReport>();
    /// <summary>
    /// Obsolete only raises compiler warnings for code that touches the property; the serializer
    /// still reads and writes tag 4.
    /// </summary>
    [global::System.Obsolete]
    [global::ProtoBuf.ProtoMemberAttribute(4, Name=@"Quality", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<MyPhone.Notifications.QualityReport> Quality {
      get { return _Quality; }
    }
  
    /// <summary>
    /// Null, true and false are three distinct states; null means tag 5 was not sent.
    /// </summary>
    private bool? _HasQualityRecords = null;
    [global::ProtoBuf.ProtoMemberAttribute(5, IsRequired = false, Name=@"HasQualityRecords", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public bool? HasQualityRecords {
      get { return _HasQualityRecords; }
      set { _HasQualityRecords = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  
}
