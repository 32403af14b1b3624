/*
 * Starts the nginx service through the injected service manager, or reloads it by launching an
 * external process whose executable and arguments depend on the operating system. Both methods
 * report progress to the console and the log. ReloadNginx catches any failure and only logs it, so
 * callers never get an exception from it.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using _BRIVOLIA.ServiceManager;
using Autofac.Core.Registration;
using System.Net.Http;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics.CodeAnalysis;

namespace PostInstall;

public class NginxHelper : INginxHelper
{

    readonly ILogger<NginxHelper> logger;

    readonly IServiceManager _serviceManager;

    readonly IConsoleWrapper console;

    public NginxHelper(
        ILogger<NginxHelper> logger,
        IServiceManager serviceManager,
        IConsoleWrapper console)
    {
        this.logger = logger;
        _serviceManager = serviceManager;
        this.console = console;
    }

    public void StartNginx()
    {
        console.WriteLine(Strings.Get("STARTING_NGINX"));
        logger.LogInformation("Starting service `{Name}`", ServiceInfo.Nginx.Name);
        // The service manager takes a list of service names, so a one-element array is passed;
        // StartNginx has no catch, so any exception from Start reaches the caller.
        _serviceManager.Start(new[] { ServiceInfo.Nginx.Name });
        console.WriteLine(Strings.Get("NGINX_STARTED"));
    }

    [SupportedOSPlatform("windows")]
    [SupportedOSPlatform("linux")]
    public void ReloadNginx(string appBin)
    {
        try
        {
            logger.LogInformation("Reloading nginx");

            // On Linux a fixed service-control program under /usr/sbin is run with "reload nginx";
            // elsewhere nginx.exe under appBin is run with "-s reload", so appBin is only used off
            // Linux. For example, appBin C:\App gives C:\App\Bin\nginx\nginx.exe.
            var exePath = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ?
                "/usr/sbin/BRIVOLIAServiceControl" :
                Path.Combine(appBin, "Bin", "nginx", "nginx.exe");

            var arguments = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ?
            "reload nginx" : "-s reload";

            var startInfo = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = arguments
            };

            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // Off Linux, nginx.exe runs with its own folder as the current directory; on Linux
                // WorkingDirectory is left unset.
                startInfo.WorkingDirectory = Path.GetDirectoryName(startInfo.FileName);
                logger.LogInformation("Set working directory for linux: `{Path}`", startInfo.WorkingDirectory);
            }

            logger.LogInformation("Nginx path: `{Path}`", startInfo.FileName);
            logger.LogInformation("Arguments: `{Value}`", startInfo.Arguments);
            logger.LogInformation("Working directory: `{Path}`", startInfo.WorkingDirectory);

            // The process is not waited on and the returned Process is only disposed, so the
            // "completed" entry means only that the launch succeeded, not that nginx finished
            // reloading.
            using var process = Process.Start(startInfo);
            logger.LogInformation("Nginx reload completed");
        }
        catch (Exception ex)
        {
            logger.LogInformation(ex, "Error reloading nginx");
        }
    }
}
