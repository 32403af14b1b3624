#pragma warning disable CS0612, CS0618, CS0169, CS1591
namespace MyPhone.Notifications
{
    [global::ProtoBuf.ProtoContractAttribute(Name = @"RequestGetExtensions")]
    [System.Obsolete("Use RequestLookup")]
    public class RequestGetExtensions : global::ProtoBuf.IExtensible
    {
        /// <summary>
        /// Optional: null omits tag 1, and a receiver reads that back as null rather than as the
        /// enum's zero value.
        /// </summary>
        private MyPhone.Notifications.DnType? _Type;
        [global::ProtoBuf.ProtoMemberAttribute(1, IsRequired = false, Name = @"Type", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [global::System.ComponentModel.DefaultValue(null)]
        public MyPhone.Notifications.DnType? Type
        {
            get { return _Type; }
            set { _Type = value; }
        }
        private global::ProtoBuf.IExtension extensionObject;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);

        /// <summary>
        /// Interpolating a null Type yields an empty string, so an unset request prints as
        /// "RequestGetExtensions: Type="; a set value prints its enum name.
        /// </summary>
        public override string ToString()
        {
            return $"RequestGetExtensions: Type={Type}";
        }
    }
}
#pragma warning disable CS0612, CS0618, CS0169, CS1591
namespace MyPhone.Notifications
{
#if !MYPHONESERVER // 049 declares this type again (its copy is built)
    [global::ProtoBuf.ProtoContractAttribute(Name = @"ResponseGetExtensions")]
    [System.Obsolete("Use RequestLookup")]
    public class ResponseGetExtensions : global::ProtoBuf.IExtensible
    {
        /// <summary>
        /// Required, so Action is written even when it holds the enum's zero value.
        /// </summary>
        private ActionType? _Action;
        [global::ProtoBuf.ProtoMemberAttribute(1, IsRequired = true, Name = @"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public ActionType? Action
        {
            get { return _Action; }
            set { _Action = value; }
        }
        /// <summary>
        /// Never null and appended to in place on read; each ExtensionInfo is a separate
        /// length-prefixed entry under tag 2.
        /// </summary>
        private readonly global::System.Collections.Generic.List<ExtensionInfo> _Items = new global::System.Collections.Generic.List<ExtensionInfo>();
        [global::ProtoBuf.ProtoMemberAttribute(2, Name = @"Items", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public global::System.Collections.Generic.List<ExtensionInfo> Items
        {
            get { return _Items; }
        }

        private global::ProtoBuf.IExtension extensionObject;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }
#endif
}
