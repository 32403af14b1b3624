/*
 * Registers the gateway's services with Autofac. GatewayClient, MainService under each interface
 * it implements, and the provider factory are each single shared instances. Every provider type is
 * registered as ISmsProviderService with the default lifetime, so each resolve creates a new
 * instance; resolving a collection yields all of them.
 */
using System.Net.Http;
using Autofac;
using _BRIVOLIA.GatewayService.Server.MyPhoneClient;
using _BRIVOLIA.GatewayService.Server.SmsProviders;

namespace _BRIVOLIA.GatewayService.Server.Autofac
{
    public class GatewayModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<GatewayClient>().AsSelf().SingleInstance();
            builder.RegisterType<MainService>().AsImplementedInterfaces().SingleInstance();

            builder.RegisterType<SmsProviderFactory>().As<ISmsProviderFactory>().SingleInstance();
            builder.RegisterType<VoxtelesysProvider>().As<ISmsProviderService>();
            builder.RegisterType<BandwidthProvider>().As<ISmsProviderService>();
            builder.RegisterType<WavixProvider>().As<ISmsProviderService>();
            builder.RegisterType<WhatsappProvider>().As<ISmsProviderService>();
            // TelnyxProvider is registered twice, with "telnyx" here and "generic" below as its
            // string constructor argument, which gives two separate services.
            builder.RegisterType<TelnyxProvider>().As<ISmsProviderService>().WithParameter(new TypedParameter(typeof(string), "telnyx"));
            builder.RegisterType<TwilioProvider>().As<ISmsProviderService>();
            builder.RegisterType<FlowrouteProvider>().As<ISmsProviderService>();
            builder.RegisterType<TelnyxProvider>().As<ISmsProviderService>().WithParameter(new TypedParameter(typeof(string), "generic"));
            builder.RegisterType<SkyetelProvider>().As<ISmsProviderService>();
            builder.RegisterType<FacebookProvider>().As<ISmsProviderService>();
        }
    }
}
