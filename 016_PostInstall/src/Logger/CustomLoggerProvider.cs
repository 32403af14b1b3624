/*
 * Picks a writable log file under the application data folder, then initialises the shared Log
 * with it. CreateLogger hands each category a CustomLogger that shares this provider's
 * configuration. When a size limit is configured, an existing file is kept and appended to, and
 * once it exceeds the limit it is moved to an ".old.log" copy. If no file can be opened after the
 * retries, Log is never initialised, but loggers are still created.
 */
using System;
using System.Globalization;
using System.IO;
using Microsoft.Extensions.Logging;
using GenericUtilsNet;
using LoggerNet;

namespace PostInstall.Logger
{
    class CustomLoggerProvider : ILoggerProvider
    {
        private readonly CustomLoggerConfiguration config;

        /// <summary>
        /// Example: default path ".../Logs/PbxConfigTool.log" with num 3 gives
        /// ".../Logs/PbxConfigTool.3.log".
        /// </summary>
        static string GetLogFilePathByNum(string defaultPath, int num)
        {
            return Path.Combine(Path.GetDirectoryName(defaultPath), Path.GetFileNameWithoutExtension(defaultPath) + "." + num.ToString(CultureInfo.InvariantCulture) + ".log");
        }

        public CustomLoggerProvider(CustomLoggerConfiguration config, IFileSystem fileSystem)
        {
            var sizeOfLogFile = config.MaxLogSize;
            this.config = config;

            string logfileName = string.IsNullOrEmpty(config.LogFileName) ?
            "PbxConfigTool.log" :
            config.LogFileName;

            string defaultLocation = Path.Combine(PathUtils.GetAppDataPath(), "Data", "Logs", logfileName);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(defaultLocation));
            }
            catch
            {
            }

            string loggerLocation = defaultLocation;
            bool success = false;
            int trynum = 0;
            //Try to open the log file, may fail because of permissions, if the hosted version has stopped and we are re-trying a restore.
            while (!success && trynum < 50)
            {
                try
                {
                    // Without a size limit the file is truncated on every start. With a limit,
                    // OpenOrCreate keeps the earlier content.
                    var fileMode = FileMode.Create;
                    if (sizeOfLogFile.HasValue)
                        fileMode = FileMode.OpenOrCreate;
                    // Tries to write to the file. If successfull it continues, otherwise retries.
                    using (var fileStream = new FileStream(loggerLocation, fileMode, FileAccess.Write, FileShare.Read)) { };
                    // Example: with a limit of 1000 and an existing file of 1500 bytes, "X.log" is
                    // copied over "X.old.log" and then deleted.
                    if (sizeOfLogFile.HasValue && new FileInfo(loggerLocation).Length > sizeOfLogFile.Value)
                    {
                        File.Copy(loggerLocation, Path.ChangeExtension(loggerLocation, ".old.log"), true);
                        File.Delete(loggerLocation);
                    }
                    success = true;
                }
                catch (ArgumentException)
                {
                    trynum++;
                    loggerLocation = GetLogFilePathByNum(defaultLocation, trynum);
                }
                catch (IOException)
                {
                    trynum++;
                    loggerLocation = GetLogFilePathByNum(defaultLocation, trynum);
                }
                catch (NotSupportedException)
                {
                    trynum++;
                    loggerLocation = GetLogFilePathByNum(defaultLocation, trynum);
                }
                catch (UnauthorizedAccessException)
                {
                    trynum++;
                    loggerLocation = GetLogFilePathByNum(defaultLocation, trynum);
                }
            };

            if (!success)
                return;

            // Passes 10 * 1024 = 10240 as the size argument, independent of the configured
            // MaxLogSize.
            Log.Init(loggerLocation, LogMaxSizeInKb, "%yyyy%/%MM%/%dd% %HH%:%mm%:%ss%.%fff%|%TID%|%SEV%| ");
        }

        public ILogger CreateLogger(string categoryName)
        {
            return new CustomLogger(categoryName, config);
        }

        public void Dispose()
        {
        }
        static int LogMaxSizeInKb { get { return 10 * 1024; } }
    }
}
