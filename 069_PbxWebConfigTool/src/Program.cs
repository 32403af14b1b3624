/*
 * Starts the wizard's web host in two phases. First, a temporary Autofac container is built from
 * logging, the HTTP client, the port checker and the template, post-install and platform modules.
 * That container parses the command line, prints help and exits if help was requested, picks a
 * free port when none was given, and works out the content root. It is then disposed, and a
 * generic host using Autofac and Startup is built on Kestrel. The host listens on the chosen port
 * on all interfaces, with the parsed arguments registered as a singleton.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using _BRIVOLIA.Extension.Hosting;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using CompressedStaticFiles;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PostInstall;
using PostInstall.Autofac;
using PostInstall.Services.PortFreeChecking;
using SOLLAVEX.Configuration.Templates.Autofac;

namespace PbxWebConfigTool
{
    public class Program
    {
        /// <summary>
        /// Scans upward from 5015 and returns the first port the checker reports as free. The loop
        /// stops before 10015, so 10015 itself is never tried; if no port from 5015 to 10014 is
        /// free, the method throws.
        /// </summary>
        private static ushort GetFreePort(IPortFreeChecker portFreeChecker)
        {
            for (ushort port = 5015; port < 10015; port++)
                if (portFreeChecker.IsFree(port))
                    return port;

            throw new InvalidOperationException($"Can't find free port in range {5015} - {10015}");
        }

        public static async Task Main(string[] args)
        {
            try
            {
                Strings.LoadLocalizedStrings();
                string currentDir = null;

                CommandLineArguments parsedArgs;
                var serviceCollectnion = new ServiceCollection();
                serviceCollectnion.AddLogging();
                serviceCollectnion.AddHttpClient3CX();
                serviceCollectnion.AddPortFreeChecker();
                var builder = new ContainerBuilder();
                // Populate copies the service-collection registrations into Autofac, so components
                // from the modules below can resolve logging, the HTTP client and the port
                // checker.
                builder.Populate(serviceCollectnion);
                builder.RegisterModule<TemplateModule>();
                builder.RegisterModule(new PostInstallModule
                {
                    LogFileName = "PbxWebConfigTool.log",
                });
                builder.RegisterModule<PlatformSupportModule>();

                // This container serves only argument parsing and path lookup. It is disposed
                // before the host starts, and the host builds its own container.
                using (var container = builder.Build())
                {
                    var parametersParser = container.Resolve<IParametersParser>();
                    parsedArgs = parametersParser.Parse(args);
                    if (parsedArgs.Help)
                    {
                        Console.WriteLine(parametersParser.GetHelp());
                        return;
                    }
                    // A port given as an argument is used as it is, without checking whether it is
                    // free.
                    if (!parsedArgs.WebWizardPortNumber.HasValue)
                        parsedArgs.WebWizardPortNumber = GetFreePort(container.Resolve<IPortFreeChecker>());
                    currentDir = parsedArgs.WebWizardRootBasePath;
                    // Without a root base path, the content root falls back to a Bin folder under
                    // the default application binary directory, which is derived from this
                    // assembly's location.
                    if (string.IsNullOrEmpty(currentDir))
                    {
                        var location = typeof(Program).GetTypeInfo().Assembly.Location;

                        var settingsConstructor = container.Resolve<SettingsConstructor>();
                        var dir = settingsConstructor.GetDefaultAppBinAndAppData(location);
                        currentDir = Path.Combine(dir.AppBin, "Bin");
                    }
                }
                
                // The wildcard host binds every interface over plain HTTP. The web root is
                // wwwroot, resolved under the content root chosen above.
                using (var host = Host
                    .CreateDefaultBuilder(args)
                    .ConfigureServices(services =>
                    {
                        // By this point parsedArgs always holds a port, so anything that resolves
                        // CommandLineArguments sees the port actually in use.
                        services.AddSingleton<CommandLineArguments>(parsedArgs);
                    })
                    .UseServiceProviderFactory(new AutofacServiceProviderFactory())
                    .ConfigureWebHostDefaults(web => web
                        .UseKestrel(options =>
                        {
                            // The request body size is unlimited, so Kestrel does not reject large
                            // uploads such as backups.
                            options.Limits.MaxRequestBodySize = long.MaxValue;
                        })
                        .UseContentRoot(currentDir)
                        .UseStartup<Startup>()
                        .UseUrls($"http://*:" + parsedArgs.WebWizardPortNumber.ToString())
                        .UseWebRoot("wwwroot"))

                    .Build())
                {
                    await host.RunAsync();
                }
            }
            catch (Exception ex)
            {
                // Failures during startup or while running are only printed, and Main then returns
                // normally.
                Console.WriteLine(ex);
            }
        }
    }
}
