/*
 * Uploads a file into a user folder in one message, with the whole body in Content alongside the
 * required Folder and the optional FileName and Extension. Folder and FileName keep the field
 * numbers used in RequestGetFile, but Content takes number 3 and Extension moves to 4, so the two
 * types differ on the wire from field 3 on.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using ProtoBuf;

namespace MyPhone.Notifications
{
    [ProtoContract(Name=@"RequestPutFile")]
    public  class RequestPutFile : global::ProtoBuf.IExtensible
    {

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
        /// A protobuf bytes field holding the entire file in memory. The setter keeps the caller's
        /// array reference, so changing that array after assignment changes what is sent, and null
        /// omits the field.
        /// </summary>
        private byte[] _Content;
        [ProtoMember(3, IsRequired = false, Name=@"Content", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public byte[] Content
        {
            get {return _Content;}
            set {_Content = value;}
        }
        /// <summary>
        /// Field number 4 here, unlike RequestGetFile, where Extension is number 3.
        /// </summary>
        private string _Extension;
        [ProtoMember(4, IsRequired = false, Name=@"Extension", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string Extension
        {
            get {return _Extension;}
            set {_Extension = value;}
        }
        private global::ProtoBuf.IExtension extensionObject;

        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
    }
}
