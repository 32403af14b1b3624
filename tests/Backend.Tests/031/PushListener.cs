using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;

namespace Backend.Tests.Part031;

/// <summary>
/// Plays the push services on 127.0.0.1 and records what arrives: plain HTTP for the ERP token
/// links, FCM, Huawei and Web Push endpoints; HTTPS with HTTP/2 (a self-signed certificate) for
/// APNs. Answers as the services do, unless Override gives another answer for a request.
/// </summary>
internal sealed class PushListener : IAsyncDisposable
{
    public sealed record Request(string Method, string Path, string Query, string Protocol, IReadOnlyDictionary<string, string> Headers, string Body);

    private readonly ConcurrentQueue<Request> _received = new();
    private WebApplication _app;

    public X509Certificate2 Certificate { get; } = MakeCertificate();
    public string HttpUrl { get; private set; }
    public int HttpsPort { get; private set; }
    public Func<Request, (int Status, string Body)?> Override { get; set; } = _ => null;
    public IReadOnlyList<Request> Received => _received.ToArray();

    public IReadOnlyList<Request> To(string pathPrefix) => Received.Where(r => r.Path.StartsWith(pathPrefix, StringComparison.Ordinal)).ToArray();

    public async Task StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, 0);
            k.Listen(IPAddress.Loopback, 0, l =>
            {
                l.Protocols = HttpProtocols.Http1AndHttp2;
                l.UseHttps(Certificate);
            });
        });
        _app = builder.Build();
        _app.Run(Serve);
        await _app.StartAsync();
        var addresses = _app.Services.GetService(typeof(IServer)) is IServer server
            ? server.Features.Get<IServerAddressesFeature>()!.Addresses.Select(a => new Uri(a)).ToArray()
            : [];
        HttpUrl = addresses.Single(a => a.Scheme == "http").GetLeftPart(UriPartial.Authority);
        HttpsPort = addresses.Single(a => a.Scheme == "https").Port;
    }

    private async Task Serve(HttpContext context)
    {
        var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
        var request = new Request(context.Request.Method, context.Request.Path.Value, context.Request.QueryString.Value, context.Request.Protocol,
            context.Request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString(), StringComparer.OrdinalIgnoreCase), body);
        _received.Enqueue(request);
        var (status, text) = Override(request) ?? Answer(request);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await context.Response.WriteAsync(text);
    }

    /// <summary>What the services answer to a good request; tokens count up per service: "fcm-1", "fcm-2"...</summary>
    private (int, string) Answer(Request request) => request.Path switch
    {
        var p when p.StartsWith("/erp/") => (200, $"{{\"token\":\"{p[5..]}-{To(p).Count}\"}}"),
        var p when p.StartsWith("/3/device/") => (200, ""),
        var p when p.StartsWith("/v1/projects/") => (200, "{\"name\":\"projects/p/messages/1\"}"),
        var p when p.StartsWith("/hms/") => (200, "{\"code\":\"80000000\",\"msg\":\"Success\"}"),
        var p when p.StartsWith("/wp/") => (201, ""),
        _ => (404, "")
    };

    private static X509Certificate2 MakeCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
    }

    public async ValueTask DisposeAsync()
    {
        if (_app != null)
            await _app.DisposeAsync();
        Certificate.Dispose();
    }
}
