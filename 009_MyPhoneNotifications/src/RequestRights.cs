/*
 * Asks for rights on one DN, given as a single required string.
 */
namespace MyPhone.Notifications
{
  [global::ProtoBuf.ProtoContract(Name=@"RequestRights")]
  public class RequestRights : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// DN has no initializer and stays null until set. Because it is required, a set empty string
    /// is still written.
    /// </summary>
    private string _DN;

    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"DN", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public string DN
    {
      get { return _DN; }
      set { _DN = value; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
}
