/*
 * Requests a transfer of one connection to a destination. All three fields are required and use
 * tags 1 to 3, the same layout as the divert request without its vmail flag.
 */
using ProtoBuf;

namespace MyPhone.Notifications
{
    [ProtoContract(Name = "RequestTransferCall")]
    public class RequestTransferCall : IExtensible
    {
        private int? _LocalConnectionId;

        private bool? _IsLocal;

        private string _Destination;

        /// <summary>
        /// None of the three members carries a DefaultValue attribute, since all of them are marked
        /// required.
        /// </summary>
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

        /// <summary>
        /// IsLocal is sent as a protobuf bool varint, which is one byte on the wire for either true
        /// or false.
        /// </summary>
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

        [ProtoMember(3, IsRequired = true, Name = "Destination", DataFormat = DataFormat.Default)]
        public string Destination
        {
            get
            {
                return _Destination;
            }
            set
            {
                _Destination = value;
            }
        }

        private IExtension extensionObject;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
    }
}
