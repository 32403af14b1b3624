/*
 * Carries a DN string and a day count for a monitoring query, and marks both as required.
 */
namespace MyPhone.Notifications
{
  [global::ProtoBuf.ProtoContract(Name=@"RequestMonitor")]
  public class RequestMonitor : global::ProtoBuf.IExtensible
  {
    private string _DN;
    /// <summary>
    /// Days is nullable in code but required on the wire, and nothing here fills it, so the sender
    /// must set it.
    /// </summary>
    private int? _Days;

    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"DN", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string DN
    {
      get { return _DN; }
      set { _DN = value; }
    }

    [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name = @"Days", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int? Days
    {
      get { return _Days; }
      set { _Days = value; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
}
