/*
 * Runs queued work on the caller's thread. Immediate actions run in arrival order, and timed tasks
 * run once their UTC fire time in ticks has passed. Producers on any thread add work under a lock
 * on the matching collection and then signal an auto-reset event. The main loop calls ProcessTasks
 * to drain due work, then SetWaiter to register both events and shorten the wait to the next fire
 * time, and then waits.
 */
using Microsoft.Extensions.Logging;

namespace _BRIVOLIA.QueueManager;

public class ScheduledTask
{
    protected Action _task;
    internal long FireTicks { get; private set; }

    internal ScheduledTask(Action task, long delay_ms)
    {
        _task = task;
        FireTicks = DateTime.UtcNow.AddMilliseconds(delay_ms).Ticks;
    }

    internal virtual void Execute()
    {
        _task?.Invoke();
    }
}

public class Scheduler : IScheduler
{
    private ILogger<Scheduler> logger;
    private readonly Queue<Action> _imm_tasks;
    /// <summary>
    /// Keyed by fire ticks, so First() is always the earliest group; tasks that share a tick value
    /// share one list.
    /// </summary>
    private readonly SortedList<long, List<ScheduledTask>> _task_schdule;
    private readonly AutoResetEvent _imm_wait, _sch_wait;

    public Scheduler(ILogger<Scheduler> logger)
    {
        this.logger = logger;
        _imm_tasks = new Queue<Action>();
        _task_schdule = new SortedList<long, List<ScheduledTask>>();
        _imm_wait = new AutoResetEvent(false);
        _sch_wait = new AutoResetEvent(false);
    }

    public void AddImmediateTask(Action func)
    {
        lock (_imm_tasks)
        {
            _imm_tasks.Enqueue(func);
        }
        _imm_wait.Set();
    }
    public ScheduledTask ScheduleTaskIn(Action task, long msec)
    {
        ScheduledTask sch_task = new(task, msec);
        AddTask(sch_task);
        return sch_task;
    }
    private void AddTask(ScheduledTask sch_task)
    {
        lock (_task_schdule)
        {
            if (!_task_schdule.TryGetValue(sch_task.FireTicks, out var list))
            {
                list = new List<ScheduledTask>();
                _task_schdule.Add(sch_task.FireTicks, list);
            }
            list.Add(sch_task);
        }
        _sch_wait.Set();
    }

    public bool CancelScheduledTask(ScheduledTask task)
    {
        lock (_task_schdule)
        {
            if (!_task_schdule.TryGetValue(task.FireTicks, out var list))
            {
                return false;
            }
            // Only removes the task from its list. An emptied list stays keyed until its time
            // comes, and then ProcessTasks drops it without running anything. Returns false once
            // the task has run, because its key is gone by then.
            return list.Remove(task);
        }
    }
    
    public void ProcessTasks(EventWaitHandle cancel)
    {
        // A failing action is logged and the loop moves on, so one exception does not stop later
        // tasks; the cancel handle is checked before every item.
        while (!cancel.WaitOne(0) && _imm_tasks.Count > 0)
        {
            try
            {
                Action? action;
                lock (_imm_tasks)
                {
                    action = _imm_tasks.Dequeue();
                }
                action?.Invoke();
            }
            catch (Exception ex)
            {
                LogMessages.Exception(logger, "Scheduler.ProcessTasks", ex);
            }
        }

        while (!cancel.WaitOne(0) && _task_schdule.Count > 0)
        {
            List<ScheduledTask> list;
            lock (_task_schdule)
            {
                var cur = _task_schdule.First();
                // Stops at the first group not yet due, since every later key is even later.
                if (cur.Key > DateTime.UtcNow.Ticks)
                {
                    break;
                }
                list = cur.Value;
                // The group is taken out under the lock but run outside it, so other threads can
                // still add tasks while it runs.
                _task_schdule.Remove(cur.Key);
            }
            foreach (var item in list)
            {
                if (cancel.WaitOne(0))
                {
                    break;
                }
                try
                {
                    item.Execute();
                }
                catch (Exception ex)
                {
                    LogMessages.Exception(logger, "Scheduler.ProcessTasks", ex);
                }
            }
        }
    }

    public void SetWaiter(Waiter waiter)
    {
        if (_task_schdule.Count > 0)
        {
            long next_fire;
            lock (_task_schdule)
            {
                next_fire = _task_schdule.First().Key;
            }
            // Example: a next fire 2.5 s away gives 2500 ms, and a 10000 ms wait is cut to 2500.
            // An overdue task gives a negative span, which is clamped to 0 so the wait returns at
            // once.
            long schtask_delay = Math.Max((long)TimeSpan.FromTicks(next_fire - DateTime.UtcNow.Ticks).TotalMilliseconds, 0);
            if (waiter.WaitTime > schtask_delay)
            {
                waiter.WaitTime = schtask_delay;
            }
        }
        waiter.AddWaitingHandles(_imm_wait, _sch_wait);
    }
}
