/*
 * Names a single connection, by its required local id, that the server is asked to auto-answer.
 * The id goes out as an ordinary varint under tag 1.
 */
using ProtoBuf;

namespace MyPhone.Notifications
{
    [ProtoContract(Name = "RequestAutoAnswerConnection")]
    public class RequestAutoAnswerConnection : IExtensible
    {
        private int? _LocalConnectionId;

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
        /// Keeps unknown fields from a newer sender so that a read-then-write round trip does not
        /// drop them.
        /// </summary>
        private IExtension extensionObject;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
    }
}
