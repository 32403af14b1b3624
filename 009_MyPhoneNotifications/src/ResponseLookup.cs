/*
 * Returns one page of contacts in Entries together with an optional TotalCount, so a reader can
 * compare the number of contacts in the page with TotalCount.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using ProtoBuf;

namespace MyPhone.Notifications
{
    [ProtoContract(Name=@"ResponseLookup")]
    public  class ResponseLookup : global::ProtoBuf.IExtensible
    {

        /// <summary>
        /// Never null and only filled by adding to it; Entries.Count gives the size of this page,
        /// for example 20 entries alongside a TotalCount of 135.
        /// </summary>
        private readonly global::System.Collections.Generic.List<MyPhone.Notifications.Contact> _Entries = new global::System.Collections.Generic.List<MyPhone.Notifications.Contact>();
        [ProtoMember(1, Name=@"Entries", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public List<MyPhone.Notifications.Contact> Entries
        {
            get { return _Entries; }
        }
        /// <summary>
        /// Null when the sender leaves it out, which is distinct from a count of zero.
        /// </summary>
        private System.Nullable<int> _TotalCount;
        [ProtoMember(2, IsRequired = false, Name=@"TotalCount", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public System.Nullable<int> TotalCount
        {
            get {return _TotalCount;}
            set {_TotalCount = value;}
        }
        private global::ProtoBuf.IExtension extensionObject;

        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
    }
}
