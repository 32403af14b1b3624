/*
 * Hosted after the Quartz scheduler by the programs that run jobs (025, 067): while the host runs, it
 * listens to every job of the scheduler and logs each run (start, end with its duration, and the
 * exception of a run that failed).
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Quartz;
using Quartz.Impl.Matchers;

namespace _BRIVOLIA.Extension.Hosting;

public class ScheduleListenerService(IScheduler scheduler, ILogger<ScheduleListenerService> logger) : IHostedService, IJobListener
{
    public string Name => nameof(ScheduleListenerService);

    public Task StartAsync(CancellationToken cancellationToken)
    {
        scheduler.ListenerManager.AddJobListener(this, GroupMatcher<JobKey>.AnyGroup());
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        scheduler.ListenerManager.RemoveJobListener(Name);
        return Task.CompletedTask;
    }

    public Task JobToBeExecuted(IJobExecutionContext context, CancellationToken cancellationToken = default)
    {
        logger.LogInformation("Job {Job} starting", context.JobDetail.Key);
        return Task.CompletedTask;
    }

    public Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken cancellationToken = default)
    {
        logger.LogWarning("Job {Job} vetoed", context.JobDetail.Key);
        return Task.CompletedTask;
    }

    public Task JobWasExecuted(IJobExecutionContext context, JobExecutionException? jobException, CancellationToken cancellationToken = default)
    {
        if (jobException != null)
            logger.LogError(jobException, "Job {Job} failed after {Duration}", context.JobDetail.Key, context.JobRunTime);
        else
            logger.LogInformation("Job {Job} done in {Duration}", context.JobDetail.Key, context.JobRunTime);
        return Task.CompletedTask;
    }
}
