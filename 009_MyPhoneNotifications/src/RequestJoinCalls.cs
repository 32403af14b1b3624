/*
 * Carries a join request made of a device contact string and two local connection ids. All three
 * are required and sent under tags 1 to 3.
 */
using ProtoBuf;

namespace MyPhone.Notifications
{
    [ProtoContract(Name = "RequestJoinCalls")]
    public class RequestJoinCalls : IExtensible
    {
        private string _DeviceContact;

        [ProtoMember(1, IsRequired = true, Name = "DeviceContact", DataFormat = DataFormat.Default)]
        public string DeviceContact
        {
            get
            {
                return _DeviceContact;
            }
            set
            {
                _DeviceContact = value;
            }
        }

        private int? _MovePartyOfLocalConnectionId;

        /// <summary>
        /// The two ids are separate fields with distinct tags, and the class itself enforces no
        /// relation between them. With ids 7 and 12, the message holds tag 2 = 7 and tag 3 = 12,
        /// each a one-byte varint after a one-byte key, because both values are under 128.
        /// </summary>
        [ProtoMember(2, IsRequired = true, Name = "MovePartyOfLocalConnectionId", DataFormat = DataFormat.TwosComplement)]
        public int? MovePartyOfLocalConnectionId
        {
            get
            {
                return _MovePartyOfLocalConnectionId;
            }
            set
            {
                _MovePartyOfLocalConnectionId = value;
            }
        }

        private int? _ReplaceLocalConnectionIdWithMovedParty;

        [ProtoMember(3, IsRequired = true, Name = "ReplaceLocalConnectionIdWithMovedParty", DataFormat = DataFormat.TwosComplement)]
        public int? ReplaceLocalConnectionIdWithMovedParty
        {
            get
            {
                return _ReplaceLocalConnectionIdWithMovedParty;
            }
            set
            {
                _ReplaceLocalConnectionIdWithMovedParty = value;
            }
        }

        private IExtension extensionObject;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
    }
}
