/*
 * Registers both job classes with Autofac, one instance per lifetime scope, so they can be
 * resolved with their constructor dependencies.
 */
using Autofac;
using ExtensionUtils;
using SOLLAVEX.Configuration;

namespace BackupRestoreSchedule.Autofac;

public class BackupRestoreScheduleModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		base.Load(builder);
		builder.RegisterType<BackupJob>().AsSelf().InstancePerLifetimeScope();
		builder.RegisterType<RestoreJob>().AsSelf().InstancePerLifetimeScope();
	}
}
