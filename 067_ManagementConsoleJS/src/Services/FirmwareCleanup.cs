/*
 * Quartz job that, when the firmware auto-cleanup parameter is on, prunes the firmware list and
 * then the firmware files, logging the start and the finish; otherwise it only logs that cleanup
 * is disabled. All work runs synchronously, so it returns an already completed task.
 */
using _BRIVOLIA.Firmwares;
using ExtensionUtils;
using GenericUtilsNet;
using Quartz;
using SOLLAVEX.Configuration;

namespace ManagementConsoleJS.Services
{
    internal class FirmwareCleanup( IFirmwareCleanupService cleanupService, IPhoneSystem phoneSystem, ILogger<FirmwareCleanup> logger ) : IJob
    {
        public Task Execute( IJobExecutionContext context )
        {
            if (phoneSystem.GetParameter(ParameterDefinitions.FirmwareAutoCleanup))
            {
                logger.LogInformation("Starting auto cleanup");
                cleanupService.CleanupFirmwareList();
                cleanupService.CleanupFirmwareFiles();
                logger.LogInformation("Finished");
            }
            else
                logger.LogInformation("Auto cleanup is disabled");
            return Task.CompletedTask;
        }
    }
}
