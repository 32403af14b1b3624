/*
 * Defines a connected client on the server: its user, session, serializer and chat id. It handles
 * one incoming GenericMessage asynchronously with trace and cancellation data, pushes
 * notifications as a message plus bytes, syncs anonymous session data, and disconnects.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ProtoBuf;
using MyPhone.Notifications;
using MyPhoneServer.Http;

namespace MyPhoneServer.Common;

public interface IClient
{
	int AddpTimeout { get; }
	string UserID { get; }
	IMyPhoneSession Session { get; }
	IMessageSerializer Serializer { get; }
	int DNHash { get; }
	string ChatId { get; }

	Task<bool> HandleRequest(IServiceProvider serviceProvider, GenericMessage request, RequestContext transport,
		DateTime dtUtcArrived, Stream response, string traceId, CancellationToken cancellationToken);

	bool SendNotification(IExtensible eMessage, byte[] bytes);
	Task SyncAnonymousSessionData(bool sendMessageOnCall = true);
	void Disconnect();
}
