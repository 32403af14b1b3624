/*
 * Registers the trunk-provisioning services.
 */
using Autofac;
using _BRIVOLIA.Integration.Trunks.Twilio;

namespace _BRIVOLIA.Integration.Trunks.Autofac;

public class TrunksIntegrationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // A new TwilioTrunkService is created for each resolution, and it is registered only under
        // ITwilioTrunkService.
        builder.RegisterType<TwilioTrunkService>().As<ITwilioTrunkService>().InstancePerDependency();
    }
}
