/*
 * Names a file to fetch from one of the user folders, using the required Folder and the optional
 * FileName, Extension and ItemId. ResponseFile is the message type that carries file bytes.
 * ToString prints only Folder and FileName.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using ProtoBuf;

namespace MyPhone.Notifications
{
    [ProtoContract(Name=@"RequestGetFile")]
    public  class RequestGetFile : global::ProtoBuf.IExtensible
    {

        /// <summary>
        /// Marked IsRequired and carries a UsersFolder value as its underlying integer; the
        /// nullable type only allows it to be unset in memory before sending.
        /// </summary>
        private System.Nullable<MyPhone.Notifications.UsersFolder> _Folder;
        [ProtoMember(1, IsRequired = true, Name=@"Folder", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public System.Nullable<MyPhone.Notifications.UsersFolder> Folder
        {
            get {return _Folder;}
            set {_Folder = value;}
        }
        private string _FileName;
        [ProtoMember(2, IsRequired = false, Name=@"FileName", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string FileName
        {
            get {return _FileName;}
            set {_FileName = value;}
        }
        /// <summary>
        /// Extension is a separate string from FileName, and nothing here joins the two or checks
        /// for a leading dot.
        /// </summary>
        private string _Extension;
        [ProtoMember(3, IsRequired = false, Name=@"Extension", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string Extension
        {
            get {return _Extension;}
            set {_Extension = value;}
        }
        /// <summary>
        /// An optional numeric item id sent as a plain varint, and null omits it.
        /// </summary>
        private System.Nullable<int> _ItemId;
        [ProtoMember(4, IsRequired = false, Name=@"ItemId", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public System.Nullable<int> ItemId
        {
            get {return _ItemId;}
            set {_ItemId = value;}
        }
        private global::ProtoBuf.IExtension extensionObject;

        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }

        /// <summary>
        /// String.Format prints null arguments as empty text, so with only Folder set the output
        /// ends in "FileName=" with nothing after it, and Extension and ItemId never appear.
        /// </summary>
        public override string ToString()
        {
            return String.Format("RequestGetFile: Folder={0}, FileName={1}", _Folder, _FileName);
        }
    }
}
