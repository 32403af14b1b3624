using System.Collections.Concurrent;
using System.Net;
using McuRouter;
using WMClasses;

namespace Backend.Tests.Part036;

/// <summary>
/// The central meeting router's side of a command, on 127.0.0.1: each request is recorded (path, body,
/// arrival time, User-Agent) and answered by the test's rule (status code and body), or held until released.
/// </summary>
public sealed class RouterListener : IDisposable
{
    private readonly HttpListener _listener = new();
    public ConcurrentQueue<(string Path, string Body, DateTime At, string Agent)> Requests { get; } = new();
    public Func<string, (int Status, string Body)> Answer { get; set; } = _ => (200, "{\"result\":true,\"error\":\"\"}");
    public TaskCompletionSource Release { get; set; }
    public string Url { get; }

    public RouterListener()
    {
        var port = Part021.SmtpSink.FreePort();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Serve();
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(async () =>
            {
                var path = context.Request.Url!.AbsolutePath;
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                Requests.Enqueue((path, body, DateTime.UtcNow, context.Request.UserAgent));
                try
                {
                    if (Release != null && path.Contains("hold"))
                        await Release.Task;
                    var (status, text) = Answer(path);
                    context.Response.StatusCode = status;
                    var bytes = System.Text.Encoding.UTF8.GetBytes(text);
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
                catch { }
            });
        }
    }

    public string[] Paths => Requests.Select(r => r.Path).ToArray();

    public void Dispose() => _listener.Close();
}

/// <summary>A router command as 008's commands are made: method, type, URL, attempts, delay and a JSON body.</summary>
public sealed class TestCommand : ApiCommand
{
    private readonly string _body;

    public TestCommand(string url, int attempts = 1, int delay = 0, string body = "{}", HttpMethod method = null, ApiCommandType type = ApiCommandType.MeetingUpdate)
    {
        RequestMethod = method ?? HttpMethod.Post;
        Command = type;
        Url = new Uri(url);
        Attempts = attempts;
        Delay = delay;
        _body = body;
    }

    public override HttpContent GetContent() => new StringContent(_body, System.Text.Encoding.UTF8, "application/json");
}

/// <summary>Reads every 200 reply as the router's result/error document, as 008's parser does for its commands.</summary>
public sealed class TestReplyParser : ApiReplyParser
{
    public override JReply Parse(ApiReply apiReply, ApiCommand cmd, HttpStatusCode httpResultCode, string httpResultMessage, string content) =>
        new JReply(content);
}
