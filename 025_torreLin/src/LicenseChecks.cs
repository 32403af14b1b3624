/*
 * Hosted service that refreshes the product licence once a day at a configured time of day.
 * StartAsync creates a delayed task that takes its delay from NextRefresh and runs Refresh as its
 * work; StopAsync stops that task. Refresh loads the stored licence and re-activates it when the
 * running system version differs from the version in the licence request, otherwise it refreshes
 * it. It then compares LICENSE_RECORD before and after and notifies LICENSE_NOTIFY on a change,
 * the parameter LicenseService watches to reload its licence.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ExtensionUtils;
using LoggerNet;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;
using QuareZa;

namespace _torreLin
{
    internal class LicenseChecks : IHostedService
    {
        private readonly IPhoneSystem phoneSystem;
        private readonly CreateDelayedTask createDelayedTask;
        private readonly ILogger<LicenseChecks> logger;

        public LicenseChecks(IPhoneSystem phoneSystem, CreateDelayedTask createDelayedTask, ILogger<LicenseChecks> logger)
        {
            this.phoneSystem = phoneSystem;
            this.createDelayedTask = createDelayedTask;
            this.logger = logger;
        }

        private IDelayedTask _refreshTask;

        public Task StartAsync(CancellationToken cancellation)
        {
            _refreshTask = createDelayedTask(
                () => NextRefresh,
                _ => Refresh(),
                "Refreshing license",
                false);
            _refreshTask.StartAsScheduled();
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellation)
        {
            // Stopping before StartAsync has run yields an already completed task.
            return _refreshTask?.Stop() ?? Task.CompletedTask;
        }

        public Task Refresh()
        {
            // In failover passive mode nothing is loaded or changed.
            if (ObjectModelUtilities.IsInPassiveMode())
            {
                logger.LogInformation("Skip license refresh in failover passive mode");
                return Task.CompletedTask;
            }

            // Snapshot taken before the refresh so that a change made by it can be detected
            // afterwards.
            var licenseRecord = this.phoneSystem.GetParameterValue("LICENSE_RECORD");

            // Disposed when Refresh returns, whichever branch is taken.
            using var license = new License(this.phoneSystem);

            license.LoadLicense();

            // VERSION must parse as a System.Version, or the Version constructor inside
            // DoRefreshLicense throws.
            if (DoRefreshLicense(license, this.phoneSystem.GetRequiredParameterValue("VERSION")))
            {
                logger.LogInformation("License is successfully refreshed/reactivated.");
                if (licenseRecord == this.phoneSystem.GetParameterValue("LICENSE_RECORD"))
                {
                    logger.LogInformation("License was not changed.");
                }
                else
                {
                    logger.LogInformation("License was changed.");
                    phoneSystem.NotifyParameterUpdate("LICENSE_NOTIFY");
                }
            }
            else
            {
                logger.LogInformation("License was not refreshed. LastError={Value}. ExtraErrorInfo={Data}", license.LastError, license.ExtraErrorInfo);
            }
            return Task.CompletedTask;
        }

        private bool DoRefreshLicense(License license, string currentPbxVersion)
        {
            var licenseVersion = new System.Version(
                (int)license.Request.Version.Major,
                (int)license.Request.Version.Minor,
                (int)license.Request.Version.Build,
                (int)license.Request.Version.SP);
            var currentVersion = new System.Version(currentPbxVersion);

            if (currentVersion != licenseVersion)
            {
                // The request is rewritten to the running version before activation, with Revision
                // mapped to SP.
                license.Request.Version.Major = (uint)currentVersion.Major;
                license.Request.Version.Minor = (uint)currentVersion.Minor;
                license.Request.Version.Build = (uint)currentVersion.Build;
                license.Request.Version.SP = (uint)currentVersion.Revision;
                logger.LogInformation("Detected version change. Trying to re-activate license..");
                return license.Activate();
            }
            logger.LogInformation("Trying to refresh License..");
            return license.RefreshLicense();
        }

        private TimeSpan NextRefresh
        {
            get
            {
                // TIME_REFRESH_LICENSE holds seconds after local midnight and must lie in
                // 0..86399.
                if (!int.TryParse(this.phoneSystem.GetParameterValue("TIME_REFRESH_LICENSE"), out var secondsFromMidnight) ||
                    secondsFromMidnight < 0 || secondsFromMidnight >= 86400)
                {
                    // A missing or out-of-range value is replaced by the current time plus one
                    // second and persisted. The first refresh therefore runs almost at once, and
                    // later ones recur at about this time each day.
                    secondsFromMidnight = (int)DateTimeOffset.Now.TimeOfDay.TotalSeconds + 1;
                    this.phoneSystem.SetParameter("TIME_REFRESH_LICENSE", secondsFromMidnight.ToString());
                    return TimeSpan.FromSeconds(1);
                }

                var tm = TimeSpan.FromSeconds(secondsFromMidnight);
                // Before today's slot, the wait is what remains of it today: slot 3600 (01:00)
                // checked at 00:30 waits 30 minutes. At or after the slot the wait runs to
                // tomorrow's slot, so at 23:00 it is 24h + 1h − 23h = 2 hours.
                if (DateTimeOffset.Now.TimeOfDay < tm)
                {
                    return tm - DateTimeOffset.Now.TimeOfDay;
                }

                return (TimeSpan.FromDays(1) + tm) - DateTimeOffset.Now.TimeOfDay;
            }
        }
    }
}
