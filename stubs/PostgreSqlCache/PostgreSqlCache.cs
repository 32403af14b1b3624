/*
 * Stand-in for the PostgreSQL distributed cache library (not served on NuGet): its options and the
 * service registration that 067 calls (AddDistributedPostgreSqlCache with the service provider), handing
 * the cache itself on to the served Microsoft.Extensions.Caching.Postgres (PostgresCache) over the same
 * data source, schema, table and sliding expiration.
 */
using Community.Microsoft.Extensions.Caching.PostgreSql;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Postgres;
using Microsoft.Extensions.Options;
using Npgsql;

namespace Community.Microsoft.Extensions.Caching.PostgreSql
{
    public class PostgreSqlCacheOptions
    {
        public NpgsqlDataSource DataSource { get; set; }
        public string ConnectionString { get; set; }
        public string SchemaName { get; set; }
        public string TableName { get; set; }
        /// <summary>Whether the cache makes its table; off, the table must exist.</summary>
        public bool CreateInfrastructure { get; set; } = true;
        public TimeSpan DefaultSlidingExpiration { get; set; } = TimeSpan.FromMinutes(20);
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class PostgreSqlCachingServicesExtensions
    {
        /// <summary>The distributed cache in a PostgreSQL table, set up when it is first resolved.</summary>
        public static IServiceCollection AddDistributedPostgreSqlCache(this IServiceCollection services,
            Action<IServiceProvider, PostgreSqlCacheOptions> setupAction)
        {
            services.AddSingleton<IDistributedCache>(provider =>
            {
                var setup = new PostgreSqlCacheOptions();
                setupAction(provider, setup);
                return new PostgresCache(Options.Options.Create(new PostgresCacheOptions
                {
                    DataSource = setup.DataSource,
                    ConnectionString = setup.ConnectionString,
                    SchemaName = setup.SchemaName,
                    TableName = setup.TableName,
                    CreateIfNotExists = setup.CreateInfrastructure,
                    DefaultSlidingExpiration = setup.DefaultSlidingExpiration,
                }));
            });
            return services;
        }
    }
}
