/*
 * Keyed list message of ExtensionInfo items. Its add, update, remove and synchronise logic comes
 * from ExtensibleExtListBase, which reads and writes the Items list below. The obsolete-use
 * warning is switched off around the class because the class is marked obsolete yet names itself
 * in its own base type.
 */
#pragma warning disable CS0618

namespace MyPhone.Notifications
{
  [global::ProtoBuf.ProtoContract(Name=@"ResponseGetExtensions")]
  [System.Obsolete("Use RequestLookup")]
  public class ResponseGetExtensions : ExtensibleExtListBase<ResponseGetExtensions, ExtensionInfo>, IExtensibleExtList<ExtensionInfo>, IExtensibleExt, global::ProtoBuf.IExtensible
  {
    public ResponseGetExtensions() {}
    
    private ActionType? _Action;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public ActionType? Action
    {
      get { return _Action; }
      set { _Action = value; }
    }
    /// <summary>
    /// The list is created once and has no setter, so deserialising appends into this instance, and
    /// the base class edits this same instance too.
    /// </summary>
    private readonly global::System.Collections.Generic.List<MyPhone.Notifications.ExtensionInfo> _Items = new global::System.Collections.Generic.List<MyPhone.Notifications.ExtensionInfo>();
    [global::ProtoBuf.ProtoMember(2, Name=@"Items", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<MyPhone.Notifications.ExtensionInfo> Items
    {
      get { return _Items; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
}

#pragma warning restore CS0618
