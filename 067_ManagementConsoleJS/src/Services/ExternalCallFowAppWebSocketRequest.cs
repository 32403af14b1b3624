/*
 * Relays text messages between a WebSocket and two in-memory queues so the rest of the console can
 * send and receive strings without touching the socket directly. A caller constructs the channel
 * and runs ProcessWebSocketAsync, and meanwhile uses DeliverAsync to enqueue outgoing text and
 * ReceiveAsync to take complete incoming messages. ProcessWebSocketAsync runs one receive loop and
 * one send loop, and both share the channel's cancellation source. ShutdownAsync cancels that
 * source, closes the socket and completes both queues, which ends both loops. The request and
 * response classes are the data shapes for call-control messages carried over such a channel.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks.Dataflow;
using _BRIVOLIA.Authorization.Extensions;
using GenericUtilsNet;
using ManagementConsoleJS.Models.CallControl;
using ManagementConsoleJS.Services;
using Microsoft.AspNetCore.Http.Features;
using SOLLAVEX.Configuration;

namespace ManagementConsoleJS.Services
{
    public class ExternalCallFowAppWebSocketRequest
    {
        public string RequestID { get; set; }
        public string Path { get; set; }
        public CallControlRequest RequestData { get; set; }
    }

    internal class ExternalCallFowAppWebSocketResponse
    {
        public string RequestID { get; set; }
        public string Path { get; set; }
        public int StatusCode { get; set; }
        public object Response { get; set; }
    }

    internal class ExternalCallFowAppWSChannel : IDisposable
    {
        private readonly WebSocket ws;

        /// <summary>
        /// Only DeliveryAsync reads this queue, so at most one socket send is in flight at a time
        /// even when many callers deliver at once, which a WebSocket requires.
        /// </summary>
        private readonly BufferBlock<string> SendQueue;
        /// <summary>
        /// Holds whole decoded messages; partial frames never reach it.
        /// </summary>
        private readonly BufferBlock<string> ReceiveQueue;

        /// <summary>
        /// Shared stop signal: ShutdownAsync cancels it, both loops are linked to it, and
        /// DeliverAsync and ReceiveAsync pass it too, so callers stop waiting once the channel
        /// shuts down.
        /// </summary>
        private readonly CancellationTokenSource CancellationTokenSource;

        public ExternalCallFowAppWSChannel( WebSocket Ws )
        {
            this.ws = Ws;
            this.SendQueue = new BufferBlock<string>();
            this.ReceiveQueue = new BufferBlock<string>();
            this.CancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Cancels first so both loops stop before the socket is closed, and ignores errors from
        /// closing. A second call skips the close because the socket is no longer Open or
        /// CloseReceived, so calling it on a loop exit and again from the finally block does no
        /// harm.
        /// </summary>
        public async Task ShutdownAsync( WebSocketCloseStatus closeReason, string message )
        {
            await CancellationTokenSource.CancelAsync();
            if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
                try
                {
                    await ws.CloseAsync(closeReason, message, CancellationToken.None);
                }
                catch
                {
                }
            SendQueue.Complete();
            ReceiveQueue.Complete();
        }

        public async Task DeliverAsync( string text )
        {
            await SendQueue.SendAsync(text, CancellationTokenSource.Token);
        }

        public async Task<string> ReceiveAsync()
        {
            return await ReceiveQueue.ReceiveAsync(CancellationTokenSource.Token);
        }

        public async Task ProcessWebSocketAsync( CancellationToken token )
        {
            // Either the caller's token or the channel's own shutdown ends both loops.
            using var theTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token, CancellationTokenSource.Token);
            await Task.WhenAll(
                ReceiverAsync(theTokenSource.Token),
                DeliveryAsync(theTokenSource.Token));
        }

        private async Task ReceiverAsync( CancellationToken token )
        {
            try
            {
                // One 16 KB buffer collects the frames of a single message; received is the offset
                // where the next frame lands.
                const int MAX_SIZE = 16 * 1024;
                var buffer = new byte[MAX_SIZE];
                var received = 0;
                while (!token.IsCancellationRequested)
                {
                    // Checked before each read so that a message filling the buffer without ending
                    // is rejected. For example, frames of 10,000 and 6,384 bytes with no end flag
                    // leave received at 16,384, and the next pass closes with MessageTooBig. A
                    // complete 16,384-byte message is accepted because received resets to 0 first.
                    if (buffer.Length == received)
                    {
                        // The message is too big. Close the WebSocket.
                        await ShutdownAsync(WebSocketCloseStatus.MessageTooBig, "Message size is too big");
                        return;
                    }

                    var rr = await ws.ReceiveAsync(new ArraySegment<byte>(buffer, received, buffer.Length - received), token);

                    if (rr.MessageType == WebSocketMessageType.Close)
                    {
                        await ShutdownAsync(WebSocketCloseStatus.NormalClosure, "Close");
                        return;
                    }

                    if (rr.MessageType == WebSocketMessageType.Binary)
                    {
                        await ShutdownAsync(WebSocketCloseStatus.ProtocolError, "Binary data is not supported");
                        return;
                    }

                    received += rr.Count;
                    if (rr.EndOfMessage)
                    {
                        // Decodes only after the end-of-message frame, so a multi-byte UTF-8
                        // character split across frames is decoded whole.
                        var text = Encoding.UTF8.GetString(buffer, 0, received);

                        await ReceiveQueue.SendAsync(text, token);
                        received = 0;
                    }
                }
            }
            finally
            {
                // Runs on every exit, including cancellation and receive errors, so the send loop
                // and the queues always shut down along with the receiver.
                await ShutdownAsync(WebSocketCloseStatus.NormalClosure, "Connection closed by server");
            }
        }

        private async Task DeliveryAsync( CancellationToken token )
        {
            while (!token.IsCancellationRequested)
            {
                var text = await SendQueue.ReceiveAsync(token);

                await ws.SendAsync(
                    new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)),
                    WebSocketMessageType.Text,
                    endOfMessage: true,
                    token);
            }
        }

        [ExcludeFromCodeCoverage]
        public void Dispose()
        {
            CancellationTokenSource.Dispose();
        }
    }
}
