/*
 * Registers the console's services, filters, throttling policies and platform-specific updaters
 * with Autofac. Most services are single shared instances, while per-request helpers get a new
 * instance on each resolve. Some singletons are auto-activated, so they are constructed when the
 * container is built instead of on first use. The updater branch depends on the operating system
 * detected at startup.
 */
using _BRIVOLIA.Provisioning;
using _BRIVOLIA.QualityMonitor;
using _BRIVOLIA.Recordings;
using ManagementConsoleJS.MyPhone;
using ManagementConsoleJS.MyPhone.Click2Talk;
using ManagementConsoleJS.OpenIdConnect;
using ManagementConsoleJS.Services;
using System.IO;
using GenericUtilsNet;
using ManagementConsoleJS.Helpers;
using ManagementConsoleJS.Helpers.Throttler;
using ProductUpdater.Services;
using System.Reflection;
using ManagementConsoleJS.Filters;
using MyPhoneServer;
using Autofac;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Hosting;

namespace ManagementConsoleJS.Autofac
{
    public class ManagementConsoleModule : global::Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<Provisioning>().As<IProvisioning>().SingleInstance();
            // The factory lambda resolves IRecordingsFactory and builds a new IRecordings on every
            // resolve, because no lifetime is set and Autofac defaults to one instance per
            // dependency.
            builder.Register(context => context.Resolve<IRecordingsFactory>().CreateRecordings()).As<IRecordings>();
            builder.RegisterType<RuntimeInformationService>().As<IRuntimeInformationService>().SingleInstance();
            builder.RegisterType<CaptchaService>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<RecordingsOperationsService>().AsImplementedInterfaces();
            builder.RegisterType<Click2TalkSessionHandler>().As<IClick2TalkSessionHandler>().SingleInstance();
            builder.RegisterType<WebsiteLinksHelper>().As<IWebsiteLinksHelper>().SingleInstance();
            builder.RegisterType<Click2TalkContactHandler>().As<IClick2TalkContactHandler>();
            builder.RegisterType<CallUsCacheService>().As<ICallUsCacheService>().SingleInstance();
            builder.RegisterType<MyPhoneMetrics>().AsSelf().SingleInstance();
            // ExternallyOwned means the container never disposes these instances, so whoever
            // resolves them must dispose them; it is registered both as itself and as every
            // interface it implements.
            builder.RegisterType<ExternalCallFlowApplication>().AsImplementedInterfaces().AsSelf().ExternallyOwned();
            builder.RegisterType<ExternalCallFlowService>().As<IExternalCallFlowService>().SingleInstance();

            builder.RegisterType<LiveChatConfigurationService>().As<ILiveChatConfigurationService>().SingleInstance();

            builder.RegisterType<MyPhoneSessionCache>().As<IMyPhoneSessionCache>().SingleInstance();

            // The login restriction filter is shared, while the throttle filter and the policies
            // below get a fresh instance on each resolve.
            builder.RegisterType<LoginRestrictionFilterAttribute>().As<LoginRestrictionFilterAttribute>().SingleInstance();
            builder.RegisterType<ThrottleFilterAttribute>().As<ThrottleFilterAttribute>();

            builder.RegisterType<C2cThrottlerPolicy>().As<C2cThrottlerPolicy>();
            builder.RegisterType<C2cThrottlerSessionPolicy>().As<C2cThrottlerSessionPolicy>();
            builder.RegisterType<DownloadThrottlerPolicy>().As<DownloadThrottlerPolicy>();
            builder.RegisterType<PasswordResetThrottlerPolicy>().As<PasswordResetThrottlerPolicy>();
            // Registers the open generic type, so any Throttler of a policy type (for example
            // Throttler<C2cThrottlerPolicy>) can be resolved without its own registration.
            builder.RegisterGeneric(typeof(Throttler<>)).As(typeof(Throttler<>));

            builder.RegisterType<FailedLoginService>().As<IFailedLoginService>().SingleInstance();

            // Only Windows and Linux register an updater; on any other OS, IUpdateFinalizer and
            // ISecurityUpdatesInstaller are not registered and resolving them fails.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // The updater executable is expected in the same directory as this assembly.
                var updaterExeFilename = Path.Combine(Path.GetDirectoryName(typeof(ManagementConsoleModule).GetTypeInfo().Assembly.Location), "Updater1.exe");
                // WithParameter fills the constructor parameter named updaterFilename, so renaming
                // that parameter breaks this registration; security updates get a dummy installer
                // on this platform.
                builder.RegisterType<WindowsPhoneSystemUpdate>().AsSelf().WithParameter("updaterFilename", updaterExeFilename).As<IUpdateFinalizer>();
                builder.RegisterType<DummySecurityUpdateInstaller>().As<ISecurityUpdatesInstaller>();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // Without SingleInstance, resolving IUpdateFinalizer and ISecurityUpdatesInstaller
                // yields separate LinuxPhoneSystemUpdate objects.
                builder.RegisterType<LinuxPhoneSystemUpdate>().AsSelf().As<IUpdateFinalizer>().As<ISecurityUpdatesInstaller>();
            }

            // AutoActivate builds these at container build, so constructor work and failures
            // happen at startup.
            builder.RegisterType<MyPhoneCorsUtil>().AutoActivate().SingleInstance();
            builder.RegisterType<ProvisionCorsUtil>().AutoActivate().SingleInstance();
            builder.RegisterType<MicrosoftOpenIdConfigurationService>().As<IMicrosoftOpenIdConfigurationService>().AutoActivate().SingleInstance();
            builder.RegisterType<GoogleConfigurationService>().As<IGoogleConfigurationService>().AutoActivate().SingleInstance();
            builder.RegisterType<JwtConfigurationService>().AsSelf().AutoActivate().SingleInstance();

            // As a singleton, the hosted service the host starts and the ICallMonitor injected
            // elsewhere are the same object.
            builder.RegisterType<CallMonitor>().As<IHostedService>().As<ICallMonitor>().SingleInstance();
        }
    }
}
