/*
 * Identifies one contact by its numeric Id, optionally narrowed by ContactType, as a protobuf
 * request message.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using ProtoBuf;

namespace MyPhone.Notifications
{
    [ProtoContract(Name=@"RequestGetContactById")]
    public  class RequestGetContactById : global::ProtoBuf.IExtensible
    {

        /// <summary>
        /// Id is the only field here marked IsRequired, so it is meant to be set on every request
        /// even though its type allows null.
        /// </summary>
        private System.Nullable<int> _Id;
        [ProtoMember(1, IsRequired = true, Name=@"Id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public System.Nullable<int> Id
        {
            get {return _Id;}
            set {_Id = value;}
        }
        /// <summary>
        /// The ContactType enum is sent as its integer value, and null omits it.
        /// </summary>
        private System.Nullable<ContactType> _ContactType;
        [ProtoMember(2, IsRequired = false, Name=@"ContactType", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public System.Nullable<ContactType> ContactType
        {
            get {return _ContactType;}
            set {_ContactType = value;}
        }
        private global::ProtoBuf.IExtension extensionObject;

        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
    }
}
