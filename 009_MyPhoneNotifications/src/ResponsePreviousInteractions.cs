/*
 * Carries a list of earlier interactions back to the client as a protobuf-net message whose only
 * field, number 1, repeats one InteractionDetails entry per item.
 */
namespace MyPhone.Notifications
{
  [global::ProtoBuf.ProtoContract(Name = @"ResponsePreviousInteractions")]
  public class ResponsePreviousInteractions : global::ProtoBuf.IExtensible
  {

    /// <summary>
    /// Created once and never replaced, so the getter never returns null; decoding appends into it,
    /// and an empty list writes nothing.
    /// </summary>
    private readonly global::System.Collections.Generic.List<InteractionDetails> _Interactions = new global::System.Collections.Generic.List<InteractionDetails>();

    [global::ProtoBuf.ProtoMember(1, Name = @"Interactions", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<InteractionDetails> Interactions
    {
      get { return _Interactions; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
}
