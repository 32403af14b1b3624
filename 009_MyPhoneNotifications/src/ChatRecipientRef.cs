/*
 * Defines one recipient entry of a chat message: a required recipient id plus an optional delivery
 * status, read flag, sender flag, member identifier string and emoji. protobuf-net writes each
 * member under its numbered tag. Any optional member left null is omitted and reads back as null,
 * so consumers must treat null as not reported rather than as false or empty.
 */
using ProtoBuf;
using System.ComponentModel;
namespace MyPhone.Notifications {
  [global::ProtoBuf.ProtoContractAttribute(Name=@"ChatRecipientRef")]
  public class ChatRecipientRef : global::ProtoBuf.IExtensible {
    /// <summary>
    /// Required, so it is written even when it is 0.
    /// </summary>
    private int? _IdRecipient;
    [global::ProtoBuf.ProtoMemberAttribute(1, IsRequired = true, Name=@"IdRecipient", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int? IdRecipient {
      get { return _IdRecipient; }
      set { _IdRecipient = value; }
    }
    /// <summary>
    /// ChatDeliveryStatus travels as its integer value, so renumbering enum members changes what
    /// peers decode.
    /// </summary>
    private ChatDeliveryStatus? _Delivery = null;
    [global::ProtoBuf.ProtoMemberAttribute(2, IsRequired = false, Name=@"Delivery", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ChatDeliveryStatus? Delivery {
      get { return _Delivery; }
      set { _Delivery = value; }
    }
    /// <summary>
    /// IsRead and IsSender have three states: true, false, or null when the sender did not include
    /// the tag.
    /// </summary>
    private bool? _IsRead = null;
    [global::ProtoBuf.ProtoMemberAttribute(3, IsRequired = false, Name=@"IsRead", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public bool? IsRead {
      get { return _IsRead; }
      set { _IsRead = value; }
    }
    private bool? _IsSender = null;
    [global::ProtoBuf.ProtoMemberAttribute(4, IsRequired = false, Name=@"IsSender", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public bool? IsSender {
      get { return _IsSender; }
      set { _IsSender = value; }
    }
    private string _MemberGid = null;
    [global::ProtoBuf.ProtoMemberAttribute(5, IsRequired = false, Name=@"MemberGid", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string MemberGid {
      get { return _MemberGid; }
      set { _MemberGid = value; }
    }
    /// <summary>
    /// An empty string is still written as a zero-length entry, whereas null omits tag 6.
    /// </summary>
    private string _Emoji = null;
    [global::ProtoBuf.ProtoMemberAttribute(6, IsRequired = false, Name=@"Emoji", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string Emoji {
      get { return _Emoji; }
      set { _Emoji = value; }
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  
}
