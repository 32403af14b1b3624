/*
 * Entry point of the updater. It takes the global bin folder as its only argument, moves leftover
 * settings files, builds the logging and Autofac container, and then runs Updater while holding
 * two locks. A named event waits out a running Updater1, and the sync file lock in the bin folder
 * stops a second concurrent run. Exit codes are -2 for a missing argument, -1 when the sync file
 * is already locked, and 0 otherwise. The finally block signals the event and closes the log on
 * every path, including early returns.
 */
using Autofac;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using System.Runtime.Versioning;
using Updater2Db;

namespace Updater2
{
    [SupportedOSPlatform("windows")]
    class Program
    {
        private static EventWaitHandle? _gevt1;
        private static Mutex? _mtx1;

        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Parameter required: path to BRIVOLIA global bin folder");
                return -2;
            }

            string _globalBinPath = args[0];

            // Runs before the container and logger exist, so an exception here ends the process
            // without a log entry.
            MoveFiles(_globalBinPath);

            string log_path = Path.Combine(PathUtils.GetAppDataLogPath(), "Updater2.log");
            using var container = UpdaterHost.BuildContainer<Updater>(log_path);

            var _log = container.Resolve<ILogger<Program>>();

            // False means the event already existed, so another process created it; this run then
            // blocks until that process sets the event.
            if (!LockUpdater1Run())
            {
                _log.LogInformation("Waiting for exit of Updater1.exe");
                WaitForUpdater1Exit();
            }

            try
            {
                using (var sync = new InterProcessSync(Path.Combine(_globalBinPath, "3cxpbx.sync")))
                {
                    _log.LogInformation("Trying to lock 3cxpbx.sync");

                    // The lock is held for the whole DoWork call and is also handed to Updater;
                    // leaving the using block releases it.
                    if (!sync.AcquireLock())
                    {
                        _log.LogError("3cxpbx.sync is locked already by another application - exiting");
                        return -1;
                    }

                    var updater = container.Resolve<Updater>();
                    updater.DoWork(_globalBinPath, sync);
                }
            }
            finally  // for protection of failing before Updater initialization
            {
                UnlockUpdater1Run();
                LoggerNet.Log.Close();
            }

            return 0;
        }

        private static bool LockUpdater1Run()
        {
            if (!OperatingSystem.IsWindows())
            {
                // Named events are Windows-only in .NET: elsewhere Updater1 holds a named mutex of
                // the same name while it runs; taking it now means Updater1 is gone.
                _mtx1 = new Mutex(false, "brivoliaUpdater1");
                try { return _mtx1.WaitOne(0); }
                catch (AbandonedMutexException) { return true; }
            }
            ///
            /// If this event can't be created, then Updater1.exe is running and will able to provide normal update sync
            ///
            _gevt1 = new EventWaitHandle(false, EventResetMode.ManualReset, "brivoliaUpdater1", out bool nonExist);
            // nonExist is true only when this call created the event, meaning no other process had
            // it open.
            return nonExist;
        }

        private static void UnlockUpdater1Run()
        {
            if (_mtx1 != null)
            {
                _mtx1.ReleaseMutex();
                _mtx1.Close();
                return;
            }
            // Setting the manual-reset event releases every process waiting on it, not just one.
            _gevt1?.Set();
            _gevt1?.Close();
        }

        /// <summary>
        /// Wait until Updater1.exe signals that it has finished
        /// </summary>
        private static void WaitForUpdater1Exit()
        {
            if (_mtx1 != null)
            {
                try { _mtx1.WaitOne(); }
                catch (AbandonedMutexException) { }
                return;
            }
            _gevt1?.WaitOne();
        }

        /// <summary>
        /// Files that was saved in old global bin upon an update
        /// They need to reside in local app folder now
        /// </summary>
        /// <param name="_globalBinPath"></param>
        private static void MoveFiles(string _globalBinPath)
        {
            void DeleteIfExists(string filename)
            {
                if (File.Exists(Path.Combine(_globalBinPath, filename)))
                {
                    File.Delete(Path.Combine(_globalBinPath, filename));
                }
            }

            void MoveFile(string filename)
            {
                var sourceFile = Path.Combine(_globalBinPath, filename);
                var destFile = Path.Combine(PathUtils.GetAppDataBinPath(), filename);
                // A file already present in the app data bin wins, and the copy in the global bin
                // is then left where it is. Any .bak copy in the global bin is removed either way.
                if (File.Exists(sourceFile) && (!File.Exists(destFile)))
                {
                    File.Move(sourceFile, destFile);
                }

                DeleteIfExists(filename + ".bak");
            }

            MoveFile("BRIVOLIAPhoneSystem.ini");
            MoveFile("3cxmediaserver.ini");
            MoveFile("Objects.cls");

            DeleteIfExists("BRIVOLIAGatewayService.config.json");
            DeleteIfExists("BRIVOLIAGatewayService.config.json.bak");
        }
    }
}
