/*
 * Runs one call's push lifecycle in the background. The constructor starts sending call-start
 * pushes, and the task then waits. Stop wakes it to send call-end pushes for the deliveries that
 * succeeded, after which it awaits all transport tasks.
 */
using _BRIVOLIA.Push;
using GenericUtilsNet;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;

namespace _torreLin.Push;

internal class PushSending : IDisposable
{
    private readonly IPushTransport _pushTransport;
    private readonly CancellationTokenSource Source = new();
    private readonly AsyncManualResetEvent Complete = new();
    /// <summary>
    /// Two holders release the token source: the owner's Dispose and the finally block of Start.
    /// The source is disposed only after both have released it.
    /// </summary>
    private int UsageCount = 2;

    public PushSending(IPushTransport pushTransport, string dn, string replaces, string callerid, string callername, int callId, int connId, string contactImage, string clf)
    {
        _pushTransport = pushTransport;
        _ = Task.Run(async () => await Start(dn, replaces, callerid, callername, callId, connId, contactImage, clf));
    }
    public void Stop()
    {
        Source.Cancel();
        Complete.Set();
    }
    public void Dispose()
    {
        if (Interlocked.Decrement(ref UsageCount) == 0)
        {
            Source.Dispose();
        }
    }

    private async Task Start(string dn, string replaces, string callerid, string callername, int callid, int connId, string contactImage, string clf)
    {
        try
        {
            LoggerNet.Log.Info($"Sending PUSH call-started for dn={dn}, replaces={replaces}, callerid={callerid}, callername={callername}, Id={callid}.{connId}, image={contactImage}");

            // If Stop ran before this task started, nothing is sent.
            if (Source.IsCancellationRequested)
            {
                return;
            }

            var tasks = _pushTransport.SendCallStartPush(dn, replaces, callerid, callername, callid, connId, contactImage, clf, Source.Token);

            // With no transport tasks there is nothing to end, so control goes straight to the
            // finally block.
            if (tasks.Any())
            {
                await Complete.WaitAsync().ConfigureAwait(false);

                LoggerNet.Log.Info($"Sending PUSH call-ended for dn={dn}, replaces={replaces}, callerid={callerid}, callername={callername}, Id={callid}.{connId}");

                // Only deliveries whose task returned true get a call-end push.
                _pushTransport.SendCallEndPush(tasks.Where(x => x.Task.Result));

                await _pushTransport.WhenAll(tasks);
            }
        }
        catch (Exception e)
        {
            LoggerNet.Log.Exception(e);
        }
        finally
        {
            Dispose();
        }
    }
}
