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

        [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name = @"destination")]
        public string destination { get; set; }

        [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name = @"destinationIsLocal")]
        public bool? destinationIsLocal { get; set; }

        [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name = @"destinationLocalConnectionId")]
        public int? destinationLocalConnectionId { get; set; }

        [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name = @"destinationType")]
        public int? destinationType { get; set; }

        [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name = @"StickyAttempts")]
        public string StickyAttempts { get; set; }
    }
}
