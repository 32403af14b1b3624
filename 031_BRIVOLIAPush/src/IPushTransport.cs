/*
 * Defines the push notification contract. Missed-call and chat pushes are sent asynchronously.
 * Call-start pushes instead return PushTask objects, and SendCallEndPush takes a set of such
 * tasks. Tasks can also be built with CreatePushTask, started with Run and awaited together
 * through WhenAll.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.Push
{
    public interface IPushTransport : IDisposable
    {
        Task SendMissedCallPush(MissedPushMessage missed, CancellationToken token = default);
        Task SendChatPush(ChatPushMessage message, CancellationToken token = default);
        IEnumerable<PushTask> SendCallStartPush(string extNumber, string replaces, string callerId, 
            string callerName, int callid, int connId, string imageUrl, string clf, CancellationToken token = default);
        IEnumerable<PushTask> SendCallEndPush(IEnumerable<PushTask> toSend);
        PushTask CreatePushTask(Statistics stat, Func<string, int, string> GetData, string priority, bool isStartCall, MessageTypes type, CancellationToken token);
        void Run(PushTask push);
        Task WhenAll(IEnumerable<PushTask> lst);
    }

    /// <summary>
    /// Kind of notification that CreatePushTask builds a PushTask for.
    /// </summary>
    public enum MessageTypes
    {
        Call,
        MissedCall,
        Chat,
        Delete
    }
}
