/*
 * Sets up each client session with configured limits, then runs every incoming request through a
 * shared concurrency gate. The constructor reads phone-system parameters that override the session
 * timeout, the number of requests processed at once and how long a request waits for a slot.
 * HandleRequest takes a slot, hands the message to the serializer for dispatch, stamps server-time
 * replies and writes the reply to the response stream. When the session closes, the client
 * unregisters itself and drops the session, so later requests get a no-permission reply.
 * UserInfoUpdated keeps retrying the live-chat update until it succeeds or about 30 seconds pass.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using MyPhoneServer.Http;
using SOLLAVEX.Configuration;
using DateTime = System.DateTime;

namespace MyPhoneServer.Common
{
    public abstract class AbstractClient : IClient, IDisposable
    {
        /// <summary>
        /// Allows 10 requests to be processed at once by default. The constructor replaces it when
        /// MYPHONE_MAX_SIM_REQUESTS holds a positive integer.
        /// </summary>
        private readonly SemaphoreSlim _requestGate = new(10);
        /// <summary>
        /// Milliseconds a request waits for a free slot before it is rejected. The default of 60000
        /// is one minute.
        /// </summary>
        private readonly int MaxWaitForThread = 60000;
        public abstract bool SendNotification(ProtoBuf.IExtensible eMessage, byte[] bytes);
        public abstract Task SyncAnonymousSessionData(bool sendMessageOnCall = true);

        public AbstractClient(IMyPhoneSession session)
        {
            _session = session;

            var ps = PhoneSystem.Root;
            // The session timeout is applied only when the parameter parses as an integer.
            // Otherwise the session keeps its own value.
            var timeout = ps.GetParameterValue("MYPHONE_NOTIFICATIONSESSION_TIMEOUT");
            if (timeout != null && int.TryParse(timeout, out var sessionTimeout))
                session.SessionTimeout = sessionTimeout;
            session.Closed += OnSessionClosed;

            var maxSimRequest = ps.GetParameterValue("MYPHONE_MAX_SIM_REQUESTS");
            // Only positive values are used. For example "0", "-3" or "abc" leave the default gate
            // of 10 in place.
            if (int.TryParse(maxSimRequest, out var maxSimRequests) && maxSimRequests > 0)
                _requestGate = new SemaphoreSlim(maxSimRequests);

            var maxWait = ps.GetParameterValue("MYPHONE_MAX_WAIT_FOR_THREAD");
            if (int.TryParse(maxWait, out var maxWaitTimeout) && maxWaitTimeout > 0)
                MaxWaitForThread = maxWaitTimeout;
        }

        public int AddpTimeout => ClientManager.AddpTimeout;

        /// <summary>
        /// Unregisters this client and detaches the handler. Setting _session to null makes
        /// HandleRequest reply with NoPermission and makes UserInfoUpdated do nothing.
        /// </summary>
        protected virtual void OnSessionClosed(object sender, EventArgs e)
        {
            ClientManager.RemoveClient(this);
            if (_session != null)
                _session.Closed -= OnSessionClosed;
            _session = null;
        }

        public string UserID { get; set; }

        public IMessageSerializer Serializer => ClientManager.serializer;

        public virtual void Disconnect()
        {
            Log.LogTrace("AbstractClient.Disconnect()");
            _session?.Abandon();
        }

        private IMyPhoneSession _session;

        public virtual IMyPhoneSession Session => _session;

        protected static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.Client");

        public async Task<bool> HandleRequest(IServiceProvider serviceProvider, GenericMessage request, RequestContext transport, DateTime dtUtcArrived, System.IO.Stream response, string traceId, CancellationToken cancellationToken)
        {
            Log.LogDebug("HandleRequest from {UserID}@{SessionId}(traceid={TraceId})", UserID, Session?.SessionID4Log, traceId);

            // WaitAsync returns false when MaxWaitForThread ms pass without a free slot, and
            // throws when the token is cancelled. In both cases nothing is written to the response
            // and no slot is held.
            if (!await _requestGate.WaitAsync(MaxWaitForThread, cancellationToken))
            {
                Log.LogWarning("Waiting for thread to process request has been timed out.");
                return false;
            }

            try
            {
                // This is the reply used when the session has already been closed, so a closed
                // client always gets a no-permission answer.
                ProtoBuf.IExtensible protoType = Acknowledges.NoPermission();

                if (_session != null)
                {
                    protoType = await ClientManager.serializer.DeserializeAndCall(serviceProvider, request,
                        new CallbackArgs(this, transport, dtUtcArrived, traceId, cancellationToken));

                    // A null result means there is nothing to send. The method returns false
                    // without writing, and the finally block still frees the slot.
                    if (protoType == null)
                        return false;

                    if (protoType is ResponseServerTime serverTime)
                    {
                        var utcNow = DateTime.UtcNow;
                        // The time is taken at reply time, not at arrival, so the client sees when
                        // the answer left the server. SentAtMSecs holds only the millisecond part,
                        // 0 to 999.
                        serverTime.SentAtServerLocalUTCtime = (MyPhone.Notifications.DateTime)utcNow;
                        serverTime.SentAtMSecs = utcNow.Millisecond;
                    }
                }

                ClientManager.serializer.SerializeToStream(protoType, response);
            }
            finally
            {
                // Releasing in finally frees the slot on every exit path, including exceptions and
                // the early null return. Without it, the gate would run out of slots permanently.
                _requestGate.Release();
            }

            return true;
        }

        public int DNHash { get; internal set; }

        public string ChatId { get; internal set; }

        public async Task UserInfoUpdated()
        {
            try
            {
                if (_session != null)
                {
                    // Makes up to 300 attempts 100 ms apart, about 30 seconds plus the time the
                    // calls take, and stops at the first success.
                    for (int i = 0; i < 300; i++) 
                    {
                        if (await ChatManager.UpdateLiveChatUser(this))
                        {
                            return;
                        }

                        await Task.Delay(100);
                    }
                    Log.LogWarning("Cannot update CRM info for LiveChat user ({SessionId}): waiting for conversation has been timed out", _session.SessionID);
                }
            }
            catch (Exception e)
            {
                Log.LogError(e, "UserInfoUpdated");
            }
        }

        public virtual void Dispose()
        {
            // After disposal, a HandleRequest call that reaches the semaphore throws
            // ObjectDisposedException.
            _requestGate.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
