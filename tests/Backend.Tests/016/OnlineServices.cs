/*
 * Serves HTTP on a loopback port from a background loop the constructor starts. It records each
 * request's method, path and body, while tests fill Files and Down to choose the answers. WaitFor
 * polls the recorded requests until one matches.
 */
using System.Net;
using System.Text;

namespace Backend.Tests.Part016;

/// <summary>
/// The installer's online services on 127.0.0.1 (port picked free): answers GETs with the texts the
/// test lays out by path, 501 (down) on the paths in Down, 404 otherwise, and records every request with its body.
/// </summary>
public sealed class OnlineServices : IDisposable
{
    private readonly HttpListener listener = new();
    public Dictionary<string, string> Files { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Down { get; } = [];
    public List<(string Method, string Path, string Body)> Requests { get; } = [];
    public string Url { get; }

    public OnlineServices()
    {
        Url = $"http://127.0.0.1:{Part021.SmtpSink.FreePort()}/";
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Serve();
    }

    public (string Method, string Path, string Body) WaitFor(Func<(string Method, string Path, string Body), bool> match, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            lock (Requests)
            {
                // FirstOrDefault on a tuple list yields a tuple with a null Path when nothing
                // matches, which is how no match is detected.
                var found = Requests.FirstOrDefault(match);
                if (found.Path != null) return found;
            }
            Thread.Sleep(100);
        }
        throw new TimeoutException("no such request");
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener in Dispose makes the pending GetContextAsync throw, which ends
            // the loop.
            try { context = await listener.GetContextAsync(); }
            catch { return; }
            // The leading slash is removed and the query is not part of AbsolutePath, so keys look
            // like apiv2/domains.
            var path = context.Request.Url!.AbsolutePath.TrimStart('/');
            using var reader = new StreamReader(context.Request.InputStream);
            var body = await reader.ReadToEndAsync();
            lock (Requests) Requests.Add((context.Request.HttpMethod, path, body));
            if (context.Request.HttpMethod == "GET" && Files.TryGetValue(path, out var text))
            {
                context.Response.StatusCode = 200;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(text));
            }
            else
                context.Response.StatusCode = context.Request.HttpMethod == "POST" && path == "progress" ? 200 : Down.Contains(path) ? 501 : 404;
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
