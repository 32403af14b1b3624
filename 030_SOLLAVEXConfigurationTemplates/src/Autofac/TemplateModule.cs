/*
 * Registers the template services with Autofac, each as one shared instance per container.
 * VoipProviders and the other caches are therefore built once and keep their folder subscriptions
 * for the container's lifetime.
 */
using Autofac;

namespace SOLLAVEX.Configuration.Templates.Autofac
{
    public class TemplateModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // PhoneSystem.Root is used only when nothing else has registered IPhoneSystem, so a
            // host can supply its own.
            builder.Register(x => PhoneSystem.Root).IfNotRegistered(typeof(IPhoneSystem)).As<IPhoneSystem>()
                .SingleInstance();
            builder.RegisterType<RpsService>().As<IRpsService>().SingleInstance();
            builder.RegisterType<ProvisioningWriter>().As<IProvisioningWriter>().SingleInstance();
            builder.RegisterType<MultiaccountDeviceRepository>().As<IMultiaccountDeviceRepository>().SingleInstance();

            builder.RegisterType<GatewayParameterStore>().AsImplementedInterfaces().SingleInstance();

            builder.RegisterType<PluginManager>().As<IPluginManager>().SingleInstance();

            builder.RegisterType<TemplateFolders>().As<ITemplateFolders>().SingleInstance();
            builder.RegisterType<PhoneTemplates>().As<IPhoneTemplates>().SingleInstance();
            builder.RegisterType<VoipProviders>().As<IVoipProviders>().SingleInstance();
            builder.RegisterType<FxsTemplates>().As<IFxsTemplates>().SingleInstance();
            builder.RegisterType<GatewayTemplates>().As<IGatewayTemplates>().SingleInstance();
            builder.RegisterType<MessagingTemplates>().As<IMessagingTemplates>().SingleInstance();
            // One registration serves two services, so resolving the class or the interface gives
            // the same instance.
            builder.RegisterType<TemplatesFactory>().As<TemplatesFactory>().As<ITemplatesFactory>().SingleInstance();
        }
    }
}
