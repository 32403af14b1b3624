/*
 * Handles call events and socket requests for one application. Events pushed through
 * DeliverNextUpdate go into an unbounded queue. One Deliver run at a time drains that queue, gives
 * each event the next sequence number and sends the JSON to a snapshot of the connected sockets.
 * Each socket runs through RunWebSocketAsync, which reads its messages, routes each request by
 * path to the call-flow service and queues the answer as a Response event. Because the answer goes
 * through the same queue, every connected socket receives it, not only the one that asked.
 */
using ManagementConsoleJS.Models;
using ManagementConsoleJS.Models.CallControl;
using Microsoft.Extensions.Primitives;
using System.Collections.Concurrent;
using System.Dynamic;
using System.Text.Json;

namespace ManagementConsoleJS.Services
{
    /// <summary>
    /// Work per application
    /// </summary>
    public sealed class ExternalCallFlowApplication : IExternalCallFlowAppHookDelivery
    {
        public string AppID { get { return appSettings.AppID; } }
        public string Secret { get { return appSettings.Secret; } }
        /// <summary>
        /// Starts empty, and nothing in this class reads or writes it; callers fill and read it.
        /// </summary>
        public ConcurrentDictionary<int, string> DNs { get; set; } = new();
        private ExternalAppSettings appSettings;
        private ILogger<ExternalCallFlowApplication> logger;


        /// <summary>
        /// The sockets that currently receive events. It is guarded by its own lock, so adding or
        /// removing a socket never waits on delivery.
        /// </summary>
        readonly List<ExternalCallFowAppWSChannel> wsChannels = new();

        /// <summary>
        /// Takes events from any thread and is drained only inside Deliver, and only while
        /// task_running is set.
        /// </summary>
        readonly System.Threading.Channels.Channel<ExternalCallFlowAppHookEvent> theQueue =
                System.Threading.Channels.Channel.CreateUnbounded<ExternalCallFlowAppHookEvent>(new() { SingleReader = false, SingleWriter = false });

        static readonly JsonSerializerOptions serializerOptions = new() { WriteIndented = true };

        /// <summary>
        /// Next sequence number to hand out. It is changed only inside Deliver, and only one
        /// Deliver run is active at a time, so numbers keep rising across runs without gaps.
        /// </summary>
        long transaction_flow = 0;

        /// <summary>
        /// True while a Deliver run is draining the queue. It is read and written only under
        /// lock(this).
        /// </summary>
        bool task_running;

