/*
 * On Linux, clears any leftover socket file, starts the web host, applies Chmod.Set to the socket
 * once it exists, waits for shutdown and removes the socket again. Failures are printed and then
 * logged to file, and a failure while logging is swallowed. The host serves the webclient folder
 * under the app data path on loopback port 5004, plus the Unix socket on Linux.
 */
using _BRIVOLIA.Extension.Hosting;
using GenericUtilsNet;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;


namespace ManagementConsoleJS
{
    public class Program
    {
        private const string UnixSocketName = "/var/run/phonesystem/management_console01.socket";

        public static async Task Main(string[] args)
        {
            try
            {
                // delete existing sockets
                bool isLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
                // A socket file left at this path would stop Kestrel from binding to it, so it is
                // removed before the host starts.
                if (isLinux)
                    DeleteIfExists(UnixSocketName);

                using var host = CreateHostBuilder(args).Build();
                await host.StartAsync();

                if (isLinux)
                {
                    // Runs only after StartAsync, because the socket file is created when the host
                    // binds its endpoints.
                    Chmod.Set(UnixSocketName);
                }

                await host.WaitForShutdownAsync();

                // Reached only on a normal shutdown; an exception skips this cleanup and leaves
                // the file for the next start to delete.
                if (isLinux)
                    DeleteIfExists(UnixSocketName);
            }
            catch (Exception ex)
            {
                //For debugging
                Console.WriteLine(ex);

                //Log to file
                try
                {
                    LoggerNet.Log.Exception(ex);
                }
                catch
                {
                    //ignored
                }
            }
        }

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            return Host.CreateDefaultBuilder(args)
                .UsePhoneSystemHost(new HostingOptions
                {
                    LogFilename = "velneVan.log",
                    WindowsServiceName = "BRIVOLIAPhoneSystemMC01"
                })
                .UseContentRoot(PathUtils.GetAppDataPath())
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseWebRoot(Path.Combine(PathUtils.GetAppDataPath(), "Data", "Http", "wwwroot", "webclient"));
                    webBuilder.UseStartup<Startup>();
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    {
                        // The same app answers on both the Unix socket and the loopback TCP port.
                        webBuilder.UseUrls("http://unix:" + UnixSocketName, "http://127.0.0.1:5004");
                    }
                    else
                    {
                        webBuilder.UseUrls("http://127.0.0.1:5004");
                    }
                });
        }

        private static void DeleteIfExists(string filename)
        {
            if (File.Exists(filename))
                File.Delete(filename);
        }
    }
}
