/*
 * Defines a paged call history query. A required call type, owner extension, record limit and
 * record offset select which entries to return, and an optional search text and a From/To DateTime
 * pair narrow them further. protobuf-net maps each member to its numbered field. The four required
 * members are written even when they hold 0 or the enum's zero value.
 */
using System;
using ProtoBuf;
using System.ComponentModel;
namespace MyPhone.Notifications {
  [global::ProtoBuf.ProtoContractAttribute(Name=@"RequestCallHistory")]
  public class RequestCallHistory : global::ProtoBuf.IExtensible {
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
    /// <summary>
    /// No range check is made on RecordLimit or RecordOffset here, so zero or negative values pass
    /// through to the receiver unchanged.
    /// </summary>
    private int? _RecordLimit;
    [global::ProtoBuf.ProtoMemberAttribute(3, IsRequired = true, Name=@"RecordLimit", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int? RecordLimit {
      get { return _RecordLimit; }
      set { _RecordLimit = value; }
    }
    private int? _RecordOffset;
    [global::ProtoBuf.ProtoMemberAttribute(4, IsRequired = true, Name=@"RecordOffset", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int? RecordOffset {
      get { return _RecordOffset; }
      set { _RecordOffset = value; }
    }
    /// <summary>
    /// Null leaves tag 5 off the wire; an empty string is a different value and is written.
    /// </summary>
    private string _Search = null;
    [global::ProtoBuf.ProtoMemberAttribute(5, IsRequired = false, Name=@"Search", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string Search {
      get { return _Search; }
      set { _Search = value; }
    }
    /// <summary>
    /// From and To are not nullable, so an unset bound reads as DateTime.MinValue rather than null;
    /// code that needs to know whether a bound was given has to compare against that value.
    /// </summary>
    private DateTime _From = default;
    [global::ProtoBuf.ProtoMemberAttribute(6, IsRequired = false, Name=@"From", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public DateTime From {
      get { return _From; }
      set { _From = value; }
    }
    private DateTime _To = default;
    [global::ProtoBuf.ProtoMemberAttribute(7, IsRequired = false, Name=@"To", DataFormat = global::ProtoBuf.DataFormat.Default)]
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