        async void Deliver()
        {
            try
            {
                logger.LogDebug("delivery started for {AppID}", AppID);

                // Kept only for the closing log line. If the queue is already empty, the logged
                // range is [n..n].
                var firstTransaction = transaction_flow;

                var lastTansation = firstTransaction;

                for (; ; )
                {
                    ExternalCallFlowAppHookEvent thedata = null;

                    // Setting task_running to the result of the read under the same lock that
                    // DeliverNextUpdate uses closes a race. An event written after the last empty
                    // read sees task_running as false and starts a new run, so it is never left in
                    // the queue.
                    lock (this)
                        if ((task_running = theQueue.Reader.TryRead(out thedata)) == false)
                            break;

                    var thePacket = new ExternalCallFlowAppHookPacket() { SequenceNumber = transaction_flow++, Event = thedata, };

                    try
                    {
                        lastTansation = thePacket.SequenceNumber;

                        var theJson = JsonSerializer.Serialize(thePacket, serializerOptions);

                        logger.LogDebug("{AppID} event:\n{TheData}", AppID, theJson);

                        ExternalCallFowAppWSChannel[] wsconn = Array.Empty<ExternalCallFowAppWSChannel>();
                        // Copies the list under the lock so that the awaits below never hold it. A
                        // socket added later in this loop starts receiving events from the next
                        // packet on.
                        lock (wsChannels)
                            wsconn = wsChannels.Count > 0 ? wsChannels.ToArray() : Array.Empty<ExternalCallFowAppWSChannel>();

                        foreach (var ws in wsconn)
                        {
                            try
                            {
                                // Sockets are awaited one by one, so a slow socket delays the
                                // rest. A failure only skips that socket for this packet.
                                await ws.DeliverAsync(theJson);
                            }
                            catch (Exception ex)
                            {
                                logger.LogTrace("{AppID} - web socket delivery failed {Ex}", AppID, ex);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogDebug("{AppID}: Undelivarable {TheData}\n{Exception}", AppID, thePacket.SequenceNumber, ex.Message);
                    }
                }

                logger.LogDebug("{AppID} delivery [{FirstTransaction}..{LastTransaction}]", AppID, firstTransaction, lastTansation);
            }
            catch (Exception ex)
            {
                logger.LogError("delivery failed for {AppID} {Ex}", AppID, ex);
            }
        }

        public void DeliverNextUpdate(ExternalCallFlowAppHookEvent thedata)
        {
            // If the write is refused, the event is dropped and no run is started.
            if (theQueue.Writer.TryWrite(thedata) == false)
                return;

            // The lock is re-entrant, so Deliver can take lock(this) again while running on this
            // thread up to its first await.
            lock (this)
                if (task_running == false)
                    Deliver();
        }

        async Task ProcessWebSocketMethodsAsync(String msg, ExternalCallFlowService externalCallFlowService)
        {
            try
            {
                logger.LogDebug("{AppID} socket request:\n{Msg}", AppID, msg);

                var webSocketRequest = JsonSerializer.Deserialize<ExternalCallFowAppWebSocketRequest>(msg)!;

                // Example: "/callcontrol/101/participants/5/" becomes
                // ["callcontrol","101","participants","5"], which calls GetDNParticipant(AppID,
                // "101", 5). Each list pattern matches an exact length, so patterns of the same
                // length are told apart by their fixed segments.
                var thePath = webSocketRequest.Path.Trim('/').Split('/');

                var theResults =
                    thePath switch
                    {
                        ["callcontrol"] => ((int statusCode, object result))externalCallFlowService.GetFullInfo(appSettings.AppID),
                        ["callcontrol", var dn] => ((int statusCode, object result))externalCallFlowService.GetDNInfo(appSettings.AppID, dn),
                        ["callcontrol", var dn, "devices", var device, "makecall"] => ((int statusCode, object result))await externalCallFlowService.MakeCallFromDNDeviceAsync(appSettings.AppID, dn, device, webSocketRequest.RequestData),
                        ["callcontrol", var dn, "devices", var device] => ((int statusCode, object result))externalCallFlowService.GetDNDevice(appSettings.AppID, dn, device),
                        ["callcontrol", var dn, "makecall"] => ((int statusCode, object result))await externalCallFlowService.MakeCallFromDNAsync(appSettings.AppID, dn, webSocketRequest.RequestData),
                        ["callcontrol", var dn, "devices"] => ((int statusCode, object result))externalCallFlowService.GetDNDevices(appSettings.AppID, dn),
                        ["callcontrol", var dn, "participant", var id, var action] => ((int statusCode, object result))await externalCallFlowService.ControlParticipantAsync(appSettings.AppID, dn, int.Parse(id), action, webSocketRequest.RequestData),
                        ["callcontrol", var dn, "participants", var id] => ((int statusCode, object result))externalCallFlowService.GetDNParticipant(appSettings.AppID, dn, int.Parse(id)),
                        ["callcontrol", var dn, "participants"] => ((int statusCode, object result))externalCallFlowService.GetDNParticipants(appSettings.AppID, dn),

                        _ => throw new InvalidDataException(msg),
                    };

                // The answer is published as an event, so it gets a sequence number and goes to
                // every socket. Clients match it to their request by RequestID.
                DeliverNextUpdate(new()
                {
                    EventType = ExtenalCallFlowEventTypes.Response,
                    Entity = webSocketRequest.RequestID,
                    AttachedData = new ExternalCallFowAppWebSocketResponse() { RequestID = webSocketRequest.RequestID, Path = webSocketRequest.Path, StatusCode = theResults.statusCode, Response = theResults.result }
                });
            }
            catch (Exception ex)
            {
                // An unknown path, a non-numeric participant id or bad JSON ends up here. In that
                // case no answer is sent at all.
                logger.LogError(ex, nameof(ProcessWebSocketMethodsAsync));
            }
        }

        async Task ProcessMessagesAsync(ExternalCallFlowService externalCallFlowService, ExternalCallFowAppWSChannel theChannel, CancellationToken token)
        {
            while (token.IsCancellationRequested == false)
            {
                var msg = await theChannel.ReceiveAsync();

                // Not awaited, so several requests from one socket can run at once and their
                // answers may come back out of order.
                _ = ProcessWebSocketMethodsAsync(msg, externalCallFlowService);
            }

            await theChannel.ShutdownAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "Closed by server side");
        }

        public async Task RunWebSocketAsync(ExternalCallFlowService externalCallFlowService, System.Net.WebSockets.WebSocket ws, CancellationToken token)
        {
            ExternalCallFowAppWSChannel theChannel = new(ws);


            try
            {
                // The socket is registered before any traffic, so it gets events queued from this
                // point on.
                lock (wsChannels)
                    wsChannels.Add(theChannel);

                await Task.WhenAll(theChannel.ProcessWebSocketAsync(token), ProcessMessagesAsync(externalCallFlowService, theChannel, token));
            }
            catch
            {
            }
            finally
            {
                // Runs on every exit, including a swallowed error, so a closed socket never stays
                // in the list that Deliver sends to.
                lock (wsChannels)
                    wsChannels.Remove(theChannel);

                await theChannel.ShutdownAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "Server side shutdown");
            }
        }

        public override string ToString()
        {
            return AppID;
        }
    }
}
