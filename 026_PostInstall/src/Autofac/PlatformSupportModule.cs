/*
 * Registers the application's services in the Autofac container. The IP service and the parameters
 * parser are registered on every platform. The file system, console edit mode, firewall and
 * browser starter get Windows or Linux implementations, depending on the OS the process runs on.
 * On any other OS, Load prints a diagnostic message and throws, so building the container fails.
 */
using System;
using System.Runtime.InteropServices;
using Autofac;
using IpUpdater;
using Microsoft.Extensions.Logging;

namespace PostInstall.Autofac
{
    public class PlatformSupportModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // The lambda resolves the logger from the container each time IIpService is resolved
            // and passes it to the IpService constructor.
            builder
                .Register(c => new IpService(c.Resolve<ILogger<IpService>>()))
                .As<IIpService>();

            builder
                .RegisterType<ParametersParser>()
                .As<IParametersParser>();

            // Windows is checked before Linux. Both branches register the same four interfaces, so
            // consumers resolve them the same way on either platform.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                builder
                    .RegisterType<WindowsFileSystem>()
                    .As<IFileSystem>();

                builder
                    .RegisterType<WindowsConsoleEditMode>()
                    .As<IConsoleEditMode>();

                builder
                    .RegisterType<WindowsFirewall>()
                    .As<IFirewall>();


                builder
                    .RegisterType<WindowsBrowserStarter>()
                    .As<IBrowserStarter>();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                builder
                    .RegisterType<LinuxFileSystem>()
                    .As<IFileSystem>();

                builder
                   .RegisterType<LinuxConsoleEditMode>()
                   .As<IConsoleEditMode>();

                builder
                    .RegisterType<LinuxFirewall>()
                    .As<IFirewall>();

                builder
                   .RegisterType<LinuxBrowserStarter>()
                   .As<IBrowserStarter>();
            }
            else
            {

                // The message lists the framework, OS description and both architectures. It is
                // written to the console and then thrown as a plain Exception, which stops Load
                // and the container build.
                string err = "Unsupported OS platform " +
                    $"RuntimeInformation.FrameworkDescription = {RuntimeInformation.FrameworkDescription} , RuntimeInformation.OSArchitecture = {RuntimeInformation.OSArchitecture} " +
                    $"RuntimeInformation.OSDescription = {RuntimeInformation.OSDescription} , RuntimeInformation.ProcessArchitecture = {RuntimeInformation.ProcessArchitecture}";
                Console.WriteLine(err);
                throw new Exception(err);
            }
        }
    }
}
