// Stand-in for the ERP licence and support server (support tickets, key replacement, reseller
// links and lookups), which can't be had here. It listens on 127.0.0.1 and refuses every request
// with a problem answer (RFC 7807, with the server's ErrorCode): no ticket is opened, no key is
// replaced or linked, nothing is licensed. The ERP_URL_OVERRIDE and ACTIVATION_URL_OVERRIDE
// parameters point the clients at it.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ErpServer;

public sealed class ErpServerStandIn : IAsyncDisposable
{
    readonly WebApplication app;

    ErpServerStandIn(WebApplication app) => this.app = app;

    /// <summary>The address the server listens at, e.g. http://127.0.0.1:40123/.</summary>
    public string BaseUrl { get; private set; }

    /// <summary>The requests refused so far, as method and path.</summary>
    public List<string> Requests { get; } = [];

    /// <summary>Starts a server on 127.0.0.1 at <paramref name="port"/> (0: a free one).</summary>
    public static async Task<ErpServerStandIn> StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var server = new ErpServerStandIn(builder.Build());
        server.app.Run(async context =>
        {
            lock (server.Requests)
                server.Requests.Add(context.Request.Method + " " + context.Request.Path + context.Request.QueryString);
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            await context.Response.WriteAsJsonAsync(new
            {
                type = "about:blank",
                title = "The licence server refused the request.",
                status = StatusCodes.Status403Forbidden,
                detail = "The licence key is not known to the licence server.",
                errorCode = "LicenseKeyNotFound",
            }, options: null, contentType: "application/problem+json");
        });
        await server.app.StartAsync();
        server.BaseUrl = server.app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First() + "/";
        return server;
    }

    public static async Task Main(string[] args)
    {
        await using var server = await StartAsync(args.Length > 0 ? int.Parse(args[0]) : 0);
        Console.WriteLine(server.BaseUrl);
        await server.app.WaitForShutdownAsync();
    }

    public async ValueTask DisposeAsync() => await app.DisposeAsync();
}
