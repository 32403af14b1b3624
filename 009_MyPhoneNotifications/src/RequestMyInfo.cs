/*
 * Has no fields, so its serialized form is an empty protobuf message whose type alone carries the
 * request, and unknown fields received are held in extensionObject.
 */
using System.Diagnostics.CodeAnalysis;
using ProtoBuf;

namespace MyPhone.Notifications
{
    [ProtoContract(Name=@"RequestMyInfo")]
    public  class RequestMyInfo : global::ProtoBuf.IExtensible
    {

        private global::ProtoBuf.IExtension extensionObject;
        public RequestMyInfo()
        {
        }

        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
    }
}
