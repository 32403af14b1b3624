/*
 * Stand-in for the outside servers of the web-meeting bridge (008), which can't be had here: the central
 * meeting router (https: its /manager/... commands, guest routing at /router, and the signed upload URLs it
 * hands out) and the media servers (MCUs), converters and storage nodes (wss channels). One plain server on
 * 127.0.0.1 under a certificate it makes for the names of the router domain (written as PEM, for a run to
 * trust through SSL_CERT_FILE), and a CONNECT proxy that tunnels any name to it, so that a run makes such
 * names reach this machine for its own processes only. It keeps what it is told (registrations, meeting
 * updates, conversion and transcription requests, uploads, channel messages) and answers from that; no
 * meeting, media or transcription work is done.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace WebMeetingCluster;

/// <summary>A request the router side took: the name it was sent to, method, path and its fields.</summary>
public sealed record Request(string Host, string Method, string Path, IReadOnlyDictionary<string, string> Fields);

/// <summary>A message a channel carried: the server's name, the channel path, and whether the bridge sent it.</summary>
public sealed record ChannelMessage(string Host, string Path, bool FromBridge, JsonObject Message);

public sealed class Cluster : IAsyncDisposable
{
    private readonly X509Certificate2 _certificate;
    private readonly TcpListener _proxy = new(IPAddress.Loopback, 0);
    private readonly ConcurrentDictionary<string, WebSocket> _channels = new();
    private readonly ConcurrentDictionary<string, int> _down = new();
    private WebApplication _app;
    private int _port;
    private int _refuseChannels;

    public string Domain { get; }
    public string CertificateFile { get; }
    public Uri ProxyUri { get; private set; }

    public ConcurrentQueue<Request> Requests { get; } = new();
    public ConcurrentQueue<ChannelMessage> Messages { get; } = new();
    /// <summary>Registrations by phone-system FQDN (setpbxparameters fields and the challenge handed out), dropped by a router reset.</summary>
    public ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> Registrations { get; } = new();
    /// <summary>Meetings as the last meeting update sent them, by session id.</summary>
    public ConcurrentDictionary<string, string> Meetings { get; } = new();
    /// <summary>Transcription requests by id: the fields of the request, then of the outcome (PATCH).</summary>
    public ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> Transcriptions { get; } = new();
    public ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> Outcomes { get; } = new();
    /// <summary>Files put to the upload URLs handed out, by id.</summary>
    public ConcurrentDictionary<string, byte[]> Uploads { get; } = new();
    /// <summary>Connection attempts on the channels, refused ones included, by server name.</summary>
    public ConcurrentQueue<string> ChannelAttempts { get; } = new();

    /// <summary>Makes the certificate (for the domain's names, localhost and 127.0.0.1) and writes it to the folder.</summary>
    public Cluster(string folder, string domain = "vendor.example")
    {
        Domain = domain;
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + domain, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(domain);
        names.AddDnsName("*." + domain);
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        _certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        Directory.CreateDirectory(folder);
        CertificateFile = Path.Combine(folder, "webmeetingcluster-" + Environment.ProcessId + ".pem");
        File.WriteAllText(CertificateFile, _certificate.ExportCertificatePem());
    }

    /// <summary>The next <paramref name="times"/> requests to the path are answered 503 (router not answering).</summary>
    public void Down(string path, int times) => _down[path] = times;

    /// <summary>The next <paramref name="times"/> channel connections are refused (403).</summary>
    public void RefuseChannels(int times) => _refuseChannels = times;

    public bool Connected(string host) => _channels.TryGetValue(host, out var ws) && ws.State == WebSocketState.Open;

    /// <summary>Sends a message as the named server on its open channel.</summary>
    public async Task SendAsync(string host, JsonObject message)
    {
        var ws = _channels[host];
        Messages.Enqueue(new ChannelMessage(host, "", false, message));
        await ws.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
    }

    /// <summary>Closes the named server's channel, as a server restart would.</summary>
    public async Task CloseAsync(string host)
    {
        if (_channels.TryRemove(host, out var ws))
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closed", CancellationToken.None);
    }

    public async Task StartAsync()
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(_certificate)));
        _app = builder.Build();
        _app.UseWebSockets();
        _app.Run(Serve);
        await _app.StartAsync();
        _port = new Uri(_app.Urls.First()).Port;
        _proxy.Start();
        ProxyUri = new Uri($"http://127.0.0.1:{((IPEndPoint)_proxy.LocalEndpoint).Port}/");
        _ = AcceptTunnels();
    }

    private async Task Serve(HttpContext context)
    {
        var path = context.Request.Path.Value ?? "";
        var host = context.Request.Host.Host;
        if (context.WebSockets.IsWebSocketRequest)
        {
            await Channel(context, host, path);
            return;
        }
        var fields = new Dictionary<string, string>();
        if (context.Request.HasFormContentType)
            foreach (var f in await context.Request.ReadFormAsync())
                fields[f.Key] = f.Value.ToString();
        else if (context.Request.Method != "PUT")
            fields[""] = await new StreamReader(context.Request.Body).ReadToEndAsync();
        Requests.Enqueue(new Request(host, context.Request.Method, path, fields));
        if (_down.TryGetValue(path, out var n) && n > 0)
        {
            _down[path] = n - 1;
            context.Response.StatusCode = 503;
            return;
        }
        JsonObject answer = new() { ["result"] = true, ["error"] = "" };
        switch (path)
        {
            case "/manager/setpbxparameters":
                var challenge = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                Registrations[fields.GetValueOrDefault("fqdn", "")] = new Dictionary<string, string>(fields) { ["challenge"] = challenge };
                answer["challenge"] = challenge;
                answer["pbxparameters"] = new JsonObject();
                answer["mcuips"] = new JsonArray();
                break;
            case "/manager/routerreset":
                foreach (var r in Registrations.Where(r => r.Value.GetValueOrDefault("facilityid") == fields.GetValueOrDefault("facilityid")))
                    Registrations.TryRemove(r.Key, out _);
                break;
            case "/manager/meetingupdate":
                Meetings[fields.GetValueOrDefault("sessionid", "")] = fields.GetValueOrDefault("meeting", fields.GetValueOrDefault(""));
                break;
            case "/manager/requestaiconversion" when context.Request.Method == "PATCH":
                Outcomes[fields.GetValueOrDefault("callid", "")] = fields;
                break;
            case "/manager/requestaiconversion":
                var id = Guid.NewGuid().ToString("N");
                Transcriptions[fields.GetValueOrDefault("callid", id)] = fields;
                answer["url"] = $"https://{context.Request.Host}/upload/{id}";
                answer["expiration"] = DateTime.UtcNow.AddHours(1).ToString("o");
                answer["uuid"] = id;
                break;
            case "/router" when !Registrations.Values.Any(r => r["challenge"] == fields.GetValueOrDefault("challenge")):
                // only a registered phone system is routed: it sends the challenge its registration was given
                answer["result"] = false;
                answer["error"] = "Unknown phone system";
                break;
            case "/router":
                // routes every meeting to one cloud media server of the domain; its channel goes through the proxy
                answer["mcu"] = new JsonObject { ["host"] = "mcu1." + Domain, ["port"] = 443, ["version"] = "1.0.0", ["secret"] = "mcu-secret", ["cloud"] = true, ["enabled"] = true, ["active"] = true };
                answer["key"] = fields.GetValueOrDefault("reference", "");
                break;
            default:
                if (path.StartsWith("/upload/", StringComparison.Ordinal) && context.Request.Method == "PUT")
                {
                    using var body = new MemoryStream();
                    await context.Request.Body.CopyToAsync(body);
                    Uploads[path["/upload/".Length..]] = body.ToArray();
                    return;
                }
                if (!path.StartsWith("/manager/", StringComparison.Ordinal))
                {
                    context.Response.StatusCode = 404;
                    return;
                }
                break;
        }
        context.Response.ContentType = "application/json";
        await context.Response.WriteAsync(answer.ToJsonString());
    }

    private async Task Channel(HttpContext context, string host, string path)
    {
        ChannelAttempts.Enqueue(host);
        if (_refuseChannels > 0)
        {
            _refuseChannels--;
            context.Response.StatusCode = 403;
            return;
        }
        using var ws = await context.WebSockets.AcceptWebSocketAsync();
        _channels[host] = ws;
        var buffer = new byte[1 << 16];
        var text = new MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var got = await ws.ReceiveAsync(buffer, context.RequestAborted);
                if (got.MessageType == WebSocketMessageType.Close)
                    break;
                text.Write(buffer, 0, got.Count);
                if (!got.EndOfMessage)
                    continue;
                if (JsonNode.Parse(Encoding.UTF8.GetString(text.ToArray())) is JsonObject message)
                    Messages.Enqueue(new ChannelMessage(host, path, true, message));
                text.SetLength(0);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException)
        {
        }
        _channels.TryRemove(new KeyValuePair<string, WebSocket>(host, ws));
    }

    /// <summary>CONNECT host:port → a tunnel to the https server, whatever the name.</summary>
    private async Task AcceptTunnels()
    {
        while (true)
        {
            Socket client;
            try { client = await _proxy.AcceptSocketAsync(); }
            catch { return; }
            _ = Task.Run(async () =>
            {
                using var inbound = new NetworkStream(client, true);
                var head = new StringBuilder();
                var one = new byte[1];
                while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal) && await inbound.ReadAsync(one) == 1)
                    head.Append((char)one[0]);
                if (!head.ToString().StartsWith("CONNECT ", StringComparison.Ordinal))
                    return;
                using var outbound = new TcpClient();
                await outbound.ConnectAsync(IPAddress.Loopback, _port);
                await inbound.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
                var server = outbound.GetStream();
                await Task.WhenAny(inbound.CopyToAsync(server), server.CopyToAsync(inbound));
            });
        }
    }

    public async ValueTask DisposeAsync()
    {
        _proxy.Stop();
        if (_app != null)
            await _app.DisposeAsync();
        _certificate.Dispose();
    }
}
