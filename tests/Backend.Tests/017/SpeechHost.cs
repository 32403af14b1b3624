/*
 * Hosts the speech service in a generic host built with the speech, filesystem and ExtensionUtils
 * modules, a licence service and a parameter-change source. Every HTTP client the services get,
 * from either factory, sends through one Played handler, so tests set cloud answers and read the
 * recorded requests on Cloud. ParameterChanges subscribes to the phone system's insert, update and
 * delete events and forwards only those about Parameter objects. Construct the host, use Speech,
 * then Dispose it to stop the host.
 */
using System.Net;
using System.Text;
using _BRIVOLIA.Extension.Hosting;
using _BRIVOLIA.Filesystem.Autofac;
using _BRIVOLIA.Speech.Autofac;
using _torreLin;
using Autofac;
using ExtensionUtils.Autofac;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using QuareZa;
using RenleLia;
using SOLLAVEX.Configuration;

namespace Backend.Tests.Part017;

/// <summary>
/// The speech service as 025 hosts it: UsePhoneSystemHost with SpeechModule, the filesystem and
/// ExtensionUtils modules and 025's licence service, the parameter changes handed on as 025's object model
/// manager does. The cloud services answer at the handler of both HTTP client factories.
/// </summary>
internal sealed class SpeechHost : IDisposable
{
    private readonly IHost _host;
    public readonly Played Cloud = new();

    public SpeechHost()
    {
        Part058.ExtensionUtilsHost.InstallSampleIni();
        _host = Host.CreateDefaultBuilder()
            .UsePhoneSystemHost(new HostingOptions { WindowsServiceName = "torreLin01", LogFilename = "SpeechTests.log" }, builder =>
            {
                builder.RegisterModule<SpeechModule>();
                builder.RegisterModule<FilesystemModule>();
                builder.RegisterModule<ExtensionUtilsModule>();
                builder.RegisterType<LicenseService>().AsSelf().As<ILicenseService>().SingleInstance();
                builder.RegisterType<ParameterChanges>().As<ITranscriptionDataProvider>().SingleInstance();
                // Both factories wrap the same Cloud instance, so requests made through either
                // client factory land in one Requests list and share one route table.
                builder.RegisterInstance<global::Google.Apis.Http.IHttpClientFactory>(new Part021.GoogleHttpFactory(Cloud));
                builder.RegisterInstance<IHttpClientFactory>(new Factory(Cloud));
            })
            .Build();
        _host.Start();
    }

    public ITranscriptionService Speech => _host.Services.GetRequiredService<ITranscriptionService>();

    public void Dispose()
    {
        // Stopping before Dispose lets hosted services shut down before the container releases
        // their dependencies.
        _host.StopAsync().Wait();
        _host.Dispose();
    }

    private sealed class Factory(HttpMessageHandler handler) : IHttpClientFactory
    {
        /// <summary>
        /// Passing false keeps the shared Played handler alive when a client is disposed, so later
        /// clients still work.
        /// </summary>
        public HttpClient CreateClient(string name) => new(handler, false);
    }

    /// <summary>Parameter notifications of the configuration, handed on as the host's object model manager does.</summary>
    private sealed class ParameterChanges : ITranscriptionDataProvider, IDisposable
    {
        public event Action<NotificationEventArgs, UpdateOperation>? ParameterChanged;
        private readonly IPhoneSystem _ps;

        public ParameterChanges(IPhoneSystem ps)
        {
            _ps = ps;
            ps.Inserted += OnInserted;
            ps.Updated += OnUpdated;
            ps.Deleted += OnDeleted;
        }

        private void Raise(NotificationEventArgs e, UpdateOperation op)
        {
            // Only Parameter objects are forwarded; changes to other configuration objects are
            // dropped, and with no subscriber nothing is raised.
            if (e.ConfObject is Parameter) ParameterChanged?.Invoke(e, op);
        }

        private void OnInserted(object s, NotificationEventArgs e) => Raise(e, UpdateOperation.Inserted);
        private void OnUpdated(object s, NotificationEventArgs e) => Raise(e, UpdateOperation.Updated);
        private void OnDeleted(object s, NotificationEventArgs e) => Raise(e, UpdateOperation.Deleted);

        public void Dispose()
        {
            // Removes the same three handlers the constructor added, so the phone system no longer
            // calls into this object.
            _ps.Inserted -= OnInserted;
            _ps.Updated -= OnUpdated;
            _ps.Deleted -= OnDeleted;
        }
    }
}

/// <summary>
/// The cloud services (sign-in, speech, language, chat): each request is recorded and answered by the
/// route the test sets for "METHOD host/path" (token requests get a token; no route: 404).
/// </summary>
internal sealed class Played : HttpMessageHandler
{
    private readonly Dictionary<string, Func<string, HttpResponseMessage>> _routes = new();
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

    public void Route(string key, Func<string, HttpResponseMessage> answer)
    {
        // A later Route with the same key replaces the earlier answer.
        lock (_routes) _routes[key] = answer;
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode code = HttpStatusCode.OK) =>
        new(code) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read once here and handed to the route, since the route receives a string
        // rather than the content stream.
        var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        lock (Requests) Requests.Add((request, body));
        // Any host's /token path gets this fixed token before the route table is consulted, so a
        // route cannot override it.
        if (request.RequestUri!.AbsolutePath == "/token")
            return Json("""{"access_token":"tok-017","token_type":"Bearer","expires_in":3600}""");
        Func<string, HttpResponseMessage> route;
        lock (_routes)
            _routes.TryGetValue(request.Method.Method + " " + request.RequestUri.Host + request.RequestUri.AbsolutePath, out route);
        return route?.Invoke(body) ?? Json("""{"error":{"message":"not played"}}""", HttpStatusCode.NotFound);
    }
}
