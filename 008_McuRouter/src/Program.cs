/*
 * Start of the web-meeting bridge: settings and log (Config.Init), the phone-system connection
 * (MyPhoneConnector, whose parameter changes go to ConfigEvents), and once that connection is ready
 * the settings and the cluster manager. The REST API, guest pages and callbacks are served on
 * 127.0.0.1 at the port of the setting McuRouter:Port (default 5070; 0 picks a free one). It runs
 * until stopped, then stops the cluster manager and the connection.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace McuRouter
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var app = Build(args);
            await app.RunAsync();
            await StopAsync();
        }

        static ClusterManagerRunner runner;

        public static WebApplication Build(string[] args)
        {
            Config.Init();
            runner = new ClusterManagerRunner();
            var started = false;
            Config.MyPhoneConnector = new MyPhoneConnector { OnParameterChanged = ConfigEvents.OnParameterChanged };
            Config.MyPhoneConnector.OnReady = () =>
            {
                Config.Load();
                // the connector is ready again after each reconnect; the cluster manager starts once
                if (!started)
                {
                    started = true;
                    runner.Start();
                }
            };
            Config.MyPhoneConnector.Start();

            var builder = WebApplication.CreateBuilder(args);
            builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration["McuRouter:Port"] ?? "5070"}");
            builder.Services.AddControllers().AddApplicationPart(typeof(Program).Assembly);
            // the guest, router and on-board controllers take their HTTP clients from the factory
            builder.Services.AddHttpClient();
            var app = builder.Build();
            app.MapControllers();
            return app;
        }

        public static async Task StopAsync()
        {
            await runner.StopAsync();
            Config.MyPhoneConnector.Stop();
        }
    }
}
