/*
 * Static entry points for the HTTP layer. CreateClient makes a new HttpClient per session, and the
 * other methods forward disconnect-by-token, session lookup and failed-attempt reporting to
 * ClientManager. Wrong attempts are tagged with the Tapi event source.
 */
namespace MyPhoneServer.Http;

using Microsoft.Extensions.Logging;
using Common;
using System.Collections.Concurrent;
using ExtensionUtils;

public static class HttpClientFactory
{
    public static HttpClient CreateClient(IMyPhoneSession session)
    {
        return new HttpClient(session);
    }
    
    public static void DisconnectClientsByToken(string token)
    {
        ClientManager.DisconnectClientsByToken(token);
    }

    public static IClient GetClient(string SessionId)
    {
        return ClientManager.GetClient(SessionId);
    }

    public static void ProcessWrongAttempt(string ip, string userAgent)
    {
        ClientManager.ProcessWrongAttempt(ip, userAgent, SOLLAVEXEventSource.Tapi);
    }


}
