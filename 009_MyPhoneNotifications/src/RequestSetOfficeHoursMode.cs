/*
 * Asks the server to switch the office-hours mode. It holds a single optional int at tag 1,
 * written as a varint, with null meaning not sent; unknown fields are kept through
 * GetExtensionObject.
 */
using ProtoBuf;
using System.ComponentModel;

namespace MyPhone.Notifications
{
  [global::ProtoBuf.ProtoContract(Name=@"RequestSetOfficeHoursMode")]
  public class RequestSetOfficeHoursMode : global::ProtoBuf.IExtensible
  {
    private int? _CurrentInOutOfficeMode;
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"CurrentInOutOfficeMode", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public int? CurrentInOutOfficeMode
    {
      get { return _CurrentInOutOfficeMode; }
      set { _CurrentInOutOfficeMode = value; }
    }

    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
    {
      return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }
    private global::ProtoBuf.IExtension extensionObject;
  }

}
