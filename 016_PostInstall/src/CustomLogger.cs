/*
 * Routes every log entry, at any level, into the shared LoggerNet log, prefixed with its category,
 * after passing the formatted message through the configured password filter; scopes are not
 * supported.
 */
using PostInstall.Logger;
using System;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace PostInstall;

class CustomLogger(string categoryName, CustomLoggerConfiguration config) : ILogger
{
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    {
        LoggerNet.Log.Write(logLevel, exception, $"[{categoryName}] {config.FilterPasswords(formatter(state, null))}");
    }
    public bool IsEnabled(LogLevel logLevel) => true;
    public IDisposable BeginScope<TState>(TState state) => null;
}
