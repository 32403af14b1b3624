/*
 * Removes one folder together with everything in it, as a dependent task that passes an empty task
 * list to its base. A missing folder is treated as done. A deletion error is only logged, so it
 * never cancels the rest of the update or marks the task failed.
 */
using _BRIVOLIA.Tasks;
using Microsoft.Extensions.Logging;
using System;
using System.IO;

namespace Updater2
{
    internal class DeleteFolderTask : DependedTask
    {
        private readonly string _path;

        public DeleteFolderTask(TasksProcessor taskProcessor, string path)
            : base(taskProcessor, [])
        {
            _path = path;
            _action = DeleteFiles;
        }

        private void DeleteFiles(BaseTask tsk)
        {
            if (!CanContinue)
            {
                return;
            }

            try
            {
                if (Directory.Exists(_path))
                {
                    Log.LogInformation("Deleting folder: {Path}", _path);
                    Directory.Delete(_path, true);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("{ErrorMessage}", ex.Message);
            }
        }
    }
}
