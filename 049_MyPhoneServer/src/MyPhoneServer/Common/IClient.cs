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
using DateTime = System.DateTime;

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

	// The client's own extension and its names, read from the configuration by the user id.
	SOLLAVEX.Configuration.Extension Extension => SOLLAVEX.Configuration.PhoneSystem.Root.GetDNByNumber(UserID) as SOLLAVEX.Configuration.Extension;
	string FirstName => Extension?.FirstName;
	string LastName => Extension?.LastName;
	string Email => Extension?.EmailAddress;

	/// <summary>Sends a notification to this client itself.</summary>
	Task NotifyItselfAsync(IExtensible eMessage, byte[] bytes) => Task.FromResult(SendNotification(eMessage, bytes));
}
