/*
 * Asks for the contact matching one number exactly, with an optional DnType and toggles that
 * choose whether company, personal and bridge entries are searched. The class is used on its own
 * and also as the element type of RequestBatchExactMatch.ToSearch, so single and batched lookups
 * share one shape.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using ProtoBuf;

namespace MyPhone.Notifications
{
    [ProtoContract(Name=@"RequestExactMatch")]
    public  class RequestExactMatch : global::ProtoBuf.IExtensible
    {

        private string _Number;
        [ProtoMember(1, IsRequired = false, Name=@"Number", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string Number
        {
            get {return _Number;}
            set {_Number = value;}
        }
        /// <summary>
        /// DnType is a bare int? rather than an enum, so null leaves it out and any integer passes
        /// through unchecked.
        /// </summary>
        private System.Nullable<int> _DnType;
        [ProtoMember(2, IsRequired = false, Name=@"DnType", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public System.Nullable<int> DnType
        {
            get {return _DnType;}
            set {_DnType = value;}
        }
        /// <summary>
        /// The three search toggles are tri-state: null is absent from the message, so only an
        /// explicit true or false reaches the receiver.
        /// </summary>
        private System.Nullable<bool> _SearchCompany;
        [ProtoMember(3, IsRequired = false, Name=@"SearchCompany", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public System.Nullable<bool> SearchCompany
        {
            get {return _SearchCompany;}
            set {_SearchCompany = value;}
        }
        private System.Nullable<bool> _SearchPersonal;
        [ProtoMember(4, IsRequired = false, Name=@"SearchPersonal", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public System.Nullable<bool> SearchPersonal
        {
            get {return _SearchPersonal;}
            set {_SearchPersonal = value;}
        }
        private System.Nullable<bool> _SearchBridge;
        [ProtoMember(5, IsRequired = false, Name=@"SearchBridge", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public System.Nullable<bool> SearchBridge
        {
            get {return _SearchBridge;}
            set {_SearchBridge = value;}
        }
        private global::ProtoBuf.IExtension extensionObject;

        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
    }
}
