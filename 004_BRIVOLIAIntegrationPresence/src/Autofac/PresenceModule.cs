/*
 * Registers the presence integration with an Autofac container: three shared services exposed
 * through their interfaces, and three background workers as hosted services. Every registration is
 * SingleInstance, so each interface's Updated event and state live in one object shared by all
 * consumers.
 */
using Autofac;
using Microsoft.Extensions.Hosting;
using _BRIVOLIA.Integration.Presence;


namespace _BRIVOLIA.Integration.Presence.Autofac
{
    public class PresenceModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<RichNotificationsService>()
                .As<IRichNotificationsService>()
                .SingleInstance();

            builder.RegisterType<PresenceUsersLookup>()
                .As<IPresenceUsersLookup>()
                .SingleInstance();

            builder.RegisterType<Microsoft365Presence>()
                .As<IMicrosoft365Presence>()
                .SingleInstance();

            // All three workers share the IHostedService contract, so they must be resolved as a
            // collection; resolving a single IHostedService returns only the last one registered.
            builder.RegisterType<UserProfileService>()
                .As<IHostedService>()
                .SingleInstance();

            builder.RegisterType<Microsoft365PresenceService>()
                .As<IHostedService>()
                .SingleInstance();

            builder.RegisterType<BusyInACallService>()
                .As<IHostedService>()
                .SingleInstance();
        }
    }
}
