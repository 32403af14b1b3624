/*
 * Lets the operator choose between console setup and a browser-based web wizard. Choosing console
 * makes SetOption return null, so the selector's own reply continues the flow. Choosing web finds
 * the first free port from 5015 and starts the web config tool with the setup's start arguments
 * plus -nobrowser and -port. On Windows it then polls the tool until it answers and opens the
 * browser, killing every such tool if that fails. On success the URL is printed, SetupCancelled is
 * set and QuitSetup is returned in place of the selector's reply.
 */
using IpUpdater;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using PostInstall.Services.PortFreeChecking;

namespace PostInstall;

using PostInstall.DataProviders;

internal sealed class WebOrConsoleInstallationRequest : RequestBase
{
    private readonly OptionSelector<WizardType> optionSelector;
    private readonly IHttpClientFactory httpClientFactory;
    private readonly ILogger<MenuBuilder> logger;
    private readonly IBrowserStarter browserStarter;
    private readonly IPortFreeChecker portFreeChecker;
    private readonly IIpService ipService;

    /// <summary>
    /// Overrides the base so this choice is always offered for typed input.
    /// </summary>
    public override bool IsManualInputAllowed => true;

    public WebOrConsoleInstallationRequest(IDataProviderFactory dataProviderFactory, IHttpClientFactory httpClientFactory, ILogger<MenuBuilder> logger,
        IBrowserStarter browserStarter, IPortFreeChecker portFreeChecker, IIpService ipService) : base("WebOrConsole")
    {
        this.httpClientFactory = httpClientFactory;
        this.logger = logger;
        this.browserStarter = browserStarter;
        this.portFreeChecker = portFreeChecker;
        this.ipService = ipService;
        optionSelector = dataProviderFactory.CreateOptionSelector<WizardType>(Strings.Get("SELECT_WIZARD_TYPE"), 1);
        optionSelector.Options = new[]
        {
            new Option<WizardType> { Text = Strings.Get("WEB_WIZARD_TYPE"), SelectedValue = WizardType.Web, Transition = WizardType.Web, Code="web" },
            new Option<WizardType> { Text = Strings.Get("CONSOLE_WIZARD_TYPE"), SelectedValue = WizardType.Console, Transition = WizardType.Console, Code="console" },
        };
    }

    public override object CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
    {
        return StdRequestResults.NotSkipRequest;
    }

    public override object RequestData(IConsoleWrapper console, SetupSettings settings, string defaultValue)
    {
        object result = null;
        // The callback writes into the captured local, so a QuitSetup from SetOption replaces the
        // selector's reply while null leaves the reply in place.
        var reply = optionSelector.RequestData(settings, defaultValue, selectedOption => result = SetOption(console, settings, selectedOption));
        return result ?? reply;
    }

    private ushort? GetFreePort()
    {
        const ushort webWizardPortRangeStart = 5015;
        // The end is exclusive, so ports 5015 through 10014 are tried and the ushort counter never
        // overflows.
        const ushort webWizardPortRangeEnd = webWizardPortRangeStart + 5000;
        for (ushort webWizardPort = webWizardPortRangeStart; webWizardPort < webWizardPortRangeEnd; webWizardPort++)
        {
            if (portFreeChecker.IsFree(webWizardPort))
            {
                return webWizardPort;
            }
        }

        logger.LogInformation("Can't find free port in range `{Min}` - `{Max}`", webWizardPortRangeStart, webWizardPortRangeEnd);
        return null;
    }

    private bool OpenWebWizardInBrowser(ushort portNumber)
    {
        logger.LogInformation("OpenWebWizardInBrowser, portNumber = `{Value}`", portNumber);
        // The browser is pointed at localhost with the query v=2, on the port the tool was started
        // with.
        return browserStarter.OpenBrowserAndNavigateTo($"http://localhost:{portNumber}?v=2");
    }

    private async Task<bool> CheckWebWizardStartedAndOpenBrowser(ushort portNumber, IConsoleWrapper console)
    {
        // A non-success response and a request that throws both count toward the three-minute
        // limit; a request that throws is logged and retried after the pause.
        var maxWaitTime = TimeSpan.FromMinutes(3);
        var starTime = DateTime.Now;
        string url = $"http://localhost:{portNumber.ToString(CultureInfo.InvariantCulture)}";
        logger.LogInformation("Testing url: `{Value}`", url);
        while (true)
        {
            // A new client is created and disposed for each attempt.
            using (var httpClient = httpClientFactory.CreateClient())
            {
                try
                {
                    var response = await httpClient.GetAsync(url);
                    logger.LogInformation("GET `{Url}` returns status code `{Value}`", url, response.StatusCode);
                    if (response.IsSuccessStatusCode)
                    {
                        logger.LogInformation("Connection succeed. Opening browser url: `{Value}`", url);
                        return OpenWebWizardInBrowser(portNumber);
                    }
                }
                catch (Exception)
                {
                    logger.LogInformation("Url `{Value}` is not accessable", url);
                }

                if (starTime.Add(maxWaitTime) < DateTime.Now)
                {
                    logger.LogInformation("Can't start browser in `{Value}`", maxWaitTime);
                    return false;
                }
                
                // One attempt per second, printing a dot each time as progress on the console.
                await Task.Delay(1000);
                console.Write(".");
            }
        }
    }

