/*
 * Forwards FluentFTP log entries into a Microsoft.Extensions.Logging logger. It translates
 * FluentFTP trace levels into log levels and passes the message and exception through unchanged.
 */
using System;
using FluentFTP;
using Microsoft.Extensions.Logging;

namespace _BRIVOLIA.Filesystem.FTP
{
    // Adapter from Microsoft Logging system to FluentFTP
    internal class FtpLogger : IFtpLogger
    {
        #region Fields

        readonly ILogger adaptee;

        #endregion

        #region Constructor

        public FtpLogger(ILogger adaptee)
        {
            this.adaptee = adaptee;
        }

        #endregion

        #region Public methods

        public void Log(FtpLogEntry entry)
        {
            // The event id is left at its default, and the formatter returns the message string as
            // is, so no template parsing happens.
            this.adaptee.Log(
                ToLevel(entry.Severity),
                default,
                entry.Message,
                entry.Exception,
                (s, _) => s);
        }

        #endregion

        #region Private method

        private static LogLevel ToLevel(FtpTraceLevel s)
        {
            // Verbose maps down to Debug; any level without its own arm falls back to Information.
            return s switch
            {
                FtpTraceLevel.Verbose => LogLevel.Debug,
                FtpTraceLevel.Info => LogLevel.Information,
                FtpTraceLevel.Warn => LogLevel.Warning,
                FtpTraceLevel.Error => LogLevel.Error,
                _ => LogLevel.Information
            };
        }

        #endregion
    }
}
