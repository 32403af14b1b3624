/*
 * Empties the destination folder before copying, so the result holds only what the source
 * provides, while every removed file is first backed up through the base class's rollback list.
 * CopyFiles clears the target tree and then runs the inherited recursive copy. Rollback deletes
 * what was copied and then lets the base class restore the backups and remove new files. Folders
 * matched by the subfolder filter are neither cleared nor copied.
 */
using _BRIVOLIA.Tasks;
using Microsoft.Extensions.Logging;
using System;
using System.IO;

namespace Updater2
{
    internal class ClearAndCopyFilesTask : CopyFilesTask
    {
        public ClearAndCopyFilesTask(TasksProcessor taskProcessor, string from, string to)
            : base(taskProcessor, from, to)
        {
            Name = "Clear and Copy files task";
            Description = $"Clear and than copy files from {from} to {to}";
        }

        /// <summary>
        /// Same flow as the base CopyFiles, except that the target tree is backed up and cleared
        /// before the copy. Any exception in either step cancels the whole task processor and sets
        /// IsSuccess to false, so Rollback then skips its deleting pass.
        /// </summary>
        protected override void CopyFiles(BaseTask ignore_this_prm)
        {
            if (!CanContinue)
            {
                return;
            }
            try
            {
                IsSuccess = true;
                if (Directory.Exists(To))
                {
                    AddExistedFilesToRollbackAndDelete(To);
                }

                CopyFilesRec(From, To);
            }
            catch (Exception ex)
            {
                _taskProcessor.Cancel();
                IsSuccess = false;
                Log.LogError("{ErrorMessage}", ex.Message);
                FireError(ex);
            }
        }

        /// <summary>
        /// Walks the tree depth first. Each file is backed up and then deleted, or renamed to
        /// name.tmp when deletion fails. Each non-excluded subfolder is emptied the same way before
        /// it is removed, and a failed folder removal is ignored, which leaves that folder and any
        /// .tmp files in it in place.
        /// </summary>
        private void AddExistedFilesToRollbackAndDelete(string path)
        {
            if (_excludeSubDir(path))
            {
                return;
            }

            foreach (string file in Directory.GetFiles(path))
            {
                if (!CanContinue)
                {
                    return;
                }

                AddToRollbackList(file);

                try
                {
                    File.Delete(file);
                }
                catch
                {
                    Log.LogWarning("Cannot delete file {File}. Will try to rename it instead", file);
                    File.Move(file, file + ".tmp");
                }
            }

            foreach (string dir in Directory.GetDirectories(path))
            {
                if (_excludeSubDir(dir))
                {
                    continue;
                }

                AddExistedFilesToRollbackAndDelete(dir);

                try
                {
                    Directory.Delete(dir, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Unlike the base version, this does not record the destination for rollback, because the
        /// clearing pass already backed up the old files. If the copy still fails, the existing
        /// file is moved to a temp name and the copy is retried once; a second failure propagates
        /// to CopyFiles.
        /// </summary>
        protected override void SafeCopyFile(string file, string toFolder)
        {
            if (!Directory.Exists(toFolder))
            {
                Directory.CreateDirectory(toFolder);
            }

            string destFile = Path.Combine(toFolder, Path.GetFileName(file));

            try
            {
                _fileCopyMethod(file, destFile);
            }
            catch (Exception ex)
            {
                Log.LogWarning("Cannot copy file (Error: {Message}). Will try to rename old file to tmp", ex.Message);
                TryToRename(destFile);
                _fileCopyMethod(file, destFile);
            }
        }

        /// <summary>
        /// After a successful copy, the files of To and of its non-excluded subfolders are deleted
        /// before the base class copies the backups back; after a failed copy nothing is deleted
        /// first. A missing To is recreated.
        /// </summary>
        public override void Rollback()
        {
            if (Directory.Exists(To))
            {
                if (IsSuccess)
                {
                    Log.LogInformation("Deleting all old files from {To}", To);

                    DeleteFilesRec(To);
                }
            }
            else
            {
                Directory.CreateDirectory(To);
            }

            base.Rollback();
        }

        private void DeleteFilesRec(string path)
        {
            if (_excludeSubDir(path))
            {
                return;
            }

            foreach (string file in Directory.GetFiles(path))
            {
                try
                {
                    File.Delete(file);
                }
                catch { }
            }

            foreach (string dir in Directory.GetDirectories(path))
            {
                DeleteFilesRec(dir);
            }
        }
    }
}
