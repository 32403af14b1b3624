/*
 * Runs as a scheduled job that deletes audit log entries older than a cutoff taken from the
 * configured backlog, and does nothing while audit logging is disabled.
 */
using _BRIVOLIA.AuditLog;
using Quartz;
using System;
using System.Threading.Tasks;

namespace _torreLin
{
	class AuditLogPurgeService : IJob
	{
		IAuditLogService _auditLog;

		public AuditLogPurgeService(IAuditLogService auditLog)
		{
			_auditLog = auditLog;
		}

		/// <summary>
		/// This job purges old audit log entries based on the backlog parameter
		/// </summary>
		public async Task Execute(IJobExecutionContext context)
		{
			if (!_auditLog.IsEnabled())
				return;

			var backlog = _auditLog.GetBacklog();
			var age = TimeSpan.FromDays(30*backlog);
			// Each backlog unit counts as 30 days, so a backlog of 12 gives 360 days, and the
			// extra 5 days make it 365.
			if (backlog == 12)
				age = age.Add(TimeSpan.FromDays(5));

			var timepoint = DateTime.UtcNow.Subtract(age);
			await _auditLog.Delete(timepoint);
		}
	}
}
