/*
 * Sends one ApiCommand over HTTP and turns the outcome into an ApiReply, with a 30-second limit
 * enforced both by HttpClient.Timeout and by a background timer task that cancels the request
 * token. Send is the entry point: it clears the stop flag, calls SendHttpContent and converts
 * every exception into ApiReply.HttpError. SendHttpContent gives each request its own token
 * sources and timer, so requests sent at the same time never cancel each other, while Stop aborts
 * every pending one. Each request gets a short-lived client, but every client shares one
 * pooled handler.
 */
using System.Net;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;

namespace McuRouter;

public static class ApiRequestSender
{
    private static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Shared by every client from GetClient and never disposed with them, so pooled connections
    /// survive between requests.
    /// </summary>
    private static readonly SocketsHttpHandler _handler;
    /// <summary>
    /// Seconds; used both as HttpClient.Timeout and as the timer delay in SendHttpContent.
    /// </summary>
    private static readonly int HttpTimeout = 30;
    /// <summary>
    /// Cancelled by Stop; every request's token is linked to it, and Send replaces it once
    /// cancelled.
    /// </summary>
    private static CancellationTokenSource RequestCts = new();
    /// <summary>
    /// Set by Stop and cleared by Send; the timeout catch uses it to tell an abort from a timeout.
    /// </summary>
    private static bool Stopped;
    
    public static string UserAgent { get; set; }
    
    static ApiRequestSender()
    {
        _handler = new SocketsHttpHandler
        {
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            
        };
    }
    
    public static HttpClient GetClient(int timeout)
    {
        // disposeHandler: false lets callers dispose each client without closing the shared
        // handler.
        var client = new HttpClient(_handler, disposeHandler: false)
        {
            Timeout = TimeSpan.FromSeconds(timeout),
            DefaultRequestVersion = HttpVersion.Version20
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        return client;
    }

    public static void Stop()
    {
        Stopped = true;
        
        // Cancelling makes every pending SendAsync throw TaskCanceledException, which
        // SendHttpContent reports as an abort because Stopped is already true; each request
        // then stops its own timer.
        if (!RequestCts.IsCancellationRequested)
            RequestCts.Cancel();
    }

    private static (CancellationTokenSource RequestCts, CancellationTokenSource TimeoutCts) ReinitializeRequest()
    {
        // Must run before the timer starts: it gives the request a fresh token, linked to the one
        // Stop cancels, and the timer's token.
        return (CancellationTokenSource.CreateLinkedTokenSource(RequestCts.Token), new CancellationTokenSource());
    }

    private static void TimeoutTaskCleanup(Task? timeoutTask, CancellationTokenSource timeoutCts, CancellationTokenSource requestCts)
    {
        if (timeoutTask != null)
        {
            if (!timeoutCts.IsCancellationRequested)
                timeoutCts.Cancel();

            try
            {
                // Waiting matters because the timer cancels this request's token when it fires,
                // which must not happen after the token is disposed below.
                timeoutTask.Wait();
            }
            catch (TaskCanceledException)
            {
                MyLog.Debug("Timeout Aborted");
            }
            catch (AggregateException)
            {
                MyLog.Debug("Timeout Aborted");
            }
        }
        // The linked token is unregistered from the one Stop cancels.
        requestCts.Dispose();
        timeoutCts.Dispose();
    }


    private static async Task<ApiReply> SendHttpContent(ApiReplyParser apiReplyParser, ApiCommand req, CancellationTokenSource cts)
    {
        // Any other method throws before a request message exists, and Send reports it as
        // HttpError.
        if (req.RequestMethod != HttpMethod.Post && req.RequestMethod != HttpMethod.Get && req.RequestMethod != HttpMethod.Patch)
            throw new Exception("Invalid Http Method: " + req.RequestMethod);

        var hreq = new HttpRequestMessage(req.RequestMethod, req.Url);
        
        try
        {
            if (req.RequestMethod == HttpMethod.Post || req.RequestMethod == HttpMethod.Patch)
            {
                hreq.Content = req.GetContent();
                try
                {
                    // The body is read once only for the empty-content debug log; a disposed
                    // content object is reported as a queue reinitialization error.
                    if (await hreq.Content.ReadAsStringAsync() == "")
                        MyLog.Debug("Empty content");
                }
                catch (ObjectDisposedException)
                {
                    throw new Exception("Queue reinitialized because of internal error");
                }
            }


            var (requestCts, timeoutCts) = ReinitializeRequest();
            Task? timeoutTask = null;
            try
            {
                // After HttpTimeout seconds the timer cancels requestCts, unless a response
                // arrives first and cancels timeoutCts; if the caller's token is already
                // cancelled, Task.Run never starts it.
                timeoutTask = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(HttpTimeout * 1000, timeoutCts.Token);
                        requestCts.Cancel();
                    }
                    catch (TaskCanceledException) { /* do nothing*/ }
                }, cts.Token);
                using (var ht = GetClient(HttpTimeout))
                using (var response = await ht.SendAsync(hreq, requestCts.Token))
                {
                    timeoutCts.Cancel();

                    return new ApiReply(apiReplyParser, req, response.StatusCode, response.ReasonPhrase, await response.Content.ReadAsStringAsync());
                }
            }
            catch (TaskCanceledException)
            {
                
                // The timer, Stop and HttpClient.Timeout all surface as TaskCanceledException, so
                // the Stopped flag alone picks the message; the new exception escapes this try,
                // because sibling catch clauses do not catch each other's throws.
                if (Stopped)
                    throw new Exception("API Request Aborted");

                throw new Exception("API Request Timeout");
            }
            catch (Exception e)
            {
                // Flattens one inner level: outer 'An error occurred' with inner 'Connection
                // refused' becomes 'An error occurred (Connection refused)'.
                var msg = e.Message;
                if (e.InnerException != null)
                    msg += " (" + e.InnerException.Message + ")";
                throw new Exception(msg);
            }
            finally
            {
                TimeoutTaskCleanup(timeoutTask, timeoutCts, requestCts);
            }
        }
        finally
        {
            hreq?.Dispose();
        }
    }

    // Sends the request
    public static async Task<ApiReply> Send(ApiCommand req, ApiReplyParser apiReplyParser, CancellationTokenSource requestCts)
    {
        // Reset first so a Stop left over from an earlier request neither turns this request's
        // timeout into an abort nor cancels it at once.
        Stopped = false;
        if (RequestCts.IsCancellationRequested)
            RequestCts = new CancellationTokenSource();
        var reply = new ApiReply();
        try
        {
            return await SendHttpContent(apiReplyParser, req, requestCts);
        }
        catch (Exception e)
        {
            // Send never rethrows; failure is signalled by a default ApiReply whose HttpError
            // holds the message.
            reply.HttpError = e.Message;
            if (e.InnerException != null)
                reply.HttpError += " (" + e.InnerException.Message + ")";
        }

        return reply;
    }
}
