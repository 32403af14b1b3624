/*
 * Passes the client library's log calls to the host's logging at the matching level. ForType makes
 * a new adapter with a logger whose category is named after the type and shares the same factory,
 * so per-type loggers stay within the host's logging setup.
 */
using System;
using Microsoft.Extensions.Logging;
using Google.Apis.Logging;

namespace Integration.Google;

internal class GoogleLogger : global::Google.Apis.Logging.ILogger
{
    private Microsoft.Extensions.Logging.ILogger _logger;
    private ILoggerFactory _loggerFactory;

    public GoogleLogger(Microsoft.Extensions.Logging.ILogger logger, ILoggerFactory loggerFactory)
    {
        _logger = logger;
        _loggerFactory = loggerFactory;
    }

    /// <summary>
    /// Reports debug as off to the library, whatever the host's level; Debug calls that still
    /// arrive are forwarded.
    /// </summary>
    public bool IsDebugEnabled => false;

    public void Debug(string message, params object[] formatArgs)
    {
        _logger.LogDebug(message, formatArgs);
    }

    public void Error(Exception exception, string message, params object[] formatArgs)
    {
        _logger.LogError(exception, message, formatArgs);
    }

    public void Error(string message, params object[] formatArgs)
    {
        _logger.LogError(message, formatArgs);
    }

    public global::Google.Apis.Logging.ILogger ForType(Type type)
    {
        // The category name is the type's ToString text, which for most types is its full name
        // with namespace.
        return new GoogleLogger(_loggerFactory.CreateLogger(type.ToString()), _loggerFactory);
    }

    public global::Google.Apis.Logging.ILogger ForType<T>()
    {
        return new GoogleLogger(_loggerFactory.CreateLogger<T>(), _loggerFactory);
    }

    public void Info(string message, params object[] formatArgs)
    {
        _logger.LogInformation(message, formatArgs);
    }

    public void Warning(string message, params object[] formatArgs)
    {
        _logger.LogWarning(message, formatArgs);
    }
}
