/*
 * Runs one backup of the phone system. It works out where the archive goes, turns the option words
 * into a BackupConfig, builds the backup job and hooks events on each of its tasks. It then writes
 * the archive while a background loop logs overall progress once a second. Task state changes fill
 * a shared set of progress-bearing tasks, and the loop and the Finished handler both read that
 * set. Ctrl+C cancels the job and removes the partly written file. If the job ends without being
 * cancelled, the collected exceptions go to the failure-mail helper.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using _BRIVOLIA.BackupRestore;
using _BRIVOLIA.BackupRestore.Helpers;
using _BRIVOLIA.Filesystem;
using _BRIVOLIA.Mail;
using _BRIVOLIA.Tasks;
using ExtensionUtils;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;

namespace BackupCmd
{
    class App
    {
        private readonly ILogger<App> logger;
        private readonly IDbOperationAsync db;
        private readonly IFilesystemFactory filesystemFactory;
        private readonly IMailSenderService mailSenderService;
        private readonly IPhoneSystem ps;

        public App(ILogger<App> _logger,
            IDbOperationAsync db,
            IFilesystemFactory filesystemFactory,
            IMailSenderService mailSenderService,
            IPhoneSystem ps)
        {
            this.logger = _logger;
            this.db = db;
            this.filesystemFactory = filesystemFactory;
            this.mailSenderService = mailSenderService;
            this.ps = ps;
        }

        /// <summary>
        /// The name counts as a full path only when Path.GetFullPath returns it unchanged;
        /// otherwise the repository settings turn it into a path inside the backup location. The
        /// single name "-" sends the archive to standard output instead of a file.
        /// </summary>
        public async Task Run(string backupFilename, string? password, string[] opts, bool noemail)
        {
            // Example: "backup.zip" resolves against the current directory, so it differs from its
            // resolved form and fullPath is false; an absolute, already normalised path compares
            // equal and is used as given.
            var fullPath = Path.GetFullPath(backupFilename) == backupFilename;
            var settings = BackupRepositorySettings.Read(ps, fullPath, filesystemFactory);
            string fullpathFilename = fullPath ? backupFilename : settings.GetFullBackupName(backupFilename);
            await settings.CreateSubFolderAsync();
            var config = ParseOptions(opts);
            // The password is set after parsing, so it applies to both the ALL configuration and a
            // hand-picked one.
            config.Password = password;

            var backupUtils = new BackupRestoreUtils(ps);
            using (var backup = backupUtils.CreateBackup(db, config, logger))
            {
                // Holds only tasks that report progress and have been seen enabled, running or in
                // error; being a set, a task is counted once however many state changes it raises.
                var progresses = new HashSet<I3cxTask>();

                using (var cts = new CancellationTokenSource())
                {
                    foreach (var t in backup.Tasks)
                    {
                        // Handlers are attached before StartBackup, so state changes raised once
                        // the job starts reach them.
                        t.StateChanged += (x, y) =>
                        {
                            var task = (I3cxTask)x!;
                            if (task.HasProgress)
                            {
                                if (task.State == TaskState.Enabled ||
                                    task.State == TaskState.Running ||
                                    task.State == TaskState.Error)
                                {
                                    // The same lock as the progress loop, so the set is not
                                    // changed while the loop is summing it.
                                    lock (typeof(Program))
                                        progresses.Add(task);
                                }
                            }
                        };

                        // Task errors are only logged here; this handler does not stop the job.
                        t.Error += (x, y) =>
                        {
                            logger.LogError(y, "Task Error");
                        };
                    }

                    // When the job finishes, this stops the progress loop and logs a closing 100%
                    // line that uses the summed maximum as both the current and the maximum count.
                    backup.Finished += (x, y) =>
                    {
                        cts.Cancel();

                        long current;
                        lock (typeof(Program))
                            current = progresses.Sum(a => a.MaxProgressValue);
                        logger.LogInformation("Progress: {Value:P}, {Current}/{Max} items processed", 1, current, current);
                    };

                    var filesystem = settings.GetFileSystem();
                    // The loop is started and not awaited. It runs until cts is cancelled by
                    // Finished or by Ctrl+C.
                    _ = Task.Run(() =>
                    {
                        while (!cts.IsCancellationRequested)
                        {
                            // Any exception while reading task state is swallowed so that
                            // reporting keeps going, and each pass sleeps one second.
                            try
                            {
                                lock (typeof(Program))
                                {
                                    if (progresses.Count > 0)
                                    {
                                        // A "~" before the percentage marks it as approximate
                                        // while any progress task's maximum is not yet fixed.
                                        var minusSign = backup.Tasks.Any(x => x.HasProgress && !x.MaxProgressFixed) ? "~" : string.Empty;
                                        var current = progresses.Sum(a => a.CurrentProgressValue);
                                        var max = progresses.Sum(a => a.MaxProgressValue);
                                        double percentage = 0;
                                        // Avoids dividing by zero when all maxima are zero; for
                                        // example, current 30 and max 120 give 0.25, which is
                                        // logged as 25%.
                                        if (max != 0)
                                        {
                                            percentage = current / (double)max;
                                        }
                                        logger.LogInformation("Progress: {Status}{Value:P}, {Current}/{Max} items processed", minusSign, percentage, current, max);
                                    }
                                }
                            }
                            catch { }

                            Thread.Sleep(1000);
                        }
                    });

                    Stream? stream;
                    // With "-", the archive goes to standard output. Otherwise any existing file
                    // at the target is deleted first, synchronously, and a new one is created.
                    if (backupFilename == "-")
                    {
                        stream = Console.OpenStandardOutput();
                    }
                    else
                    {
                        filesystem.DeleteAsync(fullpathFilename, CancellationToken.None).Wait();
                        stream = filesystem.CreateFile(fullpathFilename);
                    }

                    bool canceled = false;
                    var cleanupDone = new ManualResetEventSlim(false);
                    // Setting Cancel keeps the process alive so that cleanup can run. The canceled
                    // flag makes later presses do nothing. The handler waits for the job to stop
                    // before it deletes the partial file.
                    Console.CancelKeyPress += (x, y) =>
                    {
                        y.Cancel = true;
                        if (!canceled)
                        {
                            canceled = true;
                            logger.LogWarning("Cancelling backup...");

                            backup.Cancel();
                            cts.Cancel();
                            backup.WaitForFinish();

                            // Delete backup file, cancelled
                            filesystem.DeleteAsync(fullpathFilename, CancellationToken.None).Wait();
                            cleanupDone.Set();
                        }
                    };

                    // Hands the stream to the job to close when it finishes, and gives it a
                    // factory that opens a new file at the same target path.
                    backup.CloseStreamWhenFinish = true;
                    backup.CreateBackupStream = () =>
                    {
                        return filesystem.CreateFile(fullpathFilename);
                    };
                    backup.StartBackup(stream, false);
                    // Blocks until the job has finished, so the mail step and "DONE." come after
                    // all writing.
                    backup.WaitForFinish();
                    if (canceled)
                        cleanupDone.Wait();

                    // Skipped when --noemail was given or the run was cancelled; the helper
                    // receives every exception the job collected.
                    if (!noemail && !canceled)
                        await backupUtils.NotifyBackupFailed(mailSenderService, fullpathFilename, backup.Exceptions);

                    logger.LogInformation("DONE.");
                }
            }
        }

        /// <summary>
        /// An empty list, or "ALL" as the first word (any case), turns on every part. Otherwise it
        /// starts with licence and FQDN off and sets one flag per known word; the other flags keep
        /// their BackupConfig defaults, and unknown words or repeats change nothing. Example:
        /// ["CH","ALL"] turns on only CallHistory, because ALL is checked only in first place.
        /// </summary>
        private static BackupConfig ParseOptions(string[] opts)
        {
            if (opts.Length == 0 || opts[0].Equals("ALL", System.StringComparison.OrdinalIgnoreCase))
            {
                return new BackupConfig()
                {
                    CallHistory = true,
                    FqdnAndCerts = true,
                    License = true,
                    PhoneFirmwares = true,
                    Prompts = true,
                    Recordings = true,
                    Voicemails = true
                };
            }
            else
            {
                var o = new BackupConfig()
                {
                    License = false,
                    FqdnAndCerts = false
                };

                foreach (var opt in opts)
                {
                    if (opt.Equals("CH", System.StringComparison.OrdinalIgnoreCase))
                    {
                        o.CallHistory = true;
                    }
                    else if (opt.Equals("LIC", System.StringComparison.OrdinalIgnoreCase))
                    {
                        o.License = true;
                    }
                    else if (opt.Equals("FQDN", System.StringComparison.OrdinalIgnoreCase))
                    {
                        o.FqdnAndCerts = true;
                    }
                    else if (opt.Equals("PROMPTS", System.StringComparison.OrdinalIgnoreCase))
                    {
                        o.Prompts = true;
                    }
                    else if (opt.Equals("FW", System.StringComparison.OrdinalIgnoreCase))
                    {
                        o.PhoneFirmwares = true;
                    }
                    else if (opt.Equals("REC", System.StringComparison.OrdinalIgnoreCase))
                    {
                        o.Recordings = true;
                    }
                    else if (opt.Equals("VM", System.StringComparison.OrdinalIgnoreCase))
                    {
                        o.Voicemails = true;
                    }
                }

                return o;
            }
        }
    }
}
