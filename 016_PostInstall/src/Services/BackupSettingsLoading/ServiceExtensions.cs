/*
 * Registers BackupSettingsLoader as the single shared IBackupSettingsLoader instance for the
 * application's service container.
 */
using Microsoft.Extensions.DependencyInjection;

namespace PostInstall.Services.BackupSettingsLoading
{
    public static class ServiceExtensions
    {
        public static IServiceCollection AddBackupSettingsLoader(this IServiceCollection services)
        {
            services.AddSingleton<IBackupSettingsLoader, BackupSettingsLoader>();
            return services;
        }
    }
}
