/*
 * Registers the phone-system side of the CRM integration: the configuration and template stores,
 * the options storage of a configuration, the processor wrappers and their cache, the lookup
 * pipeline, and the call processing service (started as a hosted service by AddCrmIntegration, in
 * the program that runs it). The processors themselves come from the engine's module
 * (IntegrationCrmEngineModule), which the programs register beside this.
 */
using Autofac;
using Integration.Crm.Engine;
using Integration.Crm.NumberProcessors;
using Integration.Crm.Storing;

namespace Integration.Crm.Autofac;

public class CrmIntegrationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        builder.RegisterType<CrmTemplateProvider>().As<ICrmTemplateProvider>().SingleInstance();
        builder.RegisterType<CrmIntegrationRepository>().As<ICrmIntegrationRepository>().SingleInstance();

        // Func<CrmIntegrationConfiguration, IOptionsStorage> for the wrappers.
        builder.RegisterType<CrmIntegrationOptionsStorage>().As<IOptionsStorage>();

        // Autofac builds the CrmProcessorWrapperFactory delegate over this registration.
        builder.RegisterType<CrmProcessorWrapper>().As<ICrmProcessorWrapper>();
        builder.RegisterType<CrmProcessorFactory>().As<ICrmProcessorFactory>().SingleInstance();

        builder.RegisterType<CrmProcessorQueue>().SingleInstance();
        builder.RegisterType<ProcessorChainFactory>().SingleInstance();
        builder.RegisterType<CallProcessingService>().AsSelf().SingleInstance();
    }
}
