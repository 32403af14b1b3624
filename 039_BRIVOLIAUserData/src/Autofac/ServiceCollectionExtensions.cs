/*
 * Registers RefreshTokenDataContext as a pooled EF Core context for PostgreSQL through Npgsql,
 * with no connection string passed at this call.
 */
namespace _BRIVOLIA.UserData.Autofac;

using global::_BRIVOLIA.UserData.TokenStorage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

public static class ServiceCollectionExtensions
{
    public static void AddUserData(this IServiceCollection services)
    {
        services.AddDbContextPool<RefreshTokenDataContext>((provider, optionsBuilder) => { optionsBuilder.UseNpgsql(); });
    }
}
