/*
 * Wraps one client WebSocket connection that carries JSON text messages. ConnectAsync opens the
 * socket under its own connect timeout, then starts three loops that share the caller's
 * cancellation token. A read loop joins frames into whole messages and queues them for
 * ReceiveAsync. A write loop drains the messages that SendAsync queues. A watchdog fails when no
 * message arrives in time. The first loop to fail records its exception, aborts the socket and
 * cancels the token, which stops the others; CloseAsync then completes both queues, and Dispose
 * releases the socket.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace McuRouter {
    public class WsTransportNative : IDisposable {
        static NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared by every instance and created lazily by the first constructor. Pooled connections
        /// are dropped after one minute idle or one minute of life, so each reconnect gets a fresh
        /// connection.
        /// </summary>
        static SocketsHttpHandler WebSocketHandler;
        static HttpMessageInvoker Invoker;
        const bool Incoming = false;

        readonly List<KeyValuePair<string, string>> CustomHeaders;
        readonly string WsUrl;
        ClientWebSocket? Ws;
        BufferBlock<String> SendQueue;
        BufferBlock<String> RecvQueue;
        /// <summary>
        /// Owned by the caller and shared by the connect and all three loops. Cancelling it from
        /// any side ends the connection, and SendAsync, CloseAsync and the connect timeout cancel
        /// it too.
        /// </summary>
        readonly CancellationTokenSource TokenSource;
        Exception? LastException;
        readonly string Fqdn;

        /// <summary>
        /// One 1 MiB buffer per instance, reused for every incoming message; RealReceive fills it
        /// from offset zero each time.
        /// </summary>
        readonly byte[]? rxBuffer;
        /// <summary>
        /// Counts 100 ms ticks since the last whole message. ReadTimeoutAsync increments it and
        /// ReadLoopAsync resets it.
        /// </summary>
        int TimeoutCounter;

        ~WsTransportNative() {
            MyLog.Debug("WsTransportNative Destroy");
        }

        public static void InitHandler() {
            WebSocketHandler = new SocketsHttpHandler() {
                PooledConnectionIdleTimeout = TimeSpan.FromMinutes(1),
                PooledConnectionLifetime = TimeSpan.FromMinutes(1),
            };
            Invoker = new HttpMessageInvoker(WebSocketHandler);
        }

        /// <summary>
        /// Only parses the URL host and allocates the buffers; no network work happens until
        /// ConnectAsync.
        /// </summary>
        public WsTransportNative(string wsurl, CancellationTokenSource tokenSource, List<KeyValuePair<string, string>>? customHeaders = null) {
            if (Invoker == null)
                InitHandler();

            TokenSource = tokenSource;
            WsUrl = wsurl;
            Fqdn = new Uri(wsurl).Host;
            CustomHeaders = customHeaders;

            SendQueue = new BufferBlock<string>();
            RecvQueue = new BufferBlock<string>();

            LastEvent = DateTime.UtcNow;
            State = WsTransportState.Disconnected;

            MyLog.Debug("WsTransportNative allocate buffer");
            rxBuffer = new byte[1024 * 1024];
            Ws = new ClientWebSocket();
        }

        public async Task ConnectAsync() {
            // Only a Disconnected transport may connect. A call made while Connecting or Connected
            // is logged and ignored.
            if (State != WsTransportState.Disconnected) {
                MyLog.Warn("Cannot connect, transport already connected");
                return;
            }

            var timeoutTokenSource = new CancellationTokenSource();
            bool isTimeout = false;
            LastException = null;
            CloseStatusMessage = "";
            State = WsTransportState.Connecting;

            try {
                LastEvent = DateTime.UtcNow;

                var uri = new Uri(WsUrl);
                if (CustomHeaders != null) {
                    // set custom headers
                    foreach (var item in CustomHeaders) {
                        Ws!.Options.SetRequestHeader(item.Key, item.Value);
                    }
                }

                // async timeout
                _ = Task.Run(async () => {
                    // Races the handshake: it waits half of Config.WebSocketReadTimeout (15000 ms
                    // if that were 30000), then cancels the shared token. Every exit path of
                    // ConnectAsync cancels timeoutTokenSource, which ends this delay early, so a
                    // finished connect is never cancelled.
                    var tid = Task.CurrentId;
                    try {
                        MyLog.Debug("timeoutTask {0} started", tid);

                        // WebSocket KeepAlive should be set to WebSocketReadTimeout/2,
                        // this guy here is async separate so we won't be getting any alive messages
                        await Task.Delay(Config.WebSocketReadTimeout / 2, timeoutTokenSource.Token);
                        if (TokenSource.IsCancellationRequested == false) {
                            MyLog.Debug("Application WebSocket Connection Timeout");
                            // The flag lets the catch below tell this timeout apart from a
                            // caller's cancellation, because both surface as
                            // OperationCanceledException.
                            isTimeout = true;
                            TokenSource.Cancel();
                            MyLog.Debug("timeoutTask {0} ended with timeout", tid);
                        }
                    } catch (OperationCanceledException) {
                        MyLog.Debug("timeoutTask {0} ended", tid);
                    }
                });

                // Uses the shared static invoker and the caller's token, so either the timeout
                // task or the caller can cut the handshake short.
                await Ws!.ConnectAsync(uri, Invoker, TokenSource.Token);

            } catch (OperationCanceledException) {
                // A timeout becomes an exception for the caller. A plain cancellation by the
                // caller returns quietly, with the state back at Disconnected.
                State = WsTransportState.Disconnected;
                timeoutTokenSource.Cancel();
                if (isTimeout)
                    throw new Exception("WebSocket Connection Timeout");

                MyLog.Info("Transport connection aborted");
                return;

            } catch (Exception ex) {
                State = WsTransportState.Disconnected;
                timeoutTokenSource.Cancel();
                LastException = ex;
                throw;
            }

            // Guards against a handshake that returned without leaving the socket open.
            if (Ws!.State != WebSocketState.Open) {
                State = WsTransportState.Disconnected;
                timeoutTokenSource.Cancel();
                throw new Exception("Transport connection failed");
            }
            timeoutTokenSource.Cancel();
            State = WsTransportState.Connected;
            // Not awaited: the loops run in the background, and ConnectAsync returns as soon as
            // the socket is open.
            ReceiveLoop();
        }

        private void ReceiveLoop() {
            List<Task> tasks = new List<Task>() {
                    ReadLoopAsync(),
                    ReadTimeoutAsync(),
                    WriteLoopAsync()
                };

            // Waits only for the first loop to end. By then that loop has aborted the socket and
            // cancelled the token, so the others follow. The first recorded exception is rethrown
            // here only so it gets logged, with the inner message preferred.
            _ = Task.Run(async () => {
                try {
                    await Task.WhenAny(tasks);
                    if (LastException != null)
                        throw LastException;

                } catch (OperationCanceledException) {
                    ;

                } catch (Exception ex) {
                    if (ex.InnerException != null)
                        MyLog.Info("ConnectAsync.Loop: " + ex.InnerException.Message);
                    else
                        MyLog.Info("ConnectAsync.Loop: " + ex.Message);
                }
            }, TokenSource.Token);
        }

        // Send to temp Queue
        public Task SendAsync(JObject? jo) {
            // Sending on a transport that is not Connected also tears it down: the shared token is
            // cancelled before the throw.
            if (State != WsTransportState.Connected) {
                TokenSource.Cancel();
                throw new Exception("Websocket not connected");
            }
            // A null object means disconnect: it cancels the token and sends nothing.
            if (jo == null) {
                TokenSource.Cancel();
                MyLog.Info("Application Disconnect");
                return Task.CompletedTask;
            }
            // Serialized compactly, one JSON object per text message; the write loop sends it
            // later, in queue order.
            string s = jo.ToString(Newtonsoft.Json.Formatting.None);
            return SendQueue.SendAsync(s);
        }

        // Actual send
        private Task RealSend(String msg) {
            var buffer = new ArraySegment<Byte>(Encoding.UTF8.GetBytes(msg));
            TransportLog("(" + Fqdn + ") TX: " + msg);
            LastEvent = DateTime.UtcNow;
            // After Dispose the socket is gone, and the message is only logged.
            if (Ws == null)
                return Task.CompletedTask;

            return Ws.SendAsync(buffer, WebSocketMessageType.Text, true, TokenSource.Token);
        }

        public async Task<JObject?> ReceiveAsync() {
            String str = "";
            try {
                // From Recv Queue
                str = await RecvQueue.ReceiveAsync(TokenSource.Token);
                // An empty string yields null. A parse error, a cancellation or a completed queue
                // all surface as one generic disconnect exception, and the text is logged only
                // when there was text to parse.
                return (string.IsNullOrEmpty(str) == false ? JObject.Parse(str) : null);
            } catch (Exception) {
                if (string.IsNullOrEmpty(str) == false)
                    MyLog.Error("JSON decode failed for string: " + str);

                throw new Exception("WebSocket Disconnected - ReceiveAsync Error");
            }
        }

        // Actual Receive
        async Task<String> RealReceive() {
            bool EndOfMessage = false;
            int received = 0;

            while (EndOfMessage == false) {
                TokenSource.Token.ThrowIfCancellationRequested();

                // Each read writes into the unused tail of rxBuffer, so the fragments of one
                // message are joined until EndOfMessage.
                var arraySegment = new ArraySegment<byte>(rxBuffer!, received,
                                            rxBuffer!.Length - received);

                WebSocketReceiveResult result =
                    await Ws!.ReceiveAsync(arraySegment, TokenSource.Token);

                // Only text frames are accepted. A binary or close frame ends the read loop by an
                // exception, and a close frame keeps the peer's description in CloseStatusMessage.
                if (result.MessageType == WebSocketMessageType.Binary) {
                    throw new InvalidDataException("Websocket binary message");
                }
                if (result.MessageType == WebSocketMessageType.Close) {
                    if (result.CloseStatusDescription != null)
                        CloseStatusMessage = result.CloseStatusDescription;

                    throw new Exception("WebSocket Closed");
                }

                received += result.Count;
                // Keeps 8 KiB of headroom. With the 1,048,576-byte buffer, a message fails once
                // more than 1,040,384 bytes have arrived.
                if (received > rxBuffer.Length - (8 * 1024))
                    throw new Exception("Receive buffer overflow - websocket message too large: " +
                        received);

                EndOfMessage = result.EndOfMessage;
            }

            String result_str = System.Text.Encoding.UTF8.GetString(rxBuffer, 0, received);
            TransportLog("(" + Fqdn + ") RX: " + result_str);
            return result_str;
        }

        void TransportLog(string v) {
            // Messages containing keepalive go to Debug so Info stays quiet. The match is never at
            // index 0, because every caller puts the host in parentheses first.
            if (v.IndexOf("keepalive", StringComparison.Ordinal) > 0)
                MyLog.Debug(v);
            else
                MyLog.Info(v);
        }

        // Timeout Async Loop
        private async Task ReadTimeoutAsync() {
            try {
                while (TokenSource.IsCancellationRequested == false) {
                    await Task.Delay(100, TokenSource.Token);
                    Interlocked.Increment(ref TimeoutCounter);
                    // If Config.WebSocketReadTimeout were 30000, this trips on tick 301, about
                    // 30.1 s after the last complete message. Only ReadLoopAsync resets the
                    // counter, and only when a whole message arrives.
                    if (TimeoutCounter * 100 > Config.WebSocketReadTimeout)
                        throw new Exception("Websocket Read Timeout after " +
                            Config.WebSocketReadTimeout + "ms");
                }

            } catch (OperationCanceledException) {
                MyLog.Debug("ReadTimeoutAsync is finished");
            } catch (Exception e) {
                // Only the first failure among the loops is kept, so ReceiveLoop logs the root
                // cause and not the cancellations that follow it.
                if (LastException == null)
                    LastException = e;

                MyLog.Debug(CMUtils.GetExceptionMessages(e));
                // Abort cancels the token and completes the queues, so the other loops and any
                // pending ReceiveAsync stop as well.
                await Abort();
                throw;
            }
        }

        // Sync Read async Write Loop
        private async Task ReadLoopAsync() {
            try {
                while (TokenSource.IsCancellationRequested == false) {
                    // Websocket doesn't need outer framing
                    // Each WebSocketMessage is a message, but payload might be segmented (EndOfMessage)
                    String msg = await RealReceive();
                    // Any complete message, keepalives included, counts as proof that the link is
                    // alive.
                    Interlocked.Exchange(ref TimeoutCounter, 0); // Reset timeout after ReadAsync

                    // Pass it to next Queue
                    await RecvQueue.SendAsync(msg, TokenSource.Token);
                }

            } catch (OperationCanceledException) {
                MyLog.Debug("ReadLoopAsync is finished");
            } catch (Exception e) {
                if (LastException == null)
                    LastException = e;

                MyLog.Debug(CMUtils.GetExceptionMessages(e));
                await Abort();
                throw;
            }
        }

        private async Task WriteLoopAsync() {
            try {
                while (true) {
                    // Messages go out one at a time, in queue order, so concurrent SendAsync
                    // callers never overlap on the socket.
                    String msg = await SendQueue.ReceiveAsync(TokenSource.Token);
                    await RealSend(msg);
                }
            } catch (OperationCanceledException) {
                MyLog.Debug("WriteLoopAsync is finished");
            } catch (Exception e) {
                if (LastException == null)
                    LastException = e;

                MyLog.Debug(CMUtils.GetExceptionMessages(e));
                await Abort();
                // Write errors are rethrown under one generic message. The original error is kept
                // in LastException when it was the first failure.
                throw new Exception("WebSocket Disconnected - Write Error");
            }
        }

        public async Task Abort() {
            // Abort takes the socket out of the Open state, so CloseAsync skips the close
            // handshake and only cancels and completes the queues.
            Ws!.Abort();
            await CloseAsync();
        }

        public async Task CloseAsync() {
            // The close handshake runs before cancelling, because cancelling a pending receive
            // aborts the socket. The handshake takes no token, and the cancellation then stops
            // the loops.
            if (Ws!.State == WebSocketState.Open)
                await Ws.CloseAsync(WebSocketCloseStatus.NormalClosure,
                                    string.Empty /* no reason */,
                                    CancellationToken.None /* no cancel */);
            TokenSource.Cancel();

            State = WsTransportState.Disconnected;
            // Completing the queues makes pending and later receives on them end instead of
            // waiting forever.
            SendQueue.Complete();
            RecvQueue.Complete();
        }

        public void Dispose() {
            MyLog.Debug("WsTransportNative dispose");
            if (Ws != null) {
                // A socket that is still connecting or open is aborted, not closed gracefully.
                switch (Ws.State) {
                    case WebSocketState.Connecting:
                    case WebSocketState.Open:
                        MyLog.Warn("WebSocket not in closed state");
                        Ws.Abort();
                        break;
                }
            }

            Ws?.Dispose();
            Ws = null;
            // With the queues dropped, this instance cannot send or receive after Dispose.
            SendQueue = null!;
            RecvQueue = null!;
        }

        /// <summary>
        /// Set at construction, at each connect attempt and on each send; receives do not update
        /// it.
        /// </summary>
        public DateTime LastEvent { get; private set; }
        public WsTransportState State { get; private set; }
        /// <summary>
        /// Holds the peer's close description from the last close frame and is reset to empty on
        /// each connect.
        /// </summary>
        public string CloseStatusMessage { get; private set; }
    }
}
