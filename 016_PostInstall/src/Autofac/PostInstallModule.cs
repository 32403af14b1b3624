/*
 * Registers the production services of the post-install wizard with Autofac. These cover file
 * logging through a custom provider, the console wrapper, the menu builder and tree, the
 * certificate generator and the setup steps. The logger provider and the ERP service are single
 * instances, and every other type gets a new instance per resolution, which is the Autofac
 * default. A module loaded later can replace any of these, because Autofac uses the last
 * registration made for a service.
 */
using _BRIVOLIACloudDBManager;
using Autofac;
using Microsoft.Extensions.Logging;
using PostInstall;
using PostInstall.Logger;

namespace PostInstall.Autofac;

public class PostInstallModule : Module
{
    public string? LogFileName { get; set; }

    public int? MaxLogFileSize { get; set; }

    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        // LogFileName is passed with a null-forgiving operator, so it is expected to be set before
        // loading; MaxLogFileSize may be null and is passed as the size limit in kilobytes.
        var customLoggerConfiguration = new CustomLoggerConfiguration(this.LogFileName!, maxLogSize: this.MaxLogFileSize);
        builder.RegisterInstance<CustomLoggerConfiguration>(customLoggerConfiguration);
        builder.RegisterType<CustomLoggerProvider>().As<ILoggerProvider>().SingleInstance();

        builder.RegisterType<ConsoleWrapper>().As<IConsoleWrapper>();
        builder.RegisterType<ConsoleAllowedRepeats>().As<IAllowedRepeatRequest>();

        builder.RegisterType<MenuBuilder>().AsSelf();
        builder.RegisterType<MenuTree>().AsSelf();

        builder.RegisterType<InstallConfig>().As<IInstallConfig>();
        builder.RegisterType<ErpService>().As<IErpService>().SingleInstance();
        builder.RegisterType<SetupExecutor>().As<ISetupExecutor>();
        builder.RegisterType<ConfigPatcher>().As<IConfigPatcher>();
        builder.RegisterType<NginxHelper>().As<INginxHelper>();
        builder.RegisterType<CertificateGenerator>().As<ICertificateGenerator>();
        builder.RegisterType<CreateFqdnOnErp>().AsSelf();
        builder.RegisterType<PhoneSystemConnector>().AsSelf();
        builder.RegisterType<IpUpdater.IniFilesUpater>().As<IpUpdater.IIniFilesUpdater>();
        builder.RegisterType<DBConnection>().As<IDBConnection>();
        builder.RegisterType<PbxUpdate>().AsSelf();

        builder.RegisterType<Restorer>().As<IRestorer>();
        builder.RegisterType<CloudDbManagerPlatformSpecific>().As<IPlatformSpecific>();
        builder.RegisterType<PortHelper>().AsSelf();

        //register setupsettings constructor as Setup sarts
        builder.RegisterType<SettingsConstructor>().AsSelf();
        builder.RegisterType<InitialPbxSetup>().AsSelf();
        builder.RegisterType<SecureSipConfigurationUpdater>().AsSelf();
        builder.RegisterType<Setup>().AsSelf();
    }
}
