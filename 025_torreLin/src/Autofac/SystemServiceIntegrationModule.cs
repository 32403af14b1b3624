/*
 * Registers the service's components with Autofac. Most are single instances shared by every
 * consumer. DelayedTask has no lifetime set, so each resolve gets a new task, and
 * SendReportEmailsJob gets one instance per lifetime scope. One ObjModelManager object serves both
 * IObjectModelManager and ITranscriptionDataProvider, so subscribers and readers see the same
 * state.
 */
using _torreLin.ERP;
using _torreLin.ObjectModelManager;
using _torreLin.RED;
using _torreLin.Recordings;
using _torreLin.ScheduledReports;
using _torreLin.TaskScheduler;
using _torreLin.VoicemailBoxes;
using Autofac;
using IpUpdater;
using QuareZa;
using RenleLia;

namespace _torreLin.Autofac;

public class SystemServiceIntegrationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        builder.RegisterType<IniFilesUpater>().As<IIniFilesUpdater>().AsSelf();
        builder.RegisterType<EnforceQuotaService>().AsSelf().SingleInstance();
        builder.RegisterType<EntityFuncs>().AsSelf().SingleInstance();
        builder.RegisterType<TimerTaskScheduler>().As<ITaskScheduler>().SingleInstance();
        builder.RegisterType<BlacklistNotifier>().AsSelf().SingleInstance();
        builder.RegisterType<DelayedTask>().As<IDelayedTask>();
        builder.RegisterType<PhoneSystemIni>().As<IPhoneSystemIni>().SingleInstance();
        builder.RegisterType<LocalTimeWatcher>().AsSelf().SingleInstance();
        builder.RegisterType<ObjModelManager>().As<IObjectModelManager>().As<ITranscriptionDataProvider>().SingleInstance();
        // With ExternallyOwned, the container never disposes BoxesMonitor instances, so whatever
        // resolves an IBoxesMonitor must dispose it itself.
        builder.RegisterType<BoxesMonitor>().As<IBoxesMonitor>().ExternallyOwned();
        builder.RegisterType<BoxesMonitorFlow>().AsSelf().SingleInstance();
        builder.RegisterType<ErpStatistics>().AsSelf().SingleInstance();
        builder.RegisterType<LicenseService>().AsSelf().As<ILicenseService>().SingleInstance();
        builder.RegisterType<SendReportEmailsJob>().AsSelf().InstancePerLifetimeScope();
    }
}
