/*
 * Holds the parameters of a paged contact search as a protobuf message in which every field is
 * optional: the search text, paging values, sort order, source toggles for company, personal and
 * bridge entries, and filters that require an email or mobile number. The class only stores
 * values, and nothing here checks that Offset and Count are non-negative or that the toggles agree
 * with one another. ToString renders most of the fields as a single line of text.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using ProtoBuf;

namespace MyPhone.Notifications
{
    [ProtoContract(Name=@"RequestLookupContact")]
    public  class RequestLookupContact : global::ProtoBuf.IExtensible
    {

        /// <summary>
        /// The search text is sent as given, and null leaves it out of the message, so the receiver
        /// sees it as null.
        /// </summary>
        private string _Input;
        [ProtoMember(1, IsRequired = false, Name=@"Input", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string Input
        {
            get {return _Input;}
            set {_Input = value;}
        }
        /// <summary>
        /// Offset and Count are int? values sent as plain varints, so null omits them and a
        /// negative value costs ten bytes on the wire.
        /// </summary>
        private System.Nullable<int> _Offset;
        [ProtoMember(2, IsRequired = false, Name=@"Offset", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public System.Nullable<int> Offset
        {
            get {return _Offset;}
            set {_Offset = value;}
        }
        private System.Nullable<int> _Count;
        [ProtoMember(3, IsRequired = false, Name=@"Count", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public System.Nullable<int> Count
        {
            get {return _Count;}
            set {_Count = value;}
        }
        private System.Nullable<bool> _ExtIncluded;
        [ProtoMember(4, IsRequired = false, Name=@"ExtIncluded", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public System.Nullable<bool> ExtIncluded
        {
            get {return _ExtIncluded;}
            set {_ExtIncluded = value;}
        }
        /// <summary>
        /// The SortContactsBy enum travels as its underlying integer value.
        /// </summary>
        private System.Nullable<SortContactsBy> _SortBy;
        [ProtoMember(5, IsRequired = false, Name=@"SortBy", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public System.Nullable<SortContactsBy> SortBy
        {
            get {return _SortBy;}
            set {_SortBy = value;}
        }
        private System.Nullable<bool> _MustHaveEmail;
        [ProtoMember(6, IsRequired = false, Name=@"MustHaveEmail", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public System.Nullable<bool> MustHaveEmail
        {
            get {return _MustHaveEmail;}
            set {_MustHaveEmail = value;}
        }
        /// <summary>
        /// SearchBy is a bare int rather than an enum, so any integer passes through unchecked.
        /// </summary>
        private System.Nullable<int> _SearchBy;
        [ProtoMember(7, IsRequired = false, Name=@"SearchBy", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public System.Nullable<int> SearchBy
        {
            get {return _SearchBy;}
            set {_SearchBy = value;}
        }
        private System.Nullable<bool> _SearchBridge;
        [ProtoMember(8, IsRequired = false, Name=@"SearchBridge", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public System.Nullable<bool> SearchBridge
        {
            get {return _SearchBridge;}
            set {_SearchBridge = value;}
        }
        private System.Nullable<bool> _SearchCompany;
        [ProtoMember(9, IsRequired = false, Name=@"SearchCompany", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public System.Nullable<bool> SearchCompany
        {
            get {return _SearchCompany;}
            set {_SearchCompany = value;}
        }
        private System.Nullable<bool> _SearchPersonal;
        [ProtoMember(10, IsRequired = false, Name=@"SearchPersonal", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public System.Nullable<bool> SearchPersonal
        {
            get {return _SearchPersonal;}
            set {_SearchPersonal = value;}
        }
        /// <summary>
        /// Written as a plain varint, so a value with the sign bit set is negative and takes ten
        /// bytes on the wire.
        /// </summary>
        private System.Nullable<int> _SysExtsMask;
        [ProtoMember(11, IsRequired = false, Name=@"SysExtsMask", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public System.Nullable<int> SysExtsMask
        {
            get {return _SysExtsMask;}
            set {_SysExtsMask = value;}
        }
        private System.Nullable<bool> _MustHaveMobile;
        [ProtoMember(12, IsRequired = false, Name=@"MustHaveMobile", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public System.Nullable<bool> MustHaveMobile
        {
            get {return _MustHaveMobile;}
            set {_MustHaveMobile = value;}
        }
        /// <summary>
        /// IncludeCompanyOptions and IncludePersonalOptions are bare int? values with no enum
        /// behind them here, and null omits either one.
        /// </summary>
        private System.Nullable<int> _IncludeCompanyOptions;
        [ProtoMember(13, IsRequired = false, Name=@"IncludeCompanyOptions", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public System.Nullable<int> IncludeCompanyOptions
        {
            get {return _IncludeCompanyOptions;}
            set {_IncludeCompanyOptions = value;}
        }
        private System.Nullable<int> _IncludePersonalOptions;
        [ProtoMember(14, IsRequired = false, Name=@"IncludePersonalOptions", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public System.Nullable<int> IncludePersonalOptions
        {
            get {return _IncludePersonalOptions;}
            set {_IncludePersonalOptions = value;}
        }
        private global::ProtoBuf.IExtension extensionObject;

        /// <summary>
        /// Keeps fields read from the wire that this class does not declare, creating the store
        /// only when createIfMissing is true.
        /// </summary>
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }

        /// <summary>
        /// Joins ten of the fields into one line and leaves out SysExtsMask, MustHaveMobile and
        /// both Include options. Null values print as nothing, so a request with only Input set to
        /// "100" yields "RequestLookupContact: Input=100, ExtIncluded=, MustHaveEmail=, ..." with
        /// every other value blank.
        /// </summary>
        public override string ToString()
        {
            return $"RequestLookupContact: Input={_Input}, ExtIncluded={_ExtIncluded}, MustHaveEmail={_MustHaveEmail}, " +
                $"SearchBy={_SearchBy}, SearchBridge={_SearchBridge}, SearchCompany={_SearchCompany}, " +
                $"SearchPersonal={_SearchPersonal}, SortBy={_SortBy}, Offset={_Offset}, Count={_Count}";
        }
    }
}
