/*
 * Registers the Workspace integration's services and Google API clients with Autofac. The calendar
 * sync service and request producer are single shared instances. The user sync job gets one
 * instance per lifetime scope. The People and Calendar clients are built per user: the user id is
 * passed to CreateWithUser, so each call acts as that user. The Directory client uses the
 * credential without picking a user. All three clients share the application name and HTTP client
 * factory. They are externally owned, so whoever resolves a client must dispose it.
 */
using Autofac;
using GenericUtilsNet;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Calendar.v3;
using Google.Apis.PeopleService.v1;
using Integration.Google.Workspace.CalendarEvents;
using Integration.Google.Workspace.DirectorySync;
using Integration.Google.Workspace.UserSync;

namespace Integration.Google.Workspace.Autofac;

/// <summary>
/// An IoC configuration module.
/// </summary>
public class GoogleWorkspaceIntegrationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        // Components that depend on TaskScheduler receive the default scheduler.
        builder.RegisterInstance(TaskScheduler.Default).SingleInstance();

        builder.RegisterType<SyncUserPhoto>().AsSelf();
        builder.RegisterType<GoogleUserSynchronizer>().As<IGoogleUserSynchronizer>();
        builder.RegisterType<GoogleDirectoryService>().As<IGoogleDirectoryService>();
        // reCAPTCHA keeps a single instance, so enabling or disabling it affects every consumer.
        builder.RegisterType<RecaptchaService>().As<IRecaptchaService>().SingleInstance();
        builder.RegisterType<PeopleService>().As<IPeopleService>();
        builder.RegisterType<GoogleSubscriptionManager>().As<IGoogleSubscriptionManager>().SingleInstance();
        builder.RegisterType<GoogleNotificationProcessor>().As<IGoogleNotificationProcessor>().SingleInstance();
        builder.RegisterType<GoogleUserSyncJob>().AsSelf().InstancePerLifetimeScope();

        // The job and the notification consumer both resolve this one shared sync service.
        builder.RegisterType<GoogleCalendarSyncService>().As<IGoogleCalendarSyncService>().SingleInstance();
        builder.RegisterType<GoogleCalendarSyncRequestProducer>().As<IGoogleCalendarSyncRequestProducer>().SingleInstance();

        builder.Register<string, global::Google.Apis.Http.IHttpClientFactory, IGoogleCredentialsManager, PeopleServiceService>((userId, factory, credentialManager) =>
        {
            var initializer = new global::Google.Apis.Services.BaseClientService.Initializer
            {
                ApplicationName = StaticVersion.UserAgent,
                HttpClientFactory = factory,
                HttpClientInitializer = credentialManager.GetCredential(PeopleServiceService.Scope.UserPhonenumbersRead, PeopleServiceService.Scope.Contacts, PeopleServiceService.Scope.UserOrganizationRead).CreateWithUser(userId)
            };
            return new PeopleServiceService(initializer);
        }).ExternallyOwned();
        builder.Register<global::Google.Apis.Http.IHttpClientFactory, IGoogleCredentialsManager, DirectoryService>((factory, credentialManager) =>
        {
            var initializer = new global::Google.Apis.Services.BaseClientService.Initializer
            {
                ApplicationName = StaticVersion.UserAgent,
                HttpClientFactory = factory,
                HttpClientInitializer = credentialManager.GetCredential(DirectoryService.Scope.AdminDirectoryUserReadonly)
            };
            return new DirectoryService(initializer);
        }).ExternallyOwned();

        builder.Register<string, global::Google.Apis.Http.IHttpClientFactory, IGoogleCredentialsManager, CalendarService>((userId, factory, credentialManager) =>
        {
            var initializer = new global::Google.Apis.Services.BaseClientService.Initializer()
            {
                ApplicationName = StaticVersion.UserAgent,
                HttpClientFactory = factory,
                HttpClientInitializer = credentialManager.GetCredential(CalendarService.Scope.CalendarReadonly).CreateWithUser(userId)
            };
            return new CalendarService(initializer);
        }).ExternallyOwned();
    }
}
