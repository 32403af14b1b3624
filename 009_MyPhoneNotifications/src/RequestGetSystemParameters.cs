/*
 * Requests the system settings with an empty message that has no fields, only extension storage
 * for unknown incoming ones.
 */
using ProtoBuf;

namespace MyPhone.Notifications
{
    [ProtoContract(Name = "RequestGetSystemParameters")]
    public class RequestGetSystemParameters : IExtensible
    {
        private IExtension extensionObject;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
    }
}
