/*
 * Asks the server to divert a call by naming the connection, whether it is local, the destination
 * and the vmail flag. All four fields are marked required, so a sender should set each one before
 * serializing. The extension object holds unknown fields read from the wire so that they are
 * written back unchanged.
 */
using ProtoBuf;

namespace MyPhone.Notifications
{
    [ProtoContract(Name = "RequestDivertCall")]
    public class RequestDivertCall : IExtensible
    {
        private int? _LocalConnectionId;

        private bool? _IsLocal;

        private string _Destination;

        private bool? _vmail;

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

        [ProtoMember(4, IsRequired = true, Name = "vmail", DataFormat = DataFormat.Default)]
        public bool? vmail
        {
            get
            {
                return _vmail;
            }
            set
            {
                _vmail = value;
            }
        }

        private IExtension extensionObject;

        /// <summary>
        /// With createIfMissing false, a caller can check for stored unknown fields without
        /// allocating anything. With true, the store is built on first use, which the serializer
        /// does when it meets a tag this class does not declare.
        /// </summary>
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
    }
}
