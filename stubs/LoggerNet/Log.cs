// Stand-in for the logging library LoggerNet: the static Log the back end writes to. Lines go to
// one file, by default <log folder>/<program>.log in the log folder of GenericUtilsNet.PathUtils,
// or the file given to Init; a file that grows past its size limit is moved to <file>.old.
using System;
using System.Globalization;
using System.IO;
using System.Text;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;

namespace LoggerNet
{
    public static class Log
    {
        public const string DefaultFormat = "%yyyy%/%MM%/%dd% %HH%:%mm%:%ss%.%fff%|%TID%|%SEV%| ";
        static readonly object _sync = new object();
        static StreamWriter _writer;
        static string _fileName;
        static long _maxSize = 16384L * 1024;
        static string _format = DefaultFormat;

        /// <summary>Sends the following lines to <paramref name="fileName"/>, kept under <paramref name="maxSizeKb"/> KB;
        /// <paramref name="format"/> is the line prefix (%yyyy% %MM% %dd% %HH% %mm% %ss% %fff% %TID% %SEV%).</summary>
        public static void Init(string fileName, int maxSizeKb, string format)
        {
            lock (_sync)
            {
                CloseWriter();
                _fileName = Path.GetFullPath(fileName);
                _maxSize = maxSizeKb > 0 ? maxSizeKb * 1024L : long.MaxValue;
                _format = format ?? DefaultFormat;
            }
        }

        public static void Close()
        {
            lock (_sync)
                CloseWriter();
        }

        public static bool IsEnabled(LogLevel level) => level != LogLevel.None;

        public static void Write(LogLevel level, Exception exception, string message)
        {
            if (!IsEnabled(level))
                return;
            if (exception != null)
                message = string.IsNullOrEmpty(message) ? exception.ToString() : message + Environment.NewLine + exception;
            WriteLine(level, message);
        }

        public static void Trace(string format, params object[] args) => Write(LogLevel.Trace, format, args);
        public static void Debug(string format, params object[] args) => Write(LogLevel.Debug, format, args);
        public static void DebugOnly(string format, params object[] args) => Write(LogLevel.Debug, format, args);
        public static void Info(string format, params object[] args) => Write(LogLevel.Information, format, args);
        public static void Warn(string format, params object[] args) => Write(LogLevel.Warning, format, args);
        public static void Error(string format, params object[] args) => Write(LogLevel.Error, format, args);
        public static void Exception(Exception exception) => Write(LogLevel.Error, exception, null);

        static void Write(LogLevel level, string format, object[] args)
        {
            if (!IsEnabled(level))
                return;
            string message = format ?? string.Empty;
            if (args != null && args.Length > 0)
            {
                try { message = string.Format(CultureInfo.InvariantCulture, message, args); }
                catch (FormatException) { message = message + " " + string.Join(", ", args); }
            }
            WriteLine(level, message);
        }

        static void WriteLine(LogLevel level, string message)
        {
            lock (_sync)
            {
                try
                {
                    var writer = Writer();
                    writer.Write(Prefix(level));
                    writer.WriteLine(message);
                    writer.Flush();
                    if (writer.BaseStream.Length > _maxSize)
                    {
                        CloseWriter();
                        File.Move(_fileName, _fileName + ".old", true);
                    }
                }
                catch (IOException)
                {
                    CloseWriter(); // the line is lost; the next one reopens the file
                }
                catch (UnauthorizedAccessException)
                {
                    CloseWriter();
                }
            }
        }

        static StreamWriter Writer()
        {
            if (_writer != null)
                return _writer;
            _fileName ??= Path.Combine(PathUtils.GetAppDataLogPath(),
                Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? AppDomain.CurrentDomain.FriendlyName) + ".log");
            Directory.CreateDirectory(Path.GetDirectoryName(_fileName));
            var stream = new FileStream(_fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            return _writer = new StreamWriter(stream, new UTF8Encoding(false));
        }

        static void CloseWriter()
        {
            _writer?.Dispose();
            _writer = null;
        }

        static string Prefix(LogLevel level)
        {
            var now = DateTime.Now;
            return new StringBuilder(_format)
                .Replace("%yyyy%", now.ToString("yyyy", CultureInfo.InvariantCulture))
                .Replace("%MM%", now.ToString("MM", CultureInfo.InvariantCulture))
                .Replace("%dd%", now.ToString("dd", CultureInfo.InvariantCulture))
                .Replace("%HH%", now.ToString("HH", CultureInfo.InvariantCulture))
                .Replace("%mm%", now.ToString("mm", CultureInfo.InvariantCulture))
                .Replace("%ss%", now.ToString("ss", CultureInfo.InvariantCulture))
                .Replace("%fff%", now.ToString("fff", CultureInfo.InvariantCulture))
                .Replace("%TID%", Environment.CurrentManagedThreadId.ToString("D5", CultureInfo.InvariantCulture))
                .Replace("%SEV%", Severity(level))
                .ToString();
        }

        static string Severity(LogLevel level) => level switch
        {
            LogLevel.Trace => "T",
            LogLevel.Debug => "D",
            LogLevel.Information => "I",
            LogLevel.Warning => "W",
            LogLevel.Error => "E",
            _ => "C",
        };
    }
}
