/*
 * Answers a rights query with one required flag, Monitor.
 */
namespace MyPhone.Notifications
{
  [global::ProtoBuf.ProtoContract(Name=@"ResponseRights")]
  public class ResponseRights : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Because Monitor is required, both true and false are written, so false arrives explicitly
    /// rather than as a missing field.
    /// </summary>
    private bool? _Monitor;

    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"Monitor", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public bool? Monitor
    {
      get { return _Monitor; }
      set { _Monitor = value; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
}
