/*
 * Accepts a websocket under ws/ and relays a session's outgoing messages to it. Get checks that
 * both query values are present and that the request is a websocket upgrade. It then passes them
 * with the blacklist manager to MyPhoneStreamUtils, with Process as the callback that receives the
 * channel reader and session. Process accepts the socket and runs a sender loop that drains the
 * channel beside a receiver loop that discards client frames. When either loop finishes the
 * connection ends, and a normal close frame is sent if the socket still allows it.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using ExtensionUtils;
using ManagementConsoleJS.MyPhone;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ManagementConsoleJS.Controllers;

[ApiExplorerSettings(IgnoreApi = true)]
[AllowAnonymous]
[Route("ws/{**catchAll}")]
public class WebSocketController : ControllerBase
{
    /// <summary>
    /// Caps how long the closing handshake may take before the close call is cancelled.
    /// </summary>
    static readonly TimeSpan WebsocketCloseTimeout = TimeSpan.FromSeconds(5);

    private readonly IBlackListManager blackListManager;
    private readonly ILogger<WebSocketController> logger;

    public WebSocketController(IBlackListManager blackListManager, ILogger<WebSocketController> logger)
    {
        this.blackListManager = blackListManager;
        this.logger = logger;
    }

    public async Task Get(
        [FromQuery, Required] string sessionId,
        [FromQuery, Required] string pass,
        [FromServices] IHostApplicationLifetime hostApplicationLifetime)
    {
        // A missing sessionId or pass fails model validation, and a plain HTTP request also gets
        // 400.
        if (ModelState.IsValid && HttpContext.WebSockets.IsWebSocketRequest)
        {
            await MyPhoneStreamUtils.ProcessMyPhoneStream(logger, blackListManager, HttpContext, sessionId, pass,
                (source, session) => Process(source, hostApplicationLifetime.ApplicationStopping, HttpContext.RequestAborted, HttpContext.WebSockets, session));
        }
        else
        {
            HttpContext.Response.StatusCode = StatusCodes.Status400BadRequest;
        }
    }

    /// <summary>
    /// Waits for data, then drains every queued item: byte arrays go out as binary frames and other
    /// items as UTF-8 text frames. After each drained batch the session is marked alive. The loop
    /// ends when the channel completes, or by throwing when the token is cancelled; once cancelled no
    /// further item is taken, and the sends themselves do not use the token.
    /// </summary>
    private static async Task SendFunc(System.Threading.Channels.ChannelReader<object> source, WebSocket webSocket, MyPhoneSession session, CancellationToken cancellationToken)
    {
        while (await source.WaitToReadAsync(cancellationToken))
        {
            while (!cancellationToken.IsCancellationRequested && source.TryRead(out var item))
            {
                if (item is byte[])
                {
                    var buffer = new ArraySegment<byte>(item as byte[]);
                    await webSocket.SendAsync(buffer, WebSocketMessageType.Binary, true, CancellationToken.None);
                }
                else
                {
                    var buffer = new ArraySegment<byte>(System.Text.Encoding.UTF8.GetBytes(item as string));
                    await webSocket.SendAsync(buffer, WebSocketMessageType.Text, true, CancellationToken.None);
                }
            }

            session?.NotificationChannelAlive();
        }
    }

    private static async Task Process(System.Threading.Channels.ChannelReader<object> source, CancellationToken appStopping, CancellationToken aborted, WebSocketManager socketManager, MyPhoneSession session)
    {
        // Cancels the sender when the app is stopping, the HTTP request is aborted or the connection ends.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(appStopping, aborted);
        using var webSocket = await socketManager.AcceptWebSocketAsync();
        try
        {
            // WhenAny completes when either loop ends, whether normally, on a client Close frame
            // or by exception, and the finally then closes the socket.
            await Task.WhenAny(SendFunc(source, webSocket, session, cts.Token), ReceiveFunc(webSocket));
        }
        finally
        {
            cts.Cancel();
            if (webSocket.State == WebSocketState.Open || webSocket.State == WebSocketState.CloseReceived)
            {
                // Send CloseFrame since we are closing the channel because of and internal reason
                // Otherwise it would result on an exception in the STARTER MY PHONE
                using var tokenSource = new CancellationTokenSource();
                // Open means this side starts the close handshake, while CloseReceived means the
                // client already sent Close, so only the reply frame goes out. The five-second
                // timeout is armed after the call starts and cancels a handshake that takes
                // longer.
                var closeTask = webSocket.State == WebSocketState.Open ?
                                        webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Notification channel closed", tokenSource.Token)
                                        : webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Notification channel closed", tokenSource.Token);
                tokenSource.CancelAfter(WebsocketCloseTimeout);
                await closeTask;
            }
        }
    }

    /// <summary>
    /// Reads frames into one reused 1024-byte buffer and discards them until a Close frame arrives;
    /// nothing received is acted on.
    /// </summary>
    static async Task ReceiveFunc(WebSocket webSocket)
    {
        var receivePayloadBuffer = new byte[1024];

        for (var receiveResult = await webSocket.ReceiveAsync(new ArraySegment<byte>(receivePayloadBuffer), CancellationToken.None);
             receiveResult.MessageType != WebSocketMessageType.Close;
             receiveResult = await webSocket.ReceiveAsync(new ArraySegment<byte>(receivePayloadBuffer), CancellationToken.None))
        {
            await ReceiveMessagePayloadAsync(webSocket, receiveResult, receivePayloadBuffer);
        }
    }

    /// <summary>
    /// Reads the rest of a multi-frame or over-1024-byte message into the same buffer until
    /// EndOfMessage, discarding it.
    /// </summary>
    static async Task ReceiveMessagePayloadAsync(WebSocket webSocket, WebSocketReceiveResult webSocketReceiveResult, byte[] receivePayloadBuffer)
    {
        while (!webSocketReceiveResult.EndOfMessage)
        {
            webSocketReceiveResult = await webSocket.ReceiveAsync(new ArraySegment<byte>(receivePayloadBuffer), CancellationToken.None);
        }
    }
}
