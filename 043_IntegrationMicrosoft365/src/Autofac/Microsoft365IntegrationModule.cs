/*
 * Autofac registrations for the calendar-sync services. Components that hold shared state, such as
 * the events storage, the notification processor, the secret manager, the extension index and the
 * producer, are single instances. The Quartz jobs are resolved once per lifetime scope. Other
 * services get a new instance for each dependency.
 */
using Autofac;

using Integration.Microsoft365.Events.Interproc;
using Integration.Microsoft365.Extensions;
using Integration.Microsoft365.Notifications;
using Integration.Microsoft365.Startup;
using Integration.Microsoft365.Synchronization;
using Integration.Microsoft365.Events;


namespace Integration.Microsoft365.Autofac;

public class Microsoft365IntegrationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        // The default thread-pool scheduler is given to Microsoft365EventsStorage, which runs its
        // dataflow blocks on it.
        builder.RegisterInstance(TaskScheduler.Default)
            .SingleInstance();

        builder.RegisterType<UserSync>()
            .As<IUserSync>();

        builder.RegisterType<ExtensionIndexService>()
            .As<IExtensionIndexService>().SingleInstance();

        builder.RegisterType<Microsoft365DirectoryReader>()
            .As<IMicrosoft365DirectoryReader>();

        builder.RegisterType<Microsoft365SubscriptionManager>()
            .As<IMicrosoft365SubscriptionManager>();

        builder.RegisterType<Microsoft365NotificationProcessor>()
            .As<IMicrosoft365NotificationProcessor>()
            .SingleInstance();

        // Must stay a single instance: per-user blocks and the ten-slot semaphore only serialise
        // and limit work within one instance.
        builder.RegisterType<Microsoft365EventsStorage>()
            .As<IMicrosoft365EventsStorage>()
            .SingleInstance();

        builder.RegisterType<Microsoft365SubscriptionSecretManager>()
            .As<IMicrosoft365SubscriptionSecretManager>()
            .SingleInstance();

        builder.RegisterType<TenantSyncJob>()
               .AsSelf()
               .InstancePerLifetimeScope();

        builder.RegisterType<Microsoft365SyncJob>()
            .AsSelf()
            .InstancePerLifetimeScope();

        builder.RegisterType<EventSyncProducer>()
            .As<IEventSyncProducer>()
            .SingleInstance();

        // Resolved per scope with its dependencies, including the single shared
        // IExtensionIndexService.
        builder.RegisterType<Microsoft365ChangeProfileJob>()
            .AsSelf()
            .InstancePerLifetimeScope();
    }
}
