/*
 * Adds a pooled AppDbContext that uses the Npgsql provider to the Microsoft dependency injection
 * container.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using _BRIVOLIA.Reports.Services.DB;

namespace _BRIVOLIA.Reports.Autofac
{
    public static class ServiceCollectionExtensions
    {
        public static void AddReports(this IServiceCollection services)
        {
            // Up to 1024 context instances are kept in the pool and reused across requests.
            const int poolSize = 1024;
            services.AddDbContextPool<AppDbContext>(
                (provider, optionsBuilder) =>
                {
                    optionsBuilder.UseNpgsql(opt =>
                    {
                        // The command timeout is 3600 seconds, so long report queries are allowed
                        // to run for up to an hour.
                        opt.CommandTimeout(60 * 60);
                    });
                    optionsBuilder.ConfigureWarnings(wb =>
                    {
                        // Suppresses the warning Entity Framework Core logs when Skip or Take is
                        // used without OrderBy.
                        wb.Ignore(CoreEventId.RowLimitingOperationWithoutOrderByWarning);
                    });
                }, 
                poolSize);
        }
    }
}
