/*
 * Asks the server to bring the parties of a connection into a conference. The connection id and
 * IsLocal are required; the conference PIN and the participant option are optional. The
 * participant option is an OptConnectParticipant enum sent as a varint, and it is written only
 * when it is not null.
 */
using System.ComponentModel;
using ProtoBuf;

namespace MyPhone.Notifications
{
    [ProtoContract(Name = "RequestJoinCallParticipantsToConference")]
    public class RequestJoinCallParticipantsToConference : IExtensible
    {
        private int? _LocalConnectionId;

        private bool? _IsLocal;

        private string _ConferencePIN;

        private OptConnectParticipant? _Participants;

        [ProtoMember(1, IsRequired = true, Name = "LocalConnectionId", DataFormat = DataFormat.TwosComplement)]
        public int? LocalConnectionId
        {
            get
            {
                return _LocalConnectionId;
            }
            set
            {
                _LocalConnectionId = value;
            }
        }

        [ProtoMember(2, IsRequired = true, Name = "IsLocal", DataFormat = DataFormat.Default)]
        public bool? IsLocal
        {
            get
            {
                return _IsLocal;
            }
            set
            {
                _IsLocal = value;
            }
        }

        /// <summary>
        /// The PIN is a string, so leading zeros are preserved exactly as given.
        /// </summary>
        [ProtoMember(3, IsRequired = false, Name = "ConferencePIN", DataFormat = DataFormat.Default)]
        [DefaultValue(null)]
        public string ConferencePIN
        {
            get
            {
                return _ConferencePIN;
            }
            set
            {
                _ConferencePIN = value;
            }
        }

        /// <summary>
        /// TwosComplement on an enum writes its underlying integer value. Renumbering the enum's
        /// members therefore changes what the server receives, even though this class stays the
        /// same.
        /// </summary>
        [ProtoMember(4, IsRequired = false, Name = "Participants", DataFormat = DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public OptConnectParticipant? Participants
        {
            get
            {
                return _Participants;
            }
            set
            {
                _Participants = value;
            }
        }

        private IExtension extensionObject;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
    }
}
