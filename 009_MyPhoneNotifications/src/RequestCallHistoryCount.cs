/*
 * Defines the query that counts call history entries. It has the same call type, owner, search
 * text and From/To filters as the paged history request, but no limit or offset. Its tag numbers
 * differ, so fields 3 to 5 here do not line up with those of RequestCallHistory.
 */
using System;
using ProtoBuf;
using System.ComponentModel;
namespace MyPhone.Notifications {
  [global::ProtoBuf.ProtoContractAttribute(Name=@"RequestCallHistoryCount")]
  public class RequestCallHistoryCount : global::ProtoBuf.IExtensible {
    private CallHistoryType? _CallType;
    [global::ProtoBuf.ProtoMemberAttribute(1, IsRequired = true, Name=@"CallType", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public CallHistoryType? CallType {
      get { return _CallType; }
      set { _CallType = value; }
    }
    private string _DnOwner;
    [global::ProtoBuf.ProtoMemberAttribute(2, IsRequired = true, Name=@"DnOwner", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string DnOwner {
      get { return _DnOwner; }
      set { _DnOwner = value; }
    }
    private string _Search = null;
    [global::ProtoBuf.ProtoMemberAttribute(3, IsRequired = false, Name=@"Search", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string Search {
      get { return _Search; }
      set { _Search = value; }
    }
    /// <summary>
    /// An unset From or To stays at DateTime.MinValue from the field initializer, since a DateTime
    /// cannot hold null.
    /// </summary>
    private DateTime _From = default;
    [global::ProtoBuf.ProtoMemberAttribute(4, IsRequired = false, Name=@"From", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public DateTime From {
      get { return _From; }
      set { _From = value; }
    }
    private DateTime _To = default;
    [global::ProtoBuf.ProtoMemberAttribute(5, IsRequired = false, Name=@"To", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public DateTime To {
      get { return _To; }
      set { _To = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  
}
