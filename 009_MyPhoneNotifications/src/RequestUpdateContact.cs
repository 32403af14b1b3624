/*
 * Sends an address book change made of an ActionType value and the Contact itself, both required,
 * plus optional raw image bytes. The Contact is serialized as a nested message under tag 2, so its
 * own contract decides the layout inside that field.
 */
using System;
using System.ComponentModel;
using ProtoBuf;

namespace MyPhone.Notifications
{
    [ProtoContract(Name = "RequestUpdateContact")]
    public class RequestUpdateContact : IExtensible
    {
        private ActionType? _Action;

        private Contact _NewContact;

        [ProtoMember(1, IsRequired = true, Name = "Action", DataFormat = DataFormat.TwosComplement)]
        public ActionType? Action
        {
            get
            {
                return _Action;
            }
            set
            {
                _Action = value;
            }
        }

        [ProtoMember(2, IsRequired = true, Name = "NewContact", DataFormat = DataFormat.Default)]
        public Contact NewContact
        {
            get
            {
                return _NewContact;
            }
            set
            {
                _NewContact = value;
            }
        }

        private byte[] _ImageContent;

        /// <summary>
        /// The image goes out as a length-prefixed bytes field holding the array as is. A
        /// 2,000-byte image adds those bytes plus a one-byte key and a two-byte length, because
        /// 2,000 needs two varint bytes.
        /// </summary>
        [ProtoMember(3, IsRequired = false, Name = "ImageContent", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public byte[] ImageContent
        {
            get
            {
                return _ImageContent;
            }
            set
            {
                _ImageContent = value;
            }
        }

        private IExtension extensionObject;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
    }
}
