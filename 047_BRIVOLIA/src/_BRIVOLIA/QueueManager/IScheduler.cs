/*
 * Task scheduler: work can be queued to run now or after a delay in milliseconds. Scheduled tasks
 * can be cancelled, and tasks are processed with a cancel handle.
 */
using System;
using System.Threading;

namespace _BRIVOLIA.QueueManager;
public interface IScheduler
{
    void AddImmediateTask(Action func);

    bool CancelScheduledTask(ScheduledTask task);

    void ProcessTasks(EventWaitHandle cancel);

    ScheduledTask ScheduleTaskIn(Action task, long msec);

    void SetWaiter(Waiter waiter);
}
