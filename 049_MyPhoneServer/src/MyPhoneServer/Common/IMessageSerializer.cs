/*
 * Converts protobuf IExtensible messages to bytes or a stream and back. DeserializeAndCall also
 * takes a service provider and CallbackArgs and returns the message asynchronously.
 */
using System.Threading.Tasks;
using ProtoBuf;
using MyPhone.Notifications;

namespace MyPhoneServer.Common;

public interface IMessageSerializer
{
	byte[] Serialize(IExtensible message);
	void SerializeToStream(IExtensible message, System.IO.Stream stream);
	IExtensible Deserialize(System.IO.Stream data);
	Task<IExtensible> DeserializeAndCall(System.IServiceProvider serviceProvider, GenericMessage genericMessage, CallbackArgs args);
}
