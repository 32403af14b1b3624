/*
 * Quartz job that deletes each auto-detected device whose detection time, converted to UTC, is
 * more than a day old. For example, a device detected 25 hours ago is removed and one detected 23
 * hours ago is kept. Each match is deleted on its own as it is found, after a debug line giving
 * its MAC.
 */
using Microsoft.Extensions.Logging;

using Quartz;
using Quartz.Util;

using System.Threading.Tasks;

using SOLLAVEX.Configuration;

namespace _torreLin
{
    internal class RemoveOldPnpsJob(IPhoneSystem phoneSystem, ILogger<RemoveOldPnpsJob> logger) : IJob
    {
        private IPhoneSystem phoneSystem = phoneSystem;
        private ILogger<RemoveOldPnpsJob> logger = logger;

        public Task Execute(IJobExecutionContext context)
        {
            logger.LogInformation("Removing all PNP requests older than 1 day");
            using (var dd = phoneSystem.GetDetectedDevices().GetDisposer())
            {
                foreach (var device in dd.Where(x => x.DetectedAt.ToUniversalTime() < DateTime.UtcNow.AddDays(-1)))
                {
                    LoggerNet.Log.Debug("PNP from MAC {0} will be deleted", device.MAC);
                    device.Delete();
                }
            }

            return Task.CompletedTask;
        }
    }
}
