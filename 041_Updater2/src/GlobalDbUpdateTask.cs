/*
 * Starts the database service and runs the database upgrade as a transactional step of the update.
 * UpdateDB starts the service, calls DoUpdate and records IsSuccess. Any failure cancels the
 * shared processor and is reported through FireError. Commit and Rollback pass straight through to
 * the IDbUpdate instance.
 */
using _BRIVOLIA.ServiceManager;
using _BRIVOLIA.Tasks;
using Microsoft.Extensions.Logging;
using System;
using Updater2Db;

namespace Updater2
{
    internal class GlobalDbUpdateTask : DependedTask, ITransactional, IDbTask
    {
        private readonly IDbUpdate dbUpdate;
        private readonly IServiceManager serviceManager;
        private readonly TasksProcessor _taskProcessor;

        public bool IsSuccess { get; private set; }

        public GlobalDbUpdateTask(IDbUpdate dbUpdate, IServiceManager serviceManager, TasksProcessor taskProcessor, params BaseTask[] tasks)
            : base(taskProcessor, tasks)
        {
            this.dbUpdate = dbUpdate;
            this.serviceManager = serviceManager;
            _taskProcessor = taskProcessor;

            IgnoreCancel = false;

            Name = "Update Global DB task";
            Description = $"Update Global DB task";

            HasProgress = false;
            _action = UpdateDB;
        }

        /// <summary>
        /// Makes up to three start attempts, forcing a garbage collection and pausing three seconds
        /// after each failed attempt. After the third failure it throws, and UpdateDB turns that
        /// into a cancelled update.
        /// </summary>
        private void EnsureDBServiceStarted()
        {
            for (var i = 0; i < 3; i++)
            {
                Log.LogInformation("Trying to start DB service ({Try} attempt)...", i + 1);
                if (ServiceManagerUtils.StartDatabase(serviceManager))
                {
                    return;
                }

                GC.Collect();
                Thread.Sleep(3000);
            }

            Log.LogError("Cannot start DB service for 3 times. Cancelling update...");
            throw new Exception("Cannot start DB service to continue SP update.");
        }

        private void UpdateDB(BaseTask tsk)
        {
            if (!CanContinue)
            {
                return;
            }

            try
            {
                EnsureDBServiceStarted();

                // A false result is turned into an exception, so it takes the same failure path as
                // a thrown error.
                if (!dbUpdate.DoUpdate())
                {
                    throw new Exception("DB Update failed");  
                }

                IsSuccess = true;
            }
            catch (Exception ex)
            {
                IsSuccess = false;
                _taskProcessor.Cancel();
                Log.LogError("{ErrorMessage}", ex.Message);
                FireError(ex);
            }
        }

        public void Commit()
        {
            dbUpdate.Commit();
        }

        public void Rollback()
        {
            dbUpdate.Rollback();
        }
    }
}
