/*
 * Serves a phone client's long-lived notification stream as an MVC result. ExecuteResultAsync sets
 * an event-stream content type when one is asked for and passes the request to
 * ProcessMyPhoneStream, with Receive as the callback that drains the channel into the response
 * body. Byte and text packets are framed according to the eventsource flag. After each drained
 * batch the body is flushed and the session timeout restarts.
 */
using ExtensionUtils;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MyPhoneServer;
using MyPhoneServer.Http;
using System.IO;
using System;
using System.Text;
using System.Threading.Channels;
using System.Threading.Tasks;
using static LoggerNet.Log;
using MyPhoneHttpClient = MyPhoneServer.Http.HttpClient;
using System.Threading;

namespace ManagementConsoleJS.MyPhone;

public class MyPhoneStreamActionResult : IActionResult
{
    public MyPhoneStreamActionResult
    (
        ILogger logger,
        CancellationToken appStoppping,
        IBlackListManager blackListManager,
        string sessionId,
        string password,
        string eventsource)
    {
        _logger = logger;
        _sessionId = sessionId;
        _password = password;
        // Only the exact string "true" selects event-source framing; null, "True" or "1" give
        // length-prefixed framing.
        _eventSource = eventsource == "true";
        _appStoppping = appStoppping;
        _blackListManager = blackListManager;
    }


    private async Task Receive(ChannelReader<object> source, Stream outputStream, MyPhoneSession? session, CancellationToken aborted)
    {
        // Ends the loop on application shutdown or client disconnect, whichever comes first;
        // cancellation comes out of WaitToReadAsync as an exception.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_appStoppping, aborted);
        // Returns false once the writer is completed and drained, e.g. after SendStop, which ends
        // the stream normally.
        while (await source.WaitToReadAsync(cts.Token))
        {
            while (source.TryRead(out object packet))
            {
                if (packet is byte[] bytes)
                {
                    if (_eventSource)
                    {
                        // Event-source lines cannot carry raw bytes, so binary packets are
                        // Base64-encoded, e.g. bytes 01 02 are sent as "data: AQI=" followed by a
                        // blank line.
                        var eventSourceData = Encoding.UTF8.GetBytes($"data: {Convert.ToBase64String(bytes)}\r\n\r\n");
                        await outputStream.WriteAsync(eventSourceData, CancellationToken.None);
                    }
                    else
                    {
                        // Raw mode prefixes the byte count as decimal text, e.g. a 5-byte packet
                        // goes out as 5, CRLF, then the five bytes, with no CRLF after them.
                        var prefix = Encoding.UTF8.GetBytes($"{bytes.Length}\r\n");
                        await outputStream.WriteAsync(prefix, CancellationToken.None);
                        await outputStream.WriteAsync(bytes, CancellationToken.None);
                    }
                }
                else
                {
                    // Other packets are control strings such as START, ADDP and NOT AUTH, each
                    // written as one CRLF-terminated line.
                    string message = packet as string;
                    if (_eventSource) // add a prefix if client wants event source
                    {
                        var eventSourceData = Encoding.UTF8.GetBytes($"data: {message}\r\n\r\n");
                        await outputStream.WriteAsync(eventSourceData, CancellationToken.None);
                    }
                    else
                    {
                        var dataText = Encoding.UTF8.GetBytes($"{message}\r\n");
                        await outputStream.WriteAsync(dataText);
                    }
                }
            }

            await outputStream.FlushAsync(CancellationToken.None);
            // Session is null when the client check failed, so only a verified session has its
            // timeout restarted by each batch.
            session?.NotificationChannelAlive();
        }
    }

    public async Task ExecuteResultAsync(ActionContext actionContext)
    {
        var context = actionContext.HttpContext;
        if (_eventSource)
        {
            context.Response.ContentType = "text/event-stream";
        }
        await MyPhoneStreamUtils.ProcessMyPhoneStream(
            _logger, _blackListManager,
            actionContext.HttpContext,
            _sessionId, _password,
            (source, session) => Receive(source, context.Response.Body, session, context.RequestAborted)
        );
    }

    private ILogger _logger;
    private readonly string _sessionId;
    private readonly string _password;
    private readonly bool _eventSource;
    private readonly CancellationToken _appStoppping;
    private readonly IBlackListManager _blackListManager;
}
