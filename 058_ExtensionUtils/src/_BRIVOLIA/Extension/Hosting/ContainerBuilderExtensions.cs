/*
 * Registrations that come from the registered ApplicationConfiguration: the phone system
 * connection and the PostgreSQL data source, one instance each.
 */
using Autofac;
using ExtensionUtils;
using Npgsql;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.Extension.Hosting;

public static class ContainerBuilderExtensions
{
    public static ContainerBuilder AddPhoneSystem(this ContainerBuilder builder)
    {
        builder.Register(c => c.Resolve<ApplicationConfiguration>().PhoneSystemRoot).As<IPhoneSystem>().SingleInstance();
        return builder;
    }

    public static ContainerBuilder RegisterNpgsqlDataSource(this ContainerBuilder builder)
    {
        builder.Register(c => NpgsqlDataSource.Create(c.Resolve<ApplicationConfiguration>().DBConnectionString)).AsSelf().SingleInstance();
        return builder;
    }
}
