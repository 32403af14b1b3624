/*
 * Defines a delete request for call history made of a required delete type, a list of record ids
 * and an optional StartFrom time; protobuf-net writes each member under its numbered tag.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using System.ComponentModel;
namespace MyPhone.Notifications {
  [global::ProtoBuf.ProtoContractAttribute(Name=@"RequestDeleteCallHistory")]
  public class RequestDeleteCallHistory : global::ProtoBuf.IExtensible {
    private DeleteHistoryType? _Type;
    [global::ProtoBuf.ProtoMemberAttribute(1, IsRequired = true, Name=@"Type", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public DeleteHistoryType? Type {
      get { return _Type; }
      set { _Type = value; }
    }
    
    /// <summary>
    /// Not packed, so each id is written as its own tag-2 varint; the list is never null, reading
    /// appends to it in place, and duplicate ids stay as separate entries.
    /// </summary>
    private readonly global::System.Collections.Generic.List<int?> _IdList = new global::System.Collections.Generic.List<int?>();
    [global::ProtoBuf.ProtoMemberAttribute(2, Name=@"IdList", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public global::System.Collections.Generic.List<int?> IdList {
      get { return _IdList; }
    }
  
    /// <summary>
    /// StartFrom is a non-nullable DateTime, so when it is not set it reads as DateTime.MinValue.
    /// </summary>
    private DateTime _StartFrom = default;
    [global::ProtoBuf.ProtoMemberAttribute(3, IsRequired = false, Name=@"StartFrom", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public DateTime StartFrom {
      get { return _StartFrom; }
      set { _StartFrom = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  
}
