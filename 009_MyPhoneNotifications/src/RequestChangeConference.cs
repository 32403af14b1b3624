/*
 * Describes a change to a conference as five optional strings: method, member, mute, hold and pin.
 * Each one is left out of the message when it is null. Because mute and hold are strings rather
 * than bools, the sender and server have to agree on their text values, and nothing here restricts
 * them.
 */
using System.ComponentModel;
using ProtoBuf;

namespace MyPhone.Notifications
{
    [ProtoContract(Name = "RequestChangeConference")]
    public class RequestChangeConference : IExtensible
    {
        private string _method;

        /// <summary>
        /// None of the fields is required, so an instance with every property null serializes to an
        /// empty message. Whether that message is acceptable is decided on the receiving side.
        /// </summary>
        [ProtoMember(1, IsRequired = false, Name = "method", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string method
        {
            get
            {
                return _method;
            }
            set
            {
                _method = value;
            }
        }

        private string _member;

        [ProtoMember(2, IsRequired = false, Name = "member", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string member
        {
            get
            {
                return _member;
            }
            set
            {
                _member = value;
            }
        }

        private string _mute;

        [ProtoMember(3, IsRequired = false, Name = "mute", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string mute
        {
            get
            {
                return _mute;
            }
            set
            {
                _mute = value;
            }
        }

        private string _hold;

        [ProtoMember(4, IsRequired = false, Name = "hold", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string hold
        {
            get
            {
                return _hold;
            }
            set
            {
                _hold = value;
            }
        }

        private string _pin;

        /// <summary>
        /// This pin uses tag 5 and the lowercase name "pin". It is a separate field in a separate
        /// message from the ConferencePIN member of the join request.
        /// </summary>
        [ProtoMember(5, IsRequired = false, Name = "pin", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string pin
        {
            get
            {
                return _pin;
            }
            set
            {
                _pin = value;
            }
        }

        private IExtension extensionObject;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
    }
}
