/*
 * Has no fields of its own, so an instance serializes to an empty protobuf message whose type
 * alone carries the request, and any unknown fields read from the wire are kept in the extension
 * store.
 */
using System.Diagnostics.CodeAnalysis;
using ProtoBuf;

namespace MyPhone.Notifications
{
    [ProtoContract(Name=@"RequestCreateConferenceScheduleTemplate")]
    public  class RequestCreateConferenceScheduleTemplate : global::ProtoBuf.IExtensible
    {

        private global::ProtoBuf.IExtension extensionObject;
        public RequestCreateConferenceScheduleTemplate()
        {
        }

        /// <summary>
        /// Stays null until protobuf-net must hold an unknown field or a caller passes
        /// createIfMissing true, at which point Extensible.GetExtensionObject creates it through
        /// the ref.
        /// </summary>
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
    }
}
