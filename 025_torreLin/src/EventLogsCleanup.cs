/*
 * A Quartz job that deletes event-log rows older than a configured number of days; a zero or
 * negative setting disables it.
 */
using System;
using System.Threading.Tasks;
using ExtensionUtils;
using LoggerNet;
using Microsoft.Extensions.Logging;
using Npgsql;
using Quartz;
using SOLLAVEX.Configuration;

namespace _torreLin
{
    class EventLogsCleanup : IJob
    {
        public EventLogsCleanup(IPhoneSystem _phoneSystem,IDbOperationAsync db, Microsoft.Extensions.Logging.ILogger<EventLogsCleanup> _logger)
        {
            phoneSystem = _phoneSystem;
            _db = db;
            logger = _logger;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            // A missing or unparseable value falls back to 30 days. With 30, rows whose
            // timegenerated is at or before the current UTC time minus 30 days are deleted.
            int days = int.TryParse(phoneSystem.GetParameterValue("PURGE_EVENT_LOG_AFTER"), out var v) ? v : 30;
            if (days <= 0)
            {
                logger.LogInformation("Cleanup task is disabled");
                return;
            }
            try
            {
                logger.LogInformation("Cleanup task will delete records older than {Value} days", days);
                await (Task<object>)_db.ExecuteScalarAsync("DELETE FROM eventlog WHERE timegenerated <= :before",new NpgsqlParameter[] { new NpgsqlParameter<DateTime>("before", DateTime.UtcNow.AddDays(-days)) });
            }
            catch (Exception e)
            {
                // Failures are logged and not rethrown.
                logger.LogException(e);
            }
        }

        private IPhoneSystem phoneSystem;
        private IDbOperationAsync _db;
        private Microsoft.Extensions.Logging.ILogger<EventLogsCleanup> logger;
    }
}
