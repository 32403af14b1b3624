/*
 * Registers the backup settings validator as transient, so every resolution creates a new
 * validator.
 */
using Microsoft.Extensions.DependencyInjection;

namespace PostInstall.Services.BackupSettingsValidation;

public static class ServiceExtensions
{
    public static IServiceCollection AddBackupSettingsValidator(this IServiceCollection services)
    {
        services.AddTransient<IBackupSettingsValidator, BackupSettingsValidator>();
        return services;
    }
}
