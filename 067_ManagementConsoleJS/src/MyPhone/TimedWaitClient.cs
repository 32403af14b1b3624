/*
 * Implements IClient with every property and method throwing NotImplementedException, so it holds
 * no state and one instance can be shared. MyPhoneSessionCache stores that instance under a
 * removed session id for five minutes. During that time lookups return it rather than null, which
 * stops MyPhoneSessionExtensions.GetClient from creating a new session for that id.
 */
using MyPhone.Notifications;
using MyPhoneServer.Common;
using MyPhoneServer.Http;
using ProtoBuf;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DateTime = System.DateTime;


#nullable enable
namespace ManagementConsoleJS.MyPhone;

/// <summary>
/// It has no fields, so the one shared instance needs no synchronisation.
/// </summary>
public class TimedWaitClient : IClient
{
    public int AddpTimeout => throw new NotImplementedException();

    public int DNHash => throw new NotImplementedException();

    public IMessageSerializer Serializer => throw new NotImplementedException();

    public IMyPhoneSession Session => throw new NotImplementedException();

    public string UserID => throw new NotImplementedException();

    public string ChatId => throw new NotImplementedException();

    public void Disconnect()
    {
        throw new NotImplementedException();
    }

    public void ReportConnected()
    {
        throw new NotImplementedException();
    }

    public void ReportDisconected()
    {
        throw new NotImplementedException();
    }

    public bool SendNotification(IExtensible eMessage, byte[] bytes)
    {
        throw new NotImplementedException();
    }

    public Task<bool> HandleRequest(IServiceProvider serviceProvider, GenericMessage request, RequestContext transport, DateTime dtUtcArrived, Stream response, string traceId, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }

    public Task SyncAnonymousSessionData(bool sendMessageOnCall = true)
    {
        throw new NotImplementedException();
    }
}