    /// <summary>
    /// Starts the tool and returns without waiting for it; the process keeps running after this
    /// method ends.
    /// </summary>
    private void RunWebApplication(ushort portNumber, SetupSettings settings)
    {
        var args = settings.ApplicationStartArgs.Concat(
                new[]
            {
                "-nobrowser",
                "-port",
                portNumber.ToString(CultureInfo.InvariantCulture)
            }).ToArray();

        // Arguments containing a space are quoted so each stays a single argument; the rest are
        // joined with single spaces.
        var arguments = string.Join(" ", args.Select(a => a.Contains(' ') ? $@"""{a}""" : a));
        logger.LogInformation("RunWebWizard arguments to run PbxWebConfigTool = `{Data}`", arguments);
        // On Linux a fixed launcher path is run; elsewhere the tool name is left for process start
        // to resolve.
        using var process = Process.Start(new ProcessStartInfo(RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
            ? "/usr/sbin/BRIVOLIALaunchWebConfigTool"
            : "PbxWebConfigTool", arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        });
    }

    /// <summary>
    /// Kills every process with this name, not only one started here. A failed kill is logged and
    /// the loop goes on, and the outer catch logs errors from listing processes, so this method
    /// never throws.
    /// </summary>
    public static void KillAllWebConfigTools(ILogger logger)
    {
        logger.LogInformation("KillAllWebConfigTools");
        try
        {
            foreach (var process in Process.GetProcessesByName("PbxWebConfigTool"))
            {
                logger.LogInformation("Killing process `{Value}`", process.Id);
                
                try
                {
                    process.Kill();
                    logger.LogInformation("Process killed");
                }
                catch (Exception e)
                {
                    logger.LogInformation(e, "Can't kill process");
                }
            }
        }
        catch (Exception e)
        {
            logger.LogInformation(e, "Error in KillAllWebConfigTools");
        }

        logger.LogInformation("KillAllWebConfigTools completed.");

    }

    /// <summary>
    /// Returns the port the tool runs on, or null if no port was free, the browser check failed or
    /// anything threw.
    /// </summary>
    private ushort? RunWebWizard(SetupSettings settings, IConsoleWrapper console)
    {
        try
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("RunWebWizard arguments = `{Data}`", string.Join(" ", settings.ApplicationStartArgs));
            }

            var freePort = GetFreePort();
            logger.LogInformation("Port to run PbxWebConfigTool = `{Value}`", freePort);
            if (freePort == null)
            {
                return null;
            }

            RunWebApplication(freePort.Value, settings);
            // Only on Windows does it wait for the tool and open the browser; elsewhere the port
            // is returned right after the process starts.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Result blocks the console thread until polling ends, which may take three
                // minutes or more.
                var isBrowserStarted = CheckWebWizardStartedAndOpenBrowser(freePort.Value, console).Result;
                logger.LogInformation("Is browser started = `{Value}`", isBrowserStarted);
                if (!isBrowserStarted)
                {
                    logger.LogInformation("Can't start browser - killing PbxWebConfigTool");
                    KillAllWebConfigTools(logger);
                    return null;
                }
            }

            return freePort;
        }
        catch (Exception e)
        {
            logger.LogInformation(e, "Error running PbxWebConfigTool");
        }

        return null;

    }

    private void PrintWebWizardUrl(ushort portNumber, SetupSettings settings, IConsoleWrapper console)
    {
        var ips = ipService.GetIpAddresses();
        // Prefers an IPv4 address with a default gateway, then any IPv4 address, and prints
        // localhost if there is none.
        var systemIpInfo = ips.IpAddresses.FirstOrDefault(a => !a.IsIpv6 && a.HasDefaultGateway) ?? ips.IpAddresses.FirstOrDefault(a => !a.IsIpv6);
        string ipToUse = systemIpInfo == null ? "localhost" : systemIpInfo.IpAddress.ToString();

        console.WriteLine();
        console.WriteLine(Strings.Get("WEB_INSTALLATION_MESSAGE_FIRST_LINE"));
        // The resource string gets the address and the port as its two format arguments.
        console.WriteHighlight(string.Format(Strings.Get("WEB_INSTALLATION_MESSAGE_SECOND_LINE"), ipToUse, portNumber));
        console.WriteLine();
        console.WriteLine(Strings.Get("LAUNCH_BROWSER_TIP"));
        console.WriteLine();
    }

    private StdRequestResults SetOption(IConsoleWrapper console, SetupSettings settings, Option<WizardType> option)
    {
        if (option.SelectedValue == WizardType.Console)
        {
            // Console setup needs no action here; null lets the selector's reply drive the next
            // step.
            return null;
        }

        console.WriteLine();
        console.Write(Strings.Get("STARTING_WEB_WIZARD"));
        var portNumber = RunWebWizard(settings, console);

        if (portNumber != null)
        {
            PrintWebWizardUrl(portNumber.Value, settings, console);
            // The web wizard now owns the setup, so the console flow is marked cancelled and told
            // to quit.
            settings.SetupCancelled = true;
            return StdRequestResults.QuitSetup;
        }

        console.WriteLine();
        console.WriteLine(Strings.Get("CANT_START_WEB_WIZARD"));

        // After a failed start, null lets the selector's reply stand, so the console flow
        // continues.
        return null;
    }
}
