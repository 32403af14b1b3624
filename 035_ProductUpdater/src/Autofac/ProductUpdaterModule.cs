/*
 * Registers the update machinery in an Autofac container: update sources, the items they create,
 * their filters, and the schedule, mail, hotfix and definition services around them. Load calls
 * RegisterCategories first, then adds the shared services. Most sources are the same generic
 * UpdateSource<Items.Update> registered several times with different directory and filename
 * arguments, all exposed as IUpdateSource, so resolving IEnumerable<IUpdateSource> yields one of
 * each. Filters are keyed by FilterType and attached to sources when they are activated. Only
 * registrations marked SingleInstance are shared; all others are built anew on each resolve.
 */
using Autofac;
using Autofac.Features.AttributeFilters;
using ProductUpdater.Categories;
using System.Runtime.InteropServices;

namespace ProductUpdater.Autofac;
public class ProductUpdaterModule : Module
{
    /// <summary>
    /// Order matters where several components share a service: resolving a single IUpdateSource
    /// returns the last one registered, while an enumeration returns all of them in registration
    /// order.
    /// </summary>
    private static void RegisterCategories(ContainerBuilder builder)
    {
        // One item-list reader delegate is shared by every generic source. It is passed as the
        // readListOfItems constructor argument, and like directory and filename it is matched by
        // parameter name.
        var readItemList = (System.Xml.Linq.XDocument x) => Categories.UpdateSource<Items.Update>.DefaultItemListReader(x);

        // Gateway
        builder.RegisterType<Items.Update>().AsSelf();
        // The gateway source has no OnActivating hook, so its Filter keeps whatever value the
        // constructor leaves.
        builder.RegisterType<UpdateSource<Items.Update>>().As<IUpdateSource>()
            .WithParameter("directory", "gateway")
            .WithParameter("filename", "gatewaytemplate.xml")
            .WithParameter("readListOfItems", readItemList);

        // Fxs
        builder.RegisterType<UpdateSource<Items.Update>>().As<IUpdateSource>()
            .OnActivating(x => x.Instance.Filter = x.Context.ResolveKeyed<ProductUpdater.Utilities.IUpdatesFilter>(ProductUpdater.Utilities.FilterType.Fxs))
            .WithParameter("directory", "fxs")
            .WithParameter("filename", "gatewaytemplate.xml")
            .WithParameter("readListOfItems", readItemList);

        // Filters are keyed by FilterType, and the OnActivating hooks resolve them by key once the
        // source is built. As a result, the Fxs source reads the same gatewaytemplate.xml as the
        // gateway source, but only Fxs gets a filter.
        builder.RegisterType<ProductUpdater.Utilities.FxsFilter>().Keyed<ProductUpdater.Utilities.IUpdatesFilter>(ProductUpdater.Utilities.FilterType.Fxs);

        // Phones
        builder.RegisterType<UpdateSource<Items.Update>>().As<IUpdateSource>()
            .OnActivating(x => x.Instance.Filter = x.Context.ResolveKeyed<ProductUpdater.Utilities.IUpdatesFilter>(ProductUpdater.Utilities.FilterType.Phones))
            .WithParameter("directory", "phones")
            .WithParameter("filename", "phonestemplate.xml")
            .WithParameter("readListOfItems", readItemList);

        // With the default lifetime, each activation of the phones source resolves its own
        // PhonesFilter instance.
        builder.RegisterType<ProductUpdater.Utilities.PhonesFilter>().Keyed<ProductUpdater.Utilities.IUpdatesFilter>(ProductUpdater.Utilities.FilterType.Phones);

        // Hotfix
        builder.RegisterType<Categories.HotfixUpdateSource>().As<IUpdateSource>();
        builder.RegisterType<ProductUpdater.Items.HotfixUpdate>().AsSelf();
        builder.RegisterType<ProductUpdater.Services.HotfixPipeline>().AsSelf().SingleInstance();

        // Provider
        builder.RegisterType<UpdateSource<Items.Update>>().As<IUpdateSource>()
            .OnActivating(x => x.Instance.Filter = x.Context.ResolveKeyed<ProductUpdater.Utilities.IUpdatesFilter>(ProductUpdater.Utilities.FilterType.Providers))
            .WithParameter("directory", "provider")
            .WithParameter("filename", "providertemplate.xml")
            .WithParameter("readListOfItems", readItemList);
        builder.RegisterType<ProductUpdater.Utilities.VoipProvidersFilter>().Keyed<ProductUpdater.Utilities.IUpdatesFilter>(ProductUpdater.Utilities.FilterType.Providers);

        // Messaging
        builder.RegisterType<UpdateSource<Items.Update>>().As<IUpdateSource>()
            .OnActivating(x => x.Instance.Filter = x.Context.ResolveKeyed<ProductUpdater.Utilities.IUpdatesFilter>(ProductUpdater.Utilities.FilterType.Providers))
            .WithParameter("directory", "messaging")
            .WithParameter("filename", "messagingtemplate.xml")
            .WithParameter("readListOfItems", readItemList);

        // This registration is also exposed as IOnStartupUpdater, so startup callers and the
        // IUpdateSource enumeration both use it. No lifetime is set, so each resolve still builds
        // a separate instance.
        builder.RegisterType<UpdateSource<Items.TlsCertificatesUpdate>>().As<IUpdateSource>().As<IOnStartupUpdater>()
            .WithParameter("directory", "tlscert")
            .WithParameter("filename", "certificates.xml")
            .WithParameter("readListOfItems", readItemList);
        builder.RegisterType<Items.TlsCertificatesUpdate>().AsSelf();

        builder.RegisterType<ProductUpdater.Services.VersionTypeService>().As<ProductUpdater.Services.IVersionTypeService>();

        builder.RegisterType<Categories.PhoneSystemUpdateSource>().AsSelf().As<IUpdateSource>();
        // The PhoneSystemUpdate implementation is chosen when the container is built, based on the
        // running OS. On any other platform, such as macOS, nothing is registered as
        // PhoneSystemUpdate and resolving it fails.
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
        {
            builder.RegisterType<ProductUpdater.Items.LinuxUpdate>().AsSelf().As<ProductUpdater.Items.PhoneSystemUpdate>();
        }
        else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        {
            builder.RegisterType<ProductUpdater.Items.WindowsUpdate>().AsSelf().As<ProductUpdater.Items.PhoneSystemUpdate>();
        }

        // CRM
        builder.RegisterType<Categories.CrmUpdateSource>().As<IUpdateSource>().As<ICrmUpdateSource>();
        builder.RegisterType<ProductUpdater.Items.CrmUpdate>().AsSelf();

        // Prompt Set
        builder.RegisterType<Categories.PromptSetUpdateSource>().As<IUpdateSource>().As<IPromptSetUpdateSource>();
        builder.RegisterType<ProductUpdater.Items.PromptSetUpdate>().AsSelf();

        // Integrations
        builder.RegisterType<Categories.IntegrationUpdateSource>().As<IIntegrationUpdateSource>();
        // IntegrationUpdateSource, registered above, is exposed only as IIntegrationUpdateSource,
        // so it is absent from IEnumerable<IUpdateSource>.
        builder.RegisterType<ProductUpdater.Items.IntegrationUpdate>().AsSelf();

        // Hardware firmwares
        builder.RegisterType<Categories.FirmwareUpdateSource>().As<IUpdateSource>().WithAttributeFiltering();
        // WithAttributeFiltering on the firmware source makes Autofac honour KeyFilter attributes
        // on its constructor parameters. That is how a keyed service, such as the Firmwares filter
        // below, can reach it.
        builder.RegisterType<ProductUpdater.Items.FirmwareUpdate>().AsSelf();

        builder.RegisterType<ProductUpdater.Utilities.FirmwareFilter>().Keyed<ProductUpdater.Utilities.IUpdatesFilter>(ProductUpdater.Utilities.FilterType.Firmwares);

        builder.RegisterType<ProductUpdater.Items.DebianOSUpdate>().As<IUpdateSource>().As<ProductUpdater.Items.IDebianOSUpdate>();

        // OnActivating runs after construction, so these Name, Description, Filename and Category
        // values overwrite whatever the constructor set, on every new instance.
        builder
            .RegisterType<ProductUpdater.Items.CTIUpdate>()
                .As<IUpdateSource>()
                .OnActivating(a =>
                {
                    var x = a.Instance;
                    x.Name = "CTI";
                    x.Description = "IP Phones";
                    x.Filename = "cti_template.xml";
                    x.Category = "cti";
                });

        // This follows the same pattern as CTI, but Description is not assigned, so it keeps its
        // constructed value.
        builder
            .RegisterType<Items.WebclientUpdate>()
                .As<IUpdateSource>()
                .OnActivating(a =>
                {
                    var x = a.Instance;
                    x.Name = "Webclient";
                    x.Filename = "BRIVOLIAWebclient.xml";
                    x.Category = "clients";
                });

        // SBC
        builder.RegisterType<ProductUpdater.Services.SbcUpdateService>().As<ProductUpdater.Services.ISbcUpdateService>().SingleInstance();
    }

    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        RegisterCategories(builder);

