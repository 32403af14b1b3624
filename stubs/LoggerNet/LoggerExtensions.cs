// Stand-in for the logging library LoggerNet: its ILogger extension that logs a caught exception
// with the place it was caught at.
using System;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace LoggerNet
{
    public static class LoggerExtensions
    {
        public static void LogException(this ILogger logger, Exception exception, [CallerMemberName] string context = "", [CallerLineNumber] int line = 0)
        {
            logger?.LogError(exception, "Exception in {Context} (line {Line}): {Message}", context, line, exception?.Message);
        }
    }
}
