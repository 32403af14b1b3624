/*
 * Downloads an update archive from the URL given as the first command-line argument, optionally
 * checks its hash against a second argument, extracts it, and launches Updater2 from the extracted
 * tree. Main first takes a cross-process lock so only one instance runs, then opens an appended
 * log. DoWork then empties the Updates folder and blocks on MainThread, which retries the download
 * up to ten times before unzipping and starting the next stage. Each exit path writes a state code
 * to updater.result through DumpResult, and the lock is released in Main's finally block even
 * after failures.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SharpCompress.Common;
using SharpCompress.Readers;
using GenericUtilsNet;
using Console = System.Console;

namespace Updater1
{
    class Program
    {
        /// <summary>
        /// The enum names are written as text on the STATE line of updater.result; InProgress marks
        /// a successful handoff to Updater2, not an error.
        /// </summary>
        enum ErrorCodes
        {
            InProgress = 0,
            Folder = 1,
            Download = 2,
            Unzip = 3,
            Updater2Invalid = 4,
            Updater1AlreadyStarted = 5,
            Unknown = 6
        }

        /// <summary>
        /// Folder of the running assembly, set in DoWork and passed quoted to Updater2 as its only
        /// argument.
        /// </summary>
        static string _globalBin;
        /// <summary>
        /// Null until Main opens the log; WriteLine uses it directly, so WriteLine must not be
        /// called before that point.
        /// </summary>
        private static StreamWriter _swLog;
        /// <summary>
        /// Stays null when no second argument is given, and then IsChecksumOK accepts any
        /// downloaded file.
        /// </summary>
        private static string _checksumToCheck;
        /// <summary>
        /// LockUpdater1Run sets only one of these two handles, depending on the OS, and
        /// UnlockUpdater1Run tells which one by checking _mtx1.
        /// </summary>
        private static EventWaitHandle _gevt1;
        private static Mutex _mtx1;

        /// <summary>
        /// Byte thresholds used by GetSpeedString to pick a unit.
        /// </summary>
        private const long oneGb = 1024 * 1024 * 1024;
        private const long oneMb = 1024 * 1024;
        private const long oneKb = 1024;

        /// <summary>
        /// Returns 0 once Updater2 is started, -1 for handled failures or when another instance
        /// holds the lock, and -2 for an exception that reaches Main.
        /// </summary>
        static int Main(string[] args)
        {
            if (!LockUpdater1Run())
            {
                Console.WriteLine("updater1 is already started");
                DumpResult(ErrorCodes.Updater1AlreadyStarted, "updater1 is already started");
                return -1;
            }

            int ret = 0;
            try
            {
                // OpenOrCreate plus a seek to the end makes each run append to the log, and
                // FileShare.Read lets other processes read it meanwhile.
                var fs = File.Open(Path.Combine(PathUtils.GetAppDataLogPath(), "Updater1.log"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                fs.Seek(0, SeekOrigin.End);
                _swLog = new StreamWriter(fs);
                // DoWork deletes this Updates folder recursively before downloading into it.
                ret = DoWork(args, Path.Combine(PathUtils.GetAppDataPath(), "Data", "Updates"));
                Console.Out.Flush();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                DumpResult(ErrorCodes.Unknown, exc: ex);
                ret = -2;
            }
            finally
            {
                _swLog?.Close();
                UnlockUpdater1Run();
            }
            return ret;
        }

        /// <summary>
        /// Returns true when this process holds the guard. On Windows the createdNew flag is false
        /// if another process already created an event with this name. Elsewhere WaitOne(0) returns
        /// at once, and a mutex abandoned by an exited owner counts as acquired.
        /// </summary>
        private static bool LockUpdater1Run()
        {
            if (!OperatingSystem.IsWindows())
            {
                // Named events are Windows-only in .NET: elsewhere a named mutex, held while this
                // process runs, is the cross-process guard (Updater2 waits on the same name).
                _mtx1 = new Mutex(false, "brivoliaUpdater1");
                try { return _mtx1.WaitOne(0); }
                catch (AbandonedMutexException) { return true; }
            }
            // Manual-reset and created unsignaled; UnlockUpdater1Run sets it so that anything
            // waiting on this name is released when this run ends.
            _gevt1 = new EventWaitHandle(false, EventResetMode.ManualReset, "brivoliaUpdater1", out bool IsOK);
            return IsOK;
        }

        /// <summary>
        /// Called from Main's finally block. A mutex can only be released by the thread that owns
        /// it, and Main's thread both acquired it and blocks on .Result in DoWork, so the release
        /// happens on that same thread.
        /// </summary>
        private static void UnlockUpdater1Run()
        {
            if (_mtx1 != null)
            {
                _mtx1.ReleaseMutex();
                _mtx1.Close();
                return;
            }
            _gevt1.Set();
            _gevt1.Close();
        }

        /// <summary>
        /// Overwrites updater.result instead of appending, so only the last state of a run
        /// survives. For example, a successful run leaves STATE:InProgress. Errors are swallowed so
        /// that reporting cannot replace the failure being reported. The colons in the date format
        /// are escaped so they stay literal under any culture's time separator.
        /// </summary>
        private static void DumpResult(ErrorCodes code, string message = default, Exception exc = default)
        {
            try
            {
                StringBuilder sb = new();
                sb.AppendLine("STATE:" + code.ToString());
                sb.AppendLine("DATE:" + DateTime.Now.ToString("yyyy-MM-dd HH\\:mm\\:ss"));
                sb.AppendLine("PROCESS:updater1.exe");
                if (message != null)
                    sb.AppendLine("MESSAGE:" + message);
                if (exc != null)
                    sb.AppendLine("EXCEPTION:" + exc?.ToString());

                File.WriteAllText(Path.Combine(PathUtils.GetAppDataLogPath(), "updater.result"), sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// A missing URL throws, which Main reports as Unknown and returns -2; the optional second
        /// argument becomes the expected checksum.
        /// </summary>
        private static int DoWork(string[] args, string folder)
        {
            string DownloadUrl;
            if (args.Length > 0)
                DownloadUrl = args[0];
            else
                throw new Exception("Update link not provided");

            if (args.Length > 1)
                _checksumToCheck = args[1];

            string tmpFile = Path.Combine(folder, "servicepack.zip");

            // A failure to delete or recreate the folder is reported as the Folder code before any
            // network access.
            WriteLine("Cleaning folder " + folder);
            try
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
                Directory.CreateDirectory(folder);
            }
            catch (Exception ex)
            {
                WriteLine(ex.ToString());
                DumpResult(ErrorCodes.Folder, exc: ex);
                return -1;
            }

            _globalBin = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Blocking on .Result keeps Main's thread busy until the whole update finishes.
            // MainThread catches exceptions inside its own try block.
            return MainThread(DownloadUrl, tmpFile).Result;
        }

        private static async Task<int> MainThread(string DownloadFrom, string DownloadTo)
        {
            WriteLine("SP link: " + DownloadFrom);
            bool isOK = false;

            // UserInteractive can be true while output is redirected, so reading CursorLeft is
            // used as a probe; if it throws, the plain SimpleDownload path is used instead of the
            // progress display.
            bool cursorAvailable = Environment.UserInteractive;
            if (cursorAvailable)
            {
                try
                {
                    var _ = Console.CursorLeft;
                }
                catch
                {
                    cursorAvailable = false;
                }
            }

            using HttpClient client = new();
            client.DefaultRequestHeaders.UserAgent.ParseAdd(StaticVersion.UserAgent);

            try
            {
                string dirTo = Path.GetDirectoryName(DownloadTo);
                // At most ten attempts. Each one recreates the folder and deletes any partial file
                // before requesting again. After failed attempt i the wait is (i+1) seconds, so 1
                // s, then 2 s, and so on. A non-success HTTP status throws out of the loop to the
                // outer catch rather than being retried.
                for (int i = 0; i < 10; i++)
                {
                    Directory.CreateDirectory(dirTo);
                    if (File.Exists(DownloadTo))
                        File.Delete(DownloadTo);

                    // ResponseHeadersRead lets the body be streamed to disk instead of buffered
                    // whole in memory.
                    using var resp = await client.GetAsync(DownloadFrom, HttpCompletionOption.ResponseHeadersRead);
                    if (!resp.IsSuccessStatusCode)
                        throw new Exception($"Server returned error code {resp.StatusCode}");

                    // Becomes -1 when the server sends no Content-Length, and both download
                    // helpers then skip their length check.
                    var len = resp.Content.Headers.ContentLength ?? -1;
                    using var from = await resp.Content.ReadAsStreamAsync();
                    if (cursorAvailable)
                        isOK = await DownloadFile(from, DownloadTo, len);
                    else
                        isOK = await SimpleDownload(from, DownloadTo, len);

                    // The checksum is computed only when the download itself reported success.
                    isOK = isOK && IsChecksumOK(DownloadTo);
                    if (isOK)
                        break;

                    await Task.Delay((i + 1) * 1000);
                    WriteLine("Trying to download file again. Attempt #{0}", i.ToString());
                }

                if (!isOK)
                {
                    DumpResult(ErrorCodes.Download, "Cannot download file " + DownloadFrom);
                    return -1;
                }

                // Extraction goes into the same Updates folder as the zip, which is where
                // StartUpdater2 looks for Updater2.exe.
                if (!await UnzipFiles(DownloadTo))
                {
                    DumpResult(ErrorCodes.Unzip, "Cannot unzip file " + DownloadTo);
                    return -1;
                }

                return StartUpdater2(dirTo);
            }
            catch (Exception ex)
            {
                WriteLine("Exception:" + ex.ToString());
                DumpResult(ErrorCodes.Unknown, exc: ex);
                return -1;
            }
        }

        /// <summary>
        /// The comparison ignores case, so upper- and lower-case hex digits of the expected value
        /// both match.
        /// </summary>
        private static bool IsChecksumOK(string file)
        {
            if (_checksumToCheck == null)
                return true;

            string checksum = GetHash(file);
            WriteLine("Checksum of downloaded file: {0}, Expected: {1}", checksum, _checksumToCheck);
            return checksum.Equals(_checksumToCheck, StringComparison.OrdinalIgnoreCase);
        }

        private static string GetHash(string file)
        {
            using FileStream fs = File.OpenRead(file);
            return Utilities.CalcMD5Hash(fs, true);
        }

        /// <summary>
        /// Looks for Programs/Bin/Updater2.exe inside the extracted tree and passes the install
        /// folder in quotes so paths with spaces stay one argument. It returns 0 as soon as the
        /// process starts, without waiting for it.
        /// </summary>
        private static int StartUpdater2(string downloadToFolder)
        {
            WriteLine("Starting updater2.exe");
            try
            {
                string updater2 = Path.Combine(downloadToFolder, "Programs", "Bin", "Updater2.exe");
                // The zip keeps no file modes: elsewhere than on Windows the start file is made executable
                if (!OperatingSystem.IsWindows() && File.Exists(updater2))
                    File.SetUnixFileMode(updater2, File.GetUnixFileMode(updater2) | UnixFileMode.UserExecute);
                Process.Start(new ProcessStartInfo(updater2, "\"" + _globalBin + "\"")
                {
                    UseShellExecute = true,
                });
                DumpResult(ErrorCodes.InProgress, "Updater2 is started");
                return 0;
            }
            catch (Exception ex)
            {
                WriteLine(ex.ToString());
                DumpResult(ErrorCodes.Updater2Invalid, exc: ex);
                return -1;
            }
        }

        /// <summary>
        /// Copies the whole stream, then compares the size on disk with Content-Length. For
        /// example, 9,500,000 bytes written against 10,000,000 expected returns false, and the
        /// caller retries.
        /// </summary>
        private static async Task<bool> SimpleDownload(Stream from, string fileTo, long expectedLength)
        {
            WriteLine("Downloading new version...");
            try
            {
                using (var bw = File.Open(fileTo, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    await from.CopyToAsync(bw);
                    await bw.FlushAsync();
                }
                WriteLine("Done");
                FileInfo fi = new(fileTo);
                if (expectedLength >= 0 && fi.Length != expectedLength)
                {
                    WriteLine("File downloading was interrupted");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                WriteLine("Cannot download file. Exception:" + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Reads 80 KB blocks and redraws progress at the saved cursor position about once a
        /// second, overwriting the same line. Speed is in bytes per millisecond. For example,
        /// 5,000,000 bytes after 2,000 ms gives 2,500 bytes/ms, shown as 2.4 Mb/sec after the
        /// ×1000. With 20,000,000 expected, the remaining 15,000,000 bytes take 6,000 ms, shown as
        /// 00:00:06.
        /// </summary>
        private static async Task<bool> DownloadFile(Stream from, string fileTo, long expectedLength)
        {
            WriteLine("Downloading new version... ");

            byte[] buf = new byte[1024 * 80];
            long total = 0;
            long prevMsecs = 0;
            Stopwatch sw = new();

            try
            {
                var x = Console.CursorLeft; var y = Console.CursorTop;
                using (BinaryWriter bw = new(File.Open(fileTo, FileMode.Create, FileAccess.Write, FileShare.Read)))
                {
                    sw.Start();

                    while (from.CanRead)
                    {
                        int rd = await from.ReadAsync(buf);

                        if (rd == 0)
                            break;

                        bw.Write(buf, 0, rd);
                        total += rd;

                        if (sw.ElapsedMilliseconds - prevMsecs > 1000)
                        {
                            Console.SetCursorPosition(x, y);

                            double percent = (double)total / expectedLength;
                            prevMsecs = sw.ElapsedMilliseconds;
                            double speed = (double)total / prevMsecs;
                            TimeSpan timeEstimated = TimeSpan.FromMilliseconds(((expectedLength - total) / speed));
                            Console.Write($"Progress: {percent.ToString("P"),-8}   Rate: {GetSpeedString(speed * 1000),-8}   Estimated: {timeEstimated.ToString(@"hh\:mm\:ss")}     ");
                        }
                    }
                    sw.Stop();
                    bw.Flush();
                }
                WriteLine(" Done");
                // total counts the bytes actually read, so a stream that ends early fails this
                // check and triggers a retry.
                if (expectedLength >= 0 && total != expectedLength)
                {
                    WriteLine("");
                    WriteLine("File downloading was interrupted");
                    return false;
                }
            }
            catch (Exception ex)
            {
                WriteLine("");
                WriteLine("Cannot download file. Exception:" + ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs synchronously and wraps its result in a completed task. ReaderFactory detects the
        /// archive type from the stream, and ExtractFullPath recreates the archive's folder
        /// structure under dirTo.
        /// </summary>
        private static Task<bool> UnzipFiles(string file)
        {
            WriteLine("Unzipping service pack...");
            try
            {
                string dirTo = Path.GetDirectoryName(file);

                using (var x = File.OpenRead(file))
                {
                    using var reader = ReaderFactory.Open(x);
                    reader.WriteAllToDirectory(dirTo, new ExtractionOptions
                    {
                        ExtractFullPath = true,
                        PreserveFileTime = true,
                    });
                }
            }
            catch (Exception ex)
            {
                WriteLine("Cannot unzip file " + Path.GetFileName(file) + ". Exception:" + ex.ToString());
                return Task.FromResult(false);
            }
            return Task.FromResult(true);
        }

        /// <summary>
        /// Uses the largest unit that the value strictly exceeds. For example, 1536 gives 1.5
        /// Kb/sec, while exactly 1024 stays in bytes/sec.
        /// </summary>
        private static string GetSpeedString(double speed)
        {
            string speedStr;
            if (speed > oneGb)
                speedStr = (speed / oneGb).ToString("N1") + " Gb/sec";
            else if (speed > oneMb)
                speedStr = (speed / oneMb).ToString("N1") + " Mb/sec";
            else if (speed > oneKb)
                speedStr = (speed / oneKb).ToString("N1") + " Kb/sec";
            else
                speedStr = speed.ToString("N1") + " bytes/sec";
            return speedStr;
        }

        /// <summary>
        /// Formats only when arguments are given, so a message containing braces and no arguments
        /// is printed unchanged. Each log line gets a timestamp and a four-digit managed thread id
        /// and is flushed at once, so the log keeps every line written before a crash.
        /// </summary>
        private static void WriteLine(string msg, params string[] args)
        {
            Console.WriteLine(args.Length == 0 ? msg : string.Format(msg, args));
            _swLog.Write($"{DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff")}|{Environment.CurrentManagedThreadId:D4}| ");
            _swLog.WriteLine(args.Length == 0 ? msg : string.Format(msg, args));
            _swLog.Flush();
        }
    }
}
