/*
 * Asks for a call report by a single required integer, ActiveConnection.
 */
namespace MyPhone.Notifications
{
  [global::ProtoBuf.ProtoContract(Name=@"RequestCallReport")]
  public class RequestCallReport : global::ProtoBuf.IExtensible
  {
    private int? _ActiveConnection;

    /// <summary>
    /// Because it is required, a set value is written even when it is zero. TwosComplement makes a
    /// negative value take ten bytes on the wire.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"ActiveConnection", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int? ActiveConnection
    {
      get { return _ActiveConnection; }
      set { _ActiveConnection = value; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
}
