/*
 * Runs timer tasks on one background thread. Pending runs sit in a SortedList keyed by RunDate,
 * while stTasksDict holds every known task by ID; both are guarded by stSync, which the thread
 * also waits on, so adds, removals and clock changes wake it with Monitor.Pulse. The thread hands
 * the earliest due task to the thread pool, requeues recurring ones with their next RunDate, and
 * otherwise sleeps until the first pending run. When LocalTimeWatcher reports a clock change,
 * every pending run is recomputed from the new time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using LoggerNet;
using _torreLin.OtherTasks;

namespace _torreLin.TaskScheduler
{
    internal class TimerTaskScheduler : ITaskScheduler, IDisposable
    {
        private readonly Thread mt;

        /// <summary>
        /// Next Run Date scheduled tasks
        /// </summary>
        private readonly SortedList<DateTimeOffset, TimerTask> sl = new();

        /// <summary>
        /// Every known task by ID, recurring tasks included between runs; AddUpdateTask uses it to
        /// tell new tasks from updates.
        /// </summary>
        private readonly Dictionary<Guid, TimerTask> stTasksDict = new();

        /// <summary>
        /// Guards both collections and is the monitor the scheduler thread waits on.
        /// </summary>
        private readonly object stSync = new();

        private readonly LocalTimeWatcher _localTimeWatcher;

        public TimerTaskScheduler(LocalTimeWatcher localTimeWatcher)
        {
            _localTimeWatcher = localTimeWatcher;
            _localTimeWatcher.TimeChanged += TimeChanged;
            
            // The thread starts in the constructor, so scheduling is live once the object exists;
            // as a background thread it does not keep the process alive.
            mt = new Thread(Scheduler) { Name = "NewTimerScheduler", IsBackground = true };
            mt.Start();
        }

        public void Dispose()
        {
            _localTimeWatcher.TimeChanged -= TimeChanged;
        }

        /// <summary>
        /// Adds or updates a new task for this scheduler
        /// </summary>
        public bool AddUpdateTask(TimerTask newTask)
        {
            bool newTaskAdded = false;
            ArgumentNullException.ThrowIfNull(newTask, nameof(newTask));

            lock (stSync)
            {
                // A new ID is stored and queued; for a known ID the new settings go into the held
                // task, which is requeued only when CheckAndUpdateTask reports a change.
                if (!stTasksDict.TryGetValue(newTask.ID, out TimerTask ct))
                {
                    stTasksDict[newTask.ID] = newTask;
                    newTaskAdded = true;
                }
                else
                {
                    if (ct.CheckAndUpdateTask(newTask))
                    {
                        // The held task must first leave the sorted list; if it has no pending run
                        // there, such as a task with a null RunDate, there is nothing to remove.
                        RemoveTask(ct);

                        // The held instance is requeued, not the argument, so references already
                        // given out stay valid.
                        newTask = ct;
                        // it will be added in the next instruction
                    }
                    else
                    {
                        return false;
                    }
                }

                // A task without a RunDate is tracked by ID but never runs.
                if (newTask.RunDate.HasValue)
                {
                    AddTimerTask(newTask.RunDate.Value, newTask);
                }

                // Wakes the scheduler thread so it rechecks index 0 and shortens its wait if the
                // new run is earlier.
                Monitor.Pulse(stSync);
            }

            // True only for a newly seen ID; false for updates and unchanged tasks.
            return newTaskAdded;
        }

        public bool Remove(TimerTask timerTask)
        {
            ArgumentNullException.ThrowIfNull(timerTask, nameof(timerTask));
            timerTask.Dispose();
            lock (stSync)
            {
                stTasksDict.Remove(timerTask.ID);
                // Returns whether a pending run was removed; the ID is dropped either way.
                return RemoveTask(timerTask);
            }
        }

        private bool RemoveTask(TimerTask task)
        {
            // IndexOfValue is a linear search comparing with TimerTask.Equals, which matches by
            // ID.
            int index = sl.IndexOfValue(task);
            if (index > -1)
            {
                sl.RemoveAt(index);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Used for changing the trigger time
        /// </summary>
        private void TimeChanged(object sender, TimeSpan args)
        {
            try
            {
                DateTimeOffset currentDateTime = DateTimeOffset.Now;
                lock (stSync)
                {
                    List<TimerTask> tl = new List<TimerTask>(sl.Values);
                    sl.Clear();
                    foreach (TimerTask task in tl)
                    {
                        task.ComputeNextRunDate(currentDateTime, false);
                        if (task.Type == TimerTaskType.OneTime)
                        {
                            if (!task.RunDate.HasValue)
                                continue;

                            if (task.RunDate.Value < currentDateTime)
                            {
                                // A one-time task dropped as past is forgotten too, as after a
                                // run.
                                stTasksDict.Remove(task.ID);
                                continue;
                            }
                        }

                        if (task.RunDate.HasValue)
                        {
                            AddTimerTask(task.RunDate.Value, task);
                        }
                    }

                    Monitor.Pulse(stSync);
                }
            }
            catch (Exception ex)
            {
                Log.Error("An error occurred while updating task list on time change");
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Holds stSync for its whole life and releases it only inside Monitor.Wait, which is when
        /// other lock holders get in.
        /// </summary>
        private void Scheduler()
        {
            lock (stSync)
            {
                while (true)
                {
                    // An empty list means waiting with no timeout until a pulse.
                    while (sl.Count == 0)
                    {
                        Monitor.Wait(stSync);
                    }

                    TimerTask firstTask = sl.Values[0];

                    try
                    {
                        //by waking for each pulse, may have timeline progress because of new task added 
                        //because of this always check the first element

                        DateTimeOffset now = DateTimeOffset.Now;
                        if (!firstTask.RunDate.HasValue || firstTask.RunDate <= now)
                        {
                            // Removed before running so a recurring task can be requeued under a
                            // new key.
                            sl.RemoveAt(0);
                            if (firstTask.Type == TimerTaskType.OneTime)
                            {
                                // A one-time task taken from the list, run or skipped as late, is
                                // forgotten, so the same ID can later be added as new.
                                stTasksDict.Remove(firstTask.ID);
                            }

                            // A run more than 120 seconds late is only logged, not run, e.g. due
                            // at 10:00:00 and reached at 10:02:30; a recurring task is still
                            // requeued below.
                            if (firstTask.RunDate < now.AddSeconds(-120))
                            {
                                Log.Error("The task delay is to high. Expected at: {0} Run At: {1}. Task: {2}", firstTask.RunDate, now, firstTask);
                            }
                            else
                            {
                                // The action runs on the thread pool, so a slow or failing action
                                // neither blocks the loop nor holds the lock; runs of one task can
                                // overlap if one lasts past the next RunDate.
                                Task.Run(() =>
                                {
                                    try
                                    {
                                        firstTask.Action(firstTask, firstTask.UserState);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Interlocked.Exchange publishes the error to threads
                                        // reading Exception.
                                        Interlocked.Exchange(ref firstTask.exception, ex);
                                        Log.Error("Task {0} throws an exception: {1}", firstTask, ex);
                                    }
                                    return;
                                });
                            }

                            if (firstTask.Type != TimerTaskType.OneTime)
                            {
                                // The following run is computed from now, not from the due time.
                                AddTaskToScheduler(firstTask);
                            }

                            continue;
                        }

                        // The delay is recomputed from a fresh now; zero or less loops back to run
                        // the task at once.
                        TimeSpan waitTime = (firstTask.RunDate ?? DateTimeOffset.MinValue) - DateTimeOffset.Now;
                        double tm = waitTime.TotalMilliseconds;
                        if (tm <= 0)
                            continue;

                        // Monitor.Wait accepts at most int.MaxValue milliseconds, about 24.8 days,
                        // so longer delays are waited in chunks.
                        if (tm > int.MaxValue)
                        {
                            Log.Warn("Invalid wait time [tm > {0}]: {1}", int.MaxValue, tm);

                            Monitor.Wait(stSync, TimeSpan.FromMilliseconds(int.MaxValue));
                            continue;
                        }
                        // Any pulse ends the wait early and the loop rechecks index 0, which may
                        // now hold an earlier task.
                        Monitor.Wait(stSync, waitTime);
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged and the loop goes on, still holding the lock.
                        Log.Exception(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Asks for the run after the one just taken; a null result, as for a weekly task with no
        /// usable days, leaves the task out of the list.
        /// </summary>
        private void AddTaskToScheduler(TimerTask task)
        {
            task.ComputeNextRunDate(DateTime.Now, true);
            if (task.RunDate.HasValue)
            {
                AddTimerTask(task.RunDate.Value, task);
            }
            else
            {
                Log.Error("The following task could not be added to scheduler because next run date is invalid: {0}", task);
            }
        }

        /// <summary>
        /// A time already used as a key is pushed one tick later until free, so two tasks at
        /// 08:00:00 get 08:00:00 and 08:00:00 plus one tick and run in that order.
        /// </summary>
        private void AddTimerTask(DateTimeOffset runDate, TimerTask timerTask)
        {
            if (sl.ContainsKey(runDate))
            {
                AddTimerTask(runDate.AddTicks(1), timerTask);
                return;
            }

            sl.Add(runDate, timerTask);
            Log.Info("Task {0} is scheduled at: {1}", timerTask, runDate);
        }
    }
}
