/*
 * Deletes a given list of files once its dependency tasks allow it, reporting one progress step
 * per file. The task is skipped when the list is null or empty. A file that cannot be deleted is
 * logged and skipped, without failing or cancelling the update.
 */
using _BRIVOLIA.Tasks;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Updater2
{
    internal class DeleteFilesTask : DependedTask
    {
        private readonly IEnumerable<string>? _toDelete;

        public DeleteFilesTask(TasksProcessor taskProcessor, IEnumerable<string>? files, params BaseTask[] tasks)
            : base(taskProcessor, tasks)
        {
            _toDelete = files;

            IgnoreCancel = false;

            Name = "Delete old files task";
            Description = $"Delete old files";

            this.CurrentProgressValue = 0;
            this.MaxProgressValue = files?.Count() ?? 0;
            HasProgress = this.MaxProgressValue > 0;

            SkipTask = () => _toDelete == null || !_toDelete.Any();
            _action = DeleteFiles;
        }

        private void DeleteFiles(BaseTask tsk)
        {
            if (!CanContinue)
            {
                return;
            }

            // Missing files count as done. A file whose delete throws does not advance progress,
            // so the counter can stop short of MaxProgressValue.
            foreach (var s in _toDelete)
            {
                try
                {
                    if (File.Exists(s))
                    {
                        Log.LogInformation("Deleting file: {File}", s);
                        File.Delete(s);
                    }

                    this.CurrentProgressValue++;
                    FireProgressChanged();
                }
                catch (Exception ex)
                {
                    Log.LogWarning("{ErrorMessage}", ex.Message);
                }
            }
        }
    }
}
