/*
 * Hosted service that, at start, reads every queue and, for each queue whose QUEUESCHEDULEDTASKSEN
 * property is "1", builds a timer task from its QUEUESCHEDULEDTASKS XML and registers it with the
 * task scheduler, keeping the task in a dictionary keyed by queue ID. It then listens for queue
 * change notifications: adds and updates load or refresh a queue's task, while deletes, disabling
 * or emptied XML remove it from both the dictionary and the scheduler. When a task fires, its
 * action flips the queue's RESET_STATS property between "0" and "1" and saves the queue. Errors
 * are logged and swallowed at each level, so one bad queue does not stop the others.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using _torreLin.ObjectModelManager;
using LoggerNet;
using Microsoft.Extensions.Hosting;
using SOLLAVEX.Configuration;

namespace _torreLin.TaskScheduler
{
    internal class SollavexTasksController : IHostedService
    {
        private readonly IPhoneSystem _phoneSystem;
        private readonly IObjectModelManager _objectModelManager;
        private readonly ITaskScheduler _taskScheduler;
        /// <summary>
        /// Maps queue ID to its task; a change handler uses it to choose between a fresh load and a
        /// comparison, and to find the task to remove.
        /// </summary>
        private readonly ConcurrentDictionary<int, TimerTask> _queueTasks;

        public SollavexTasksController(
            IPhoneSystem phoneSystem,
            IObjectModelManager objectModelManager,
            ITaskScheduler taskScheduler)
        {
            _phoneSystem = phoneSystem;
            _objectModelManager = objectModelManager;
            _taskScheduler = taskScheduler;
            _queueTasks = new ConcurrentDictionary<int, TimerTask>();
        }

        /// <summary>
        /// Loads existing tasks before subscribing; any failure is logged and the host still
        /// starts, since a completed task is always returned.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                //read all queue scheduled tasks
                ReadQTasks();

                //listen for queue changes
                _objectModelManager.QChanged += SingleTon_QChanged;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Only unsubscribes; tasks already registered stay in the scheduler.
            _objectModelManager.QChanged -= SingleTon_QChanged;

            return Task.CompletedTask;
        }

        private void ReadQTasks()
        {
            try
            {
                // The wrapper from GetDisposer is disposed when the try block is left, even if
                // enumeration throws.
                using var queues = _phoneSystem.GetQueues().GetDisposer();
                foreach (var queue in queues)
                {
                    LoadQScheduledTask(queue);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        private void LoadQScheduledTask(Queue queue)
        {
            // A null queue is skipped without logging.
            if (queue == null)
                return;

            try
            {
                //load queue scheduler if enabled
                if (queue.GetPropertyValue("QUEUESCHEDULEDTASKSEN") == "1")
                {
                    string yaml;
                    // A missing QUEUESCHEDULEDTASKS leaves the queue without a task and logs
                    // nothing; a null result from the builder means the XML was rejected.
                    if ((yaml = queue.GetPropertyValue("QUEUESCHEDULEDTASKS")) != null)
                    {
                        // The queue ID is passed as user state, which QueueScheduled_Action casts
                        // back to int.
                        TimerTask newTask = TimerTask.AddUpdateTasksInScheduler(_taskScheduler, yaml, QueueScheduled_Action, queue.ID);
                        if (newTask != null)
                        {
                            //keep the created tasks for later checks
                            _queueTasks[queue.ID] = newTask;

                        }
                        else
                        {
                            Log.Error("Invalid task for queue: {0} with value: {1}", queue, yaml);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("An error occurred while loading queue scheduled task fro queue: {0}", queue);
                Log.Exception(ex);
            }
        }

        private void QueueScheduled_Action(TimerTask task, object userState)
        {
            // The cast relies on the user state being the boxed int queue ID set in
            // LoadQScheduledTask or CheckUpdatedQueue.
            int qID = (int)userState;
            // The queue is fetched fresh by ID on every run, so one deleted since scheduling just
            // makes the run return.
            using var queue = _phoneSystem.GetByID<Queue>(qID);
            if (queue == null)
                return;

            try
            {
                // A missing RESET_STATS counts as "0", so the first run writes "1"; any value
                // other than "0" is written back as "0".
                string resetStats = queue.GetPropertyValue("RESET_STATS") ?? "0";
                //change the reset stats value
                string newRestStats = resetStats.Equals("0") ? "1" : "0";
                queue.SetProperty("RESET_STATS", newRestStats);
                queue.Save();
                Log.Info("Reset queue statistics. Oldvalue:{0} New value: {1}", resetStats, newRestStats);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Handler for queue object updates.
        /// If "QUEUESCHEDULEDTASKSEN" and "QUEUESCHEDULEDTASKS" are present, will schedule timers
        /// </summary>
        private void SingleTon_QChanged(NotificationEventArgs args, UpdateOperation evType)
        {
            // Only DN notifications are handled; RecID is then the queue ID used as the dictionary
            // key.
            if (args.EntityName != "DN")
                return;

            try
            {
                int dnID = args.RecID;
                switch (evType)
                {
                    case UpdateOperation.Add:
                    case UpdateOperation.Update:

                        // Adds and updates whose object is not a Queue are ignored.
                        if (args.ConfObject is not Queue queue)
                            break;

                        // A queue with no tracked task is loaded as new, which covers both added
                        // queues and queues that just had the feature switched on.
                        if (!_queueTasks.TryGetValue(dnID, out TimerTask qTask))
                        {
                            //a new queue may be added so try to load the scheduled task
                            LoadQScheduledTask(queue);
                            break;
                        }

                        CheckUpdatedQueue(dnID, queue, qTask);

                        break;
                    // Removing from the dictionary first means the scheduler is called only when a
                    // task was tracked.
                    case UpdateOperation.Delete:
                        //stop/remove the task immediately ifs the queue was deleted
                        if (_queueTasks.TryRemove(dnID, out TimerTask removedQTask))
                        {
                            _taskScheduler.Remove(removedQTask);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"An error occurred while handling queue updated event on queue: {args.ConfObject}");
                Log.Exception(ex);
            }
        }

        private void CheckUpdatedQueue(int dnID, Queue queue, TimerTask qTask)
        {
            try
            {
                //a task may be disabled so check it before loading it
                string isScheduledEnabled = queue.GetPropertyValue("QUEUESCHEDULEDTASKSEN");
                // Null, empty and "0" all count as disabled.
                if (string.IsNullOrEmpty(isScheduledEnabled) || isScheduledEnabled == "0")
                {
                    //stop/remove the scheduled queue task if the scheduled task was disabled
                    if (_queueTasks.TryRemove(dnID, out var removedQTask))
                    {
                        _taskScheduler.Remove(qTask);
                    }

                    return;
                }

                string yaml = queue.GetPropertyValue("QUEUESCHEDULEDTASKS");
                // An enabled queue with empty task XML also loses its task.
                if (string.IsNullOrEmpty(yaml))
                {
                    //stop/remove the task
                    _queueTasks.TryRemove(dnID, out var removedQTask);
                    _taskScheduler.Remove(qTask);

                    return;
                }

                // Content holds the raw XML the task was built from, so any text difference
                // triggers a rebuild; for an id it already holds, the scheduler copies the new
                // settings, Content included, into its own instance.
                if (yaml != qTask.Content)
                {
                    //recreate the scheduled task if the timer task was updated
                    TimerTask.AddUpdateTasksInScheduler(_taskScheduler, yaml, QueueScheduled_Action, dnID);
                }
            }
            catch (Exception ex)
            {
                Log.Error("An error occurred while checking if the queue task has been updated. Task: {0} \r\n Queue: {1}", qTask, queue);
                Log.Exception(ex);
            }
        }
    }
}
