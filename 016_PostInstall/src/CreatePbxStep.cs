/*
 * Stages reported while creating the phone system. They run from config files and databases,
 * through services, trunk, extensions and rules, to nginx, firewall and shortcut updates, and end
 * with Completed.
 */
namespace PostInstall;

public enum CreatePbxStep
{
    Initial = 0,
    CreatingConfigFiles,
    StartingDatabaseService,
    CreatingDatabase,
    UpdatingConfigFiles,
    CreatingInstanceConfiguration,
    CreatingCustomerDatabase,
    BindingInstanceToUser,
    StartingMediaService,
    RestoringBackup,
    ProcessingDatabaseMaintenance,
    StartingServices,
    StartingEventNotificationManager,
    CreatingSipTrunk,
    CreatingExtensions,
    CreatingOutboundRules,
    ConfiguringPbx,
    UpdatingNginxConfiguration,
    FirewallSetup,
    UpdatingManagementConsoleShortcut,
    Completed
}
