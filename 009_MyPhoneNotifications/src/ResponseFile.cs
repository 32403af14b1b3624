/*
 * Returns file bytes in a single optional Content field; a null array is not written, so such a
 * reply reads back with Content null.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using ProtoBuf;

namespace MyPhone.Notifications
{
    [ProtoContract(Name=@"ResponseFile")]
    public  class ResponseFile : global::ProtoBuf.IExtensible
    {

        /// <summary>
        /// Stores the array reference it is given, without copying it.
        /// </summary>
        private byte[] _Content;
        [ProtoMember(1, IsRequired = false, Name=@"Content", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public byte[] Content
        {
            get {return _Content;}
            set {_Content = value;}
        }
        private global::ProtoBuf.IExtension extensionObject;

        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
    }
}
