/*
 * Carries the result of one exact-number match as a single optional Contact; a null Contact is not
 * written, so the message is empty and reads back with Contact null.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using ProtoBuf;

namespace MyPhone.Notifications
{
    [ProtoContract(Name=@"ResponseExactMatch")]
    public  class ResponseExactMatch : global::ProtoBuf.IExtensible
    {

        /// <summary>
        /// Stores the Contact reference it is given, not a copy.
        /// </summary>
        private MyPhone.Notifications.Contact _Contact;
        [ProtoMember(1, IsRequired = false, Name=@"Contact", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public MyPhone.Notifications.Contact Contact
        {
            get {return _Contact;}
            set {_Contact = value;}
        }
        private global::ProtoBuf.IExtension extensionObject;

        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
    }
}
