/*
 * Scheduled job that calls Reconnect on the notifier stored under the caller key in its job data.
 */
using System.Threading.Tasks;
using Quartz;

namespace Integration.Exchange.Calendar
{
    class ReconnectTimerJob : IJob
    {
        public static string CALLER = "caller";

        public Task Execute(IJobExecutionContext context)
        {
            (context.JobDetail.JobDataMap.Get(CALLER) as UserFreeBusyStatusNotifier).Reconnect();
            return Task.CompletedTask;
        }
    }
}
