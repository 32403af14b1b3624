/*
 * Wires the UserData services into Autofac. The user and hotel services are single instances.
 * RefreshTokenService and ChangePasswordService live per lifetime scope.
 */
using _BRIVOLIA.UserData.TokenStorage;

namespace _BRIVOLIA.UserData.Autofac;

using global::Autofac;

/// <summary> Registers all UserData services.
/// </summary>
public class UserDataModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        // Must be shared: cache entries from every scope link to its sources, so a copy per scope
        // would not evict them.
        builder.RegisterType<UsernameTokenExpiry>().SingleInstance();
        builder.RegisterInstance(TimeProvider.System).SingleInstance();
        builder.RegisterType<UserDataService>().As<IUserDataService>().SingleInstance();
        builder.RegisterType<HotelService>().As<IHotelService>().SingleInstance();
        builder.RegisterType<RefreshTokenService>().AsImplementedInterfaces().InstancePerLifetimeScope();
        builder.RegisterType<ChangePasswordService>().AsImplementedInterfaces().InstancePerLifetimeScope();

    }
}
