/*
 * Autofac module that registers the extension services against their interfaces, each as
 * SingleInstance. Every resolve of, for example, ICallCostService therefore returns the same
 * CallCostService for the container's lifetime. The IPhoneSystem that CallCostService takes in its
 * constructor is not registered here.
 */
using Autofac;
using ExtensionUtils.CallCosts;
using _BRIVOLIA.ExtensionUtils.ExternalLinks;

namespace ExtensionUtils.Autofac
{
    public class ExtensionUtilsModule : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			base.Load(builder);

			builder.RegisterType<UserGroupRolesService>().As<IUserGroupRolesService>().SingleInstance();
			builder.RegisterType<NpgsqlDbOperation>().As<IDbOperationAsync>().SingleInstance();
			builder.RegisterType<BlackListMonitor>().As<IBlackListMonitor>().SingleInstance();

			builder.RegisterType<BlackListManager>().As<IBlackListManager>().SingleInstance();

			builder.RegisterType<SystemInformation>().As<ISystemInformation>().SingleInstance();

			builder.RegisterType<Passwords.ResetPasswordLinkService>().As<Passwords.IResetPasswordLinkService>().SingleInstance();

			builder.RegisterType<LastLoginService>().As<ILastLoginService>().SingleInstance();

			builder.RegisterType<UserImageService>().As<IUserImageService>().SingleInstance();

			builder.RegisterType<CallCostService>()
				.As<ICallCostService>().SingleInstance();

			builder.RegisterType<InterfaceList>().As<IInterfaceList>().SingleInstance();

			builder.RegisterType<RecordingExternalLinkService>().As<IRecordingExternalLinkService>().SingleInstance();
		}
	}
}