        // There is one UpdateHandler per lifetime scope: components resolved in the same scope
        // share it, and a new scope gets a new one.
        builder.RegisterType<ProductUpdater.Services.UpdateHandler>().As<ProductUpdater.Services.IUpdateHandler>().InstancePerLifetimeScope();

        builder.RegisterType<ProductUpdater.Services.DebianUpgradeService>().AsSelf().AsImplementedInterfaces();
        builder.RegisterType<ProductUpdater.Schedule.ScheduledUpdateExecutor>().AsSelf();

        builder.RegisterType<ProductUpdater.Utilities.TeamsCertificateUpdater>().As<ProductUpdater.Utilities.ITeamsCertificateUpdater>().SingleInstance();
        builder.RegisterType<ProductUpdater.Utilities.SystemAccessor>().As<ProductUpdater.Utilities.ISystemAccessor>().SingleInstance();

        builder.RegisterType<ProductUpdater.Schedule.UpdateScheduleRepository>().As<ProductUpdater.Schedule.IUpdateScheduleRepository>().SingleInstance();
        builder.RegisterType<ProductUpdater.Services.DefaultUpdateDefinitionProvider>().AsSelf().SingleInstance();

        // DefaultUpdateDefinitionProvider is registered only as its own type, so consumers of
        // IUpdateDefinitionProvider receive this cached provider.
        builder.RegisterType<ProductUpdater.Services.CachedUpdateDefinitionProvider>().As<ProductUpdater.Services.IUpdateDefinitionProvider>().SingleInstance();
        builder.RegisterType<ProductUpdater.Services.CachedExceptionDefinitionProvider>().AsSelf().SingleInstance();

        builder.RegisterType<ProductUpdater.Services.UpdateService>().As<ProductUpdater.Services.IUpdateService>().SingleInstance();

        builder.RegisterType<ProductUpdater.Services.DebianUpgradeMailSender>().AsSelf().SingleInstance();

        builder.RegisterType<ProductUpdater.Services.UpdateMailSender>().AsSelf().SingleInstance();

        builder.RegisterType<ProductUpdater.Services.MailSender>().As<ProductUpdater.Services.IMailSender>().SingleInstance();

        // AsImplementedInterfaces exposes the finalizer under every interface it implements, all
        // backed by the one shared instance.
        builder.RegisterType<ProductUpdater.Items.HotfixUpdateFinalizer>().AsSelf().AsImplementedInterfaces().SingleInstance();

        builder.RegisterType<GenericUtilsNet.RuntimeInformationService>().AsSelf().AsImplementedInterfaces().SingleInstance();
    }
}
