/*
 * Autofac module that registers the configuration model's device factories and shared services.
 * PNPDevice and SIPDevice are registered as lambdas, so each time one is resolved a new device is
 * built from arguments that Autofac supplies. Every other type is a single shared instance that
 * callers reach through its interfaces.
 */
using System.Security.Cryptography.X509Certificates;
using _BRIVOLIA.Configuration.Services.Extensions;
using _BRIVOLIA.SBC;
using Autofac;
using ConfigurationManagementModel.Phones;
using GenericUtilsNet;
using Microsoft.Extensions.Hosting;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;

namespace ConfigurationManagementModel
{
    public class ConfigurationModelModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // Autofac resolves each lambda parameter at resolve time, and the body returns a new
            // instance on every call.
            builder.Register((ICfgTemplateInfoProvider provider, DeviceInfo deviceInfo, ISbcService resolver) =>
            {
                return new PNPDevice(provider, deviceInfo, resolver);
            });

            builder.Register((IPhoneSystem phoneSystem, RegistrarRecordEx reg, DN dn, ICfgTemplateInfoProvider provider, IMultiaccountDeviceRepository multiaccountDeviceRepository, IVersionService versionService, ISbcService resolver) =>
            {
                // The constructor takes reg and dn after versionService, which is not the order
                // the lambda receives them in.
                return new SIPDevice(phoneSystem, provider, multiaccountDeviceRepository, versionService, reg, dn, resolver);
            });

            builder.RegisterType<PhoneBlackList>().AsImplementedInterfaces().SingleInstance();
            // AsImplementedInterfaces also exposes IDisposable, so the container disposes this
            // singleton's lookup when the container itself is disposed.
            builder.RegisterType<ExtensionEmailUniqueService>().AsImplementedInterfaces().SingleInstance();
            // Because it is exposed only as IHostedService, the host starts and stops it, and it
            // cannot be resolved by its concrete type.
            builder.RegisterType<HotelExtensionsGroupsSync>().As<IHostedService>().SingleInstance();
            builder.RegisterType<CfgTemplateInfoProvider>().As<ICfgTemplateInfoProvider>().SingleInstance();
            builder.RegisterType<CfgNetworkDevicesProvider>().As<ICfgNetworkDevicesProvider>().SingleInstance();

            builder.RegisterType<VersionService>().As<IVersionService>().SingleInstance();
        }
    }
}
