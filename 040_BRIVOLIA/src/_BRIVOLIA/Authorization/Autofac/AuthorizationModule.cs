/*
 * Registers the authorization services. Services that keep state between requests (one-time
 * secrets, the allow-list, the reset-mail limiter, the short-id lookup, the token service) are
 * single instances; those over per-request services (login, regeneration, the key store over the
 * pooled signing-keys context and the signing service) live per lifetime scope.
 */
using _BRIVOLIA.Authorization.JwtKeyStorage;
using Autofac;
using NetDevPack.Security.Jwt.Core;
using NetDevPack.Security.Jwt.Core.Interfaces;
using NetDevPack.Security.Jwt.Store.EntityFrameworkCore;

namespace _BRIVOLIA.Authorization.Autofac;

public class AuthorizationModule : global::Autofac.Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        builder.RegisterType<JwtTokenService>().As<IJwtTokenService>().SingleInstance();
        builder.RegisterType<ClaimsService>().As<IClaimsService>().SingleInstance();
        builder.RegisterType<WhitelistService>().As<IWhitelistService>().SingleInstance();
        builder.RegisterType<ResetEmailService>().As<IResetEmailService>().SingleInstance();
        builder.RegisterType<OneTimeProvisionService>().As<IOneTimeProvisionService>().SingleInstance();
        builder.RegisterType<SharedProvisionService>().As<ISharedProvisionService>().SingleInstance();
        builder.RegisterType<ProvisionService>().As<IProvisionService>().SingleInstance();
        builder.RegisterType<LoginService>().As<ILoginService>().InstancePerLifetimeScope();
        builder.RegisterType<RegenerateExtensionService>().As<IRegenerateExtensionService>().InstancePerLifetimeScope();
        builder.RegisterType<JwtService>().As<IJwtService>().InstancePerLifetimeScope();
        builder.RegisterType<DatabaseJsonWebKeyStore<JwtSigningKeysContext>>().As<IJsonWebKeyStore>().InstancePerLifetimeScope();
    }
}
