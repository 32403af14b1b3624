/*
 * Sends the program's ILogger output to the LoggerNet log file (and, when asked, to the console
 * too, on standard error: standard output may carry the program's data, such as a backup written
 * to "-"): each line carries the logger's category.
 */
using LoggerNet;
using Microsoft.Extensions.Logging;

namespace _BRIVOLIA.Extension.Hosting;

public sealed class SimpleLoggerNetLoggerProvider : ILoggerProvider
{
    private readonly bool echoToConsole;

    public SimpleLoggerNetLoggerProvider(string logFilename, bool echoToConsole)
    {
        this.echoToConsole = echoToConsole;
        Log.Init(logFilename, 16384, Log.DefaultFormat);
    }

    public ILogger CreateLogger(string categoryName) => new Logger(categoryName, echoToConsole);

    public void Dispose() => Log.Close();

    private sealed class Logger(string category, bool echoToConsole) : ILogger
    {
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => LoggerNet.Log.IsEnabled(logLevel);

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;
            var message = $"{category}: {formatter(state, exception)}";
            LoggerNet.Log.Write(logLevel, exception, message);
            if (echoToConsole)
                Console.Error.WriteLine(exception == null ? message : message + Environment.NewLine + exception);
        }
    }
}
