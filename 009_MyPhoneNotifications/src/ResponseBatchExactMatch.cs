/*
 * Returns the answers to a batch of exact-match queries as a repeated list of ResponseExactMatch
 * entries, kept in the order they were added.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using ProtoBuf;

namespace MyPhone.Notifications
{
    [ProtoContract(Name=@"ResponseBatchExactMatch")]
    public  class ResponseBatchExactMatch : global::ProtoBuf.IExtensible
    {

        /// <summary>
        /// Never null, and deserialization appends into this same list; an entry whose Contact is
        /// null still occupies its slot as an empty nested message.
        /// </summary>
        private readonly global::System.Collections.Generic.List<MyPhone.Notifications.ResponseExactMatch> _Result = new global::System.Collections.Generic.List<MyPhone.Notifications.ResponseExactMatch>();
        [ProtoMember(1, Name=@"Result", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public List<MyPhone.Notifications.ResponseExactMatch> Result
        {
            get { return _Result; }
        }
        private global::ProtoBuf.IExtension extensionObject;

        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
    }
}
