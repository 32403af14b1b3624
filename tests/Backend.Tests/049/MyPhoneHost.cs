using System.Net;
using _BRIVOLIA.AuditLog.Autofac;
using _BRIVOLIA.Extension.Hosting;
using _BRIVOLIA.Filesystem.Autofac;
using _BRIVOLIA.Mail.Autofac;
using _BRIVOLIA.Push.Autofac;
using _BRIVOLIA.QualityMonitor;
using _BRIVOLIA.Recordings.Autofac;
using _BRIVOLIA.UserData.Autofac;
using Autofac;
using ExtensionUtils;
using ExtensionUtils.Autofac;
using GenericUtilsNet;
using Graph.Access;
using Integration.Crm.Autofac;
using Integration.Google.Autofac;
using Integration.Crm.Engine;
using Integration.Microsoft365.Autofac;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MyPhone.Notifications;
using MyPhoneServer;
using MyPhoneServer.Common;
using MyPhoneServer.Http;
using ProtoBuf;
using Xunit;
using DateTime = System.DateTime;

namespace Backend.Tests.Part049;

[CollectionDefinition(Name)]
public sealed class MyPhoneCollection : ICollectionFixture<MyPhoneCollection.HostLifetime>
{
    public const string Name = "Part049";

    public sealed class HostLifetime : IDisposable
    {
        public void Dispose() => MyPhoneHost.Stop();
    }
}

