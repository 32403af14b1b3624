/*
 * Quartz job that deletes every block-list entry whose ExpiresAt is earlier than the current UTC
 * time. That time is taken once at the start, so every entry is judged against the same instant.
 * The deletions are gathered into one batch and committed together after the scan.
 */
using Microsoft.Extensions.Logging;

using Quartz;
using Quartz.Util;

using System.Threading.Tasks;

using SOLLAVEX.Configuration;

namespace _torreLin
{
    internal class RemoveOldBlacklistJob(IPhoneSystem phoneSystem, ILogger<RemoveOldBlacklistJob> logger) : IJob
    {
        private IPhoneSystem phoneSystem = phoneSystem;
        private ILogger<RemoveOldBlacklistJob> logger = logger;

        public Task Execute(IJobExecutionContext context)
        {
            var utcNow = DateTime.UtcNow;
            logger.LogInformation("Removing all expired blacklist entries");
            using (var list = phoneSystem.GetBlackListEntries().GetDisposer())
            {
                using var batch = phoneSystem.CreateBatch(nameof(RemoveOldBlacklistJob));
                foreach (var entry in list
                    .Where(entry => entry.ExpiresAt < utcNow))
                {
                    batch.AppendDelete(entry);
                }

                // The commit runs even when no entry has expired.
                using var result = batch.Commit();
                return Task.CompletedTask;
            }
        }
    }
}
