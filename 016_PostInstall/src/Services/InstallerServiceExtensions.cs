/*
 * The installer's services that its Autofac module leaves to the service collection (port, DNS
 * name, licence and reseller look-ups, backup loading and checks, passwords, configuration server
 * settings, database connections), as the web tool and the console start register them.
 */
using Microsoft.Extensions.DependencyInjection;
using PostInstall.Services.BackupSettingsLoading;
using PostInstall.Services.BackupSettingsValidation;
using PostInstall.Services.ConfigurationServerSettings;
using PostInstall.Services.DnsNamesChecking;
using PostInstall.Services.FqdnLicenseProviding;
using PostInstall.Services.PasswordGeneration;
using PostInstall.Services.PortFreeChecking;
using PostInstall.Services.ResellerName;

namespace PostInstall.Services;

public static class InstallerServiceExtensions
{
    public static IServiceCollection AddInstallerServices(this IServiceCollection services) => services
        .AddPortFreeChecker()
        .AddDnsNamesChecker()
        .AddFqdnLicenseProvider()
        .AddResellerNameProvider()
        .AddBackupSettingsLoader()
        .AddBackupSettingsValidator()
        .AddPasswordGenerationService()
        .AddConfigurationServerSettingsProvider()
        .AddSingleton<CreateDBConnection>(_ => parameters => new DBConnection(parameters));
}
