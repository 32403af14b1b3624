/*
 * Batches several RequestExactMatch queries into one message as a repeated ToSearch field, with
 * each element serialized as its own nested message in list order.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using ProtoBuf;

namespace MyPhone.Notifications
{
    [ProtoContract(Name=@"RequestBatchExactMatch")]
    public  class RequestBatchExactMatch : global::ProtoBuf.IExtensible
    {

        /// <summary>
        /// The list is readonly and created up front, so ToSearch is never null and callers fill it
        /// with Add; an empty list sends no elements.
        /// </summary>
        private readonly global::System.Collections.Generic.List<MyPhone.Notifications.RequestExactMatch> _ToSearch = new global::System.Collections.Generic.List<MyPhone.Notifications.RequestExactMatch>();
        [ProtoMember(1, Name=@"ToSearch", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public List<MyPhone.Notifications.RequestExactMatch> ToSearch
        {
            get { return _ToSearch; }
        }
        private global::ProtoBuf.IExtension extensionObject;

        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
    }
}