/// <summary>
/// Stands in for 067's web host as far as 049 needs it (until 067 joins the build): the modules 067's
/// Startup registers for the services 049 takes (push, file storage, recordings, audit, extension
/// utilities, Graph, mail, user data, CRM, Microsoft 365), MyPhoneMetrics and the call monitor as 067's
/// ManagementConsoleModule registers them, MyPhoneHostedService, and the two MyPhone endpoints of 067's
/// controllers on Kestrel (127.0.0.1, port 0): POST MyPhone/MPWebService.asmx (session from the
/// MyPhoneSession header or cookie → HttpClientFactory.GetClient/CreateClient → IClient.HandleRequest)
/// and GET MyPhone/a.MyPhoneAsyncHandler (HttpClient.NotificationHandlerConnected, notifications
/// written as "length\r\n" + bytes, text packets as lines). ClientManager is static: one host a run.
/// </summary>
internal static class MyPhoneHost
{
    static readonly Lazy<IHost> host = new(() =>
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "058_ExtensionUtils"))) dir = dir.Parent;
        Directory.CreateDirectory(PathUtils.GetAppDataBinPath());
        File.Copy(Path.Combine(dir.FullName, "058_ExtensionUtils", "BRIVOLIAPhoneSystem.ini"), Path.Combine(PathUtils.GetAppDataBinPath(), "BRIVOLIAPhoneSystem.ini"), true);
        TestEnvironment.ResetQuartzLogging();
        var built = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .UsePhoneSystemHost(new HostingOptions { WindowsServiceName = "MyPhoneTests", LogFilename = "MyPhoneTests.log" }, b =>
            {
                // 067 has the licence service from XAPI's module; the licence server stand-in refuses
                b.RegisterType<Part043.SystemLicence>().As<QuareZa.ILicenseService>().SingleInstance();
                b.RegisterModule<PushModule>();
                b.RegisterModule<FilesystemModule>();
                b.RegisterModule<SollavexRecordingsModule>();
                b.RegisterModule<AuditModule>();
                b.RegisterModule<AuditWriterModule>();
                b.RegisterModule<SOLLAVEX.Configuration.Templates.Autofac.TemplateModule>();
                b.RegisterModule<ExtensionUtilsModule>();
                b.RegisterModule<GraphAccessModule>();
                b.RegisterModule<Integration.Google.Autofac.IntegrationGoogleModule>();
                b.RegisterModule<SollavexMailModule>();
                b.RegisterModule<Microsoft365IntegrationModule>();
                b.RegisterModule<UserDataModule>();
                b.RegisterModule<CrmIntegrationModule>();
                b.RegisterModule<IntegrationCrmEngineModule>();
                b.RegisterType<MyPhoneMetrics>().AsSelf().SingleInstance();
                b.RegisterType<CallMonitor>().As<IHostedService>().As<ICallMonitor>().SingleInstance();
            })
            .ConfigureWebHost(web => web
                .UseKestrel(k => k.Listen(IPAddress.Loopback, 0))
                .ConfigureServices(services =>
                {
                    services.AddHttpClient();
                    services.AddGoogleAPISupport();
                    services.AddMemoryCache();
                    services.AddRouting();
                    services.AddHostedService<MyPhoneHostedService>();
                })
                .Configure(app =>
                {
                    app.UseRouting();
                    app.UseEndpoints(e =>
                    {
                        e.MapPost("MyPhone/MPWebService.asmx", Request);
                        e.MapGet("MyPhone/a.MyPhoneAsyncHandler", Stream);
                    });
                }))
            .Build();
        built.Start();
        TestEnvironment.ResetQuartzLogging();
        return built;
    });

    public static IHost Host => host.Value;

    public static T Get<T>() => Host.Services.GetRequiredService<T>();

    /// <summary>The address of the request endpoint, as a client library is given it.</summary>
    public static Uri Url
    {
        get
        {
            var address = Host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
            return new Uri(new Uri(address), "MyPhone/MPWebService.asmx");
        }
    }

    public static void Stop()
    {
        if (host.IsValueCreated)
        {
            host.Value.StopAsync().Wait(TimeSpan.FromSeconds(20));
            host.Value.Dispose();
        }
    }

    /// <summary>The caller's address as 067 takes it (the connection's remote address).</summary>
    static string RemoteIp(HttpContext context) => context.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? "";

    /// <summary>The clients of the sessions not logged in yet (067's session cache).</summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, IClient> sessions = new();

    static async Task Request(HttpContext context)
    {
        GenericMessage message;
        try
        {
            using var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body, context.RequestAborted);
            body.Position = 0;
            message = Serializer.Deserialize<GenericMessage>(body);
        }
        catch
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        var sessionId = context.Request.Headers["MyPhoneSession"].FirstOrDefault() ?? context.Request.Cookies["MyPhoneSession"];
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            sessionId = Guid.NewGuid().ToString("N");
            context.Response.Cookies.Append("MyPhoneSession", sessionId, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Strict });
        }
        var remoteIp = RemoteIp(context);
        var blackList = context.RequestServices.GetRequiredService<IBlackListManager>();
        var client = HttpClientFactory.GetClient(sessionId);
        client ??= sessions.GetValueOrDefault(sessionId);
        if (blackList.IsIpBlocked(remoteIp))
        {
            client?.Disconnect();
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        if (client == null)
        {
            var session = new TestSession(remoteIp, sessionId);
            session.Closed += (_, _) => sessions.TryRemove(sessionId, out _);
            client = sessions[sessionId] = HttpClientFactory.CreateClient(session);
        }
        using var response = new MemoryStream();
        if (!await client.HandleRequest(context.RequestServices, message, new RequestContext(remoteIp, context.Request.Headers.UserAgent.ToString()),
                DateTime.UtcNow, response, context.TraceIdentifier, context.RequestAborted))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        context.Response.ContentType = "application/octet-stream";
        context.Response.ContentLength = response.Length;
        response.Position = 0;
        await response.CopyToAsync(context.Response.Body, context.RequestAborted);
    }

    static async Task Stream(HttpContext context)
    {
        var sessionId = context.Request.Query["sessionId"].ToString();
        var pass = context.Request.Query["pass"].ToString();
        var remoteIp = RemoteIp(context);
        var packets = System.Threading.Channels.Channel.CreateUnbounded<object>();
        var handler = new AsyncHandler(packets.Writer);
        TestSession session = null;
        if (HttpClientFactory.GetClient(sessionId) is not MyPhoneServer.Http.HttpClient client)
        {
            HttpClientFactory.ProcessWrongAttempt(remoteIp, context.Request.Headers.UserAgent.ToString());
            handler.SendStop();
        }
        else
        {
            lock (client)
            {
                session = client.Session as TestSession;
                if (session == null || !client.NotificationHandlerConnected(handler, pass))
                {
                    HttpClientFactory.ProcessWrongAttempt(remoteIp, context.Request.Headers.UserAgent.ToString());
                    handler.SendStop();
                }
            }
        }
        try
        {
            var output = context.Response.Body;
            await context.Response.StartAsync(context.RequestAborted);
            while (await packets.Reader.WaitToReadAsync(context.RequestAborted))
            {
                while (packets.Reader.TryRead(out var packet))
                {
                    if (packet is byte[] bytes)
                    {
                        await output.WriteAsync(System.Text.Encoding.UTF8.GetBytes($"{bytes.Length}\r\n"));
                        await output.WriteAsync(bytes);
                    }
                    else
                        await output.WriteAsync(System.Text.Encoding.UTF8.GetBytes($"{packet}\r\n"));
                }
                await output.FlushAsync();
            }
        }
        catch
        {
        }
        finally
        {
            session?.Abandon();
        }
    }

    /// <summary>The notification channel of one stream (as 067's MyPhoneAsyncHandler).</summary>
    sealed class AsyncHandler(System.Threading.Channels.ChannelWriter<object> packets) : IMyPhoneAsyncHandler
    {
        public bool SendNotification(byte[] message) => message != null ? packets.TryWrite(message) : packets.TryWrite("ADDP");

        public void SendStart() => packets.TryWrite("START");

        public void SendStop()
        {
            packets.TryWrite("NOT AUTH");
            packets.TryComplete();
        }
    }

    /// <summary>One client's session (as 067's MyPhoneSession, without its idle timer).</summary>
    internal sealed class TestSession(string remoteIp, string sessionId) : IMyPhoneSession
    {
        readonly Dictionary<string, object> values = new();
        LoginPhase phase;
        int closed;

        public string UserHostAddress { get; } = remoteIp;
        public string SessionID4Log => SessionID[..Math.Min(8, SessionID.Length)];
        public string SessionID { get; } = sessionId;
        public string TokenID => null;
        public event EventHandler Closed;
        public event EventHandler AuthStateChanged;
        public ClientTypes ClientType { get; set; }
        public string Nonce { get; set; }
        public string AsyncNonce { get; set; }
        public DateTime ConnectedAt { get; private set; } = DateTime.UtcNow;
        public string ClientInfo { get; set; }
        public string ClientProtocolVersion { get; set; }
        public int SessionTimeout { get; set; } = 20 * 60 * 1000;

        public LoginPhase AuthPhase
        {
            get => phase;
            set
            {
                var changed = phase != value;
                phase = value;
                if (value == LoginPhase.PwdValidated) ConnectedAt = DateTime.UtcNow;
                if (changed) AuthStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public object this[string key]
        {
            get { lock (values) return values.GetValueOrDefault(key); }
            set { lock (values) { if (value == null) values.Remove(key); else values[key] = value; } }
        }

        public void Abandon()
        {
            if (Interlocked.Exchange(ref closed, 1) == 1) return;
            Nonce = null;
            AsyncNonce = null;
            Task.Run(() => Closed?.Invoke(this, EventArgs.Empty));
        }
    }
}
