/*
 * Carries one chat recipient together with its per-chat flags and status as a protobuf-net message
 * with tags 1 to 7. Every member is nullable and starts as null, so a flag that was never set
 * stays null and is not written. ToString reports only the recipient and two of the flags, for
 * logs and lists. The extension object holds any tags this class has no member for.
 */
using System;
using System.ComponentModel;
using ProtoBuf;
namespace MyPhone.Notifications
{
	[global::ProtoBuf.ProtoContractAttribute(Name = @"ChatRecipientEx")]
    public partial class ChatRecipientEx : IExtensible
    {
        /// <summary>
        /// Builds the text by interpolation: Recipient goes through its own ToString, and a null
        /// flag prints as empty text, so an unset IsRemoved gives "IsRemoved=," rather than False.
        /// </summary>
        public override string ToString()
        {
            return $"ChatRecipientEx: Recipient={this.Recipient}, IsRemoved={this.IsRemoved}, IsWhisperer={this.IsWhisperer}";
        }
        public ChatRecipientEx(){	}

        private ChatRecipient _Recipient = null;
        /// <summary>
        /// Tag 1 holds a nested message, so protobuf-net writes it length-prefixed and creates a
        /// new ChatRecipient when reading.
        /// </summary>
        [global::ProtoBuf.ProtoMemberAttribute(1, IsRequired = false, Name = @"Recipient", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public ChatRecipient Recipient
        {
            get { return this._Recipient; }
            set { this._Recipient = value; }
        }
        private bool? _IsAnonymousActive = null;
        /// <summary>
        /// Marked Obsolete, yet it keeps tag 2, so payloads that still carry it deserialize into
        /// this member. The number stays reserved and must not be given to another member.
        /// </summary>
        [global::System.Obsolete]
		[global::ProtoBuf.ProtoMemberAttribute(2, IsRequired = false, Name = @"IsAnonymousActive", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public bool? IsAnonymousActive
        {
            get { return this._IsAnonymousActive; }
            set { this._IsAnonymousActive = value; }
        }
        private bool? _IsRemoved = null;
        [global::ProtoBuf.ProtoMemberAttribute(3, IsRequired = false, Name = @"IsRemoved", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public bool? IsRemoved
        {
            get { return this._IsRemoved; }
            set { this._IsRemoved = value; }
        }
        private bool? _IsWhisperer = null;
        [global::ProtoBuf.ProtoMemberAttribute(4, IsRequired = false, Name = @"IsWhisperer", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public bool? IsWhisperer
        {
            get { return this._IsWhisperer; }
            set { this._IsWhisperer = value; }
        }
        private bool? _CanAddUsers = null;
        [global::ProtoBuf.ProtoMemberAttribute(5, IsRequired = false, Name = @"CanAddUsers", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public bool? CanAddUsers
        {
            get { return this._CanAddUsers; }
            set { this._CanAddUsers = value; }
        }
        private bool? _CanBeDeleted = null;
        [global::ProtoBuf.ProtoMemberAttribute(6, IsRequired = false, Name = @"CanBeDeleted", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public bool? CanBeDeleted
        {
            get { return this._CanBeDeleted; }
            set { this._CanBeDeleted = value; }
        }
        private ChatRecipientStatus? _Staus = null;
        /// <summary>
        /// Serialized as a plain varint of the enum value under the wire name "Staus", so the
        /// spelling here must match the peer's contract.
        /// </summary>
        [global::ProtoBuf.ProtoMemberAttribute(7, IsRequired = false, Name = @"Staus", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public ChatRecipientStatus? Staus
        {
            get { return this._Staus; }
            set { this._Staus = value; }
        }
        /// <summary>
        /// protobuf-net keeps fields with unknown tags here, so they survive a read and write round
        /// trip. With createIfMissing false, the call below returns null when nothing was stored.
        /// </summary>
        private global::ProtoBuf.IExtension extensionObject;

        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
    }
}
