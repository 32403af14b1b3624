/*
 * Hosted service that listens for phone-system configuration updates and, when a storage trigger
 * parameter changes, asks Quartz to run the matching used-space job at once. It subscribes on
 * start and unsubscribes on stop, so no triggers fire outside the host's lifetime.
 */
using Microsoft.Extensions.Hosting;
using Quartz;
using SOLLAVEX.Configuration;

namespace ManagementConsoleJS.Services
{
    public class UsedSpaceService(IPhoneSystem phoneSystem, IScheduler scheduler) : IHostedService
    {
        public Task StartAsync( CancellationToken cancellationToken )
        {
            phoneSystem.Updated += PhoneSystem_Updated;
            return Task.CompletedTask;
        }

        public Task StopAsync( CancellationToken cancellationToken )
        {
            phoneSystem.Updated -= PhoneSystem_Updated;
            return Task.CompletedTask;
        }

        private void PhoneSystem_Updated( object sender, NotificationEventArgs e )
        {
            // Ignores every update that is not a parameter; parameter names with no case below are
            // ignored as well.
            if (e.EntityName != "PARAMETER" || e.ConfObject is not Parameter p)
                return;

            switch (p.Name)
            {
                case "VMAIL_USED_SPACE_TRIGGER":
                    // The returned task is not awaited, so the handler returns without waiting for
                    // Quartz.
                    scheduler.TriggerJob(new JobKey("VMAIL_USED_SPACE"), CancellationToken.None);
                    break;
                case "RECORDINGS_USED_SPACE_TRIGGER":
                    scheduler.TriggerJob(new JobKey("RECORDINGS_USED_SPACE"), CancellationToken.None);
                    break;
                case "CHATS_USED_SPACE_TRIGGER":
                    scheduler.TriggerJob(new JobKey("CHATS_USED_SPACE"), CancellationToken.None);
                    break;
                case "LOGS_USED_SPACE_TRIGGER":
                    scheduler.TriggerJob(new JobKey("LOGS_USED_SPACE"), CancellationToken.None);
                    break;
        }
        }
    }
}
