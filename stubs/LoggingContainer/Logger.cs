// Stand-in for the logging container (namespace _Logger): a container that hands out named loggers,
// each writing its lines, prefixed with its name, to the LoggerNet log.
using Autofac;

namespace _Logger;

public enum LogLevel
{
    Trace,
    Debug,
    Info,
    Warn,
    Error
}

public class Logger
{
    /// <summary>
    /// The logger's name, put in front of each line.
    /// </summary>
    public string Value { get; set; }

    public void Write(LogLevel level, string message)
    {
        var line = "[" + Value + "] " + message;
        switch (level)
        {
            case LogLevel.Trace: LoggerNet.Log.Trace(line); break;
            case LogLevel.Debug: LoggerNet.Log.Debug(line); break;
            case LogLevel.Info: LoggerNet.Log.Info(line); break;
            case LogLevel.Warn: LoggerNet.Log.Warn(line); break;
            default: LoggerNet.Log.Error(line); break;
        }
    }
}

public static class Composition
{
    public static IContainer Kernel { get; } = Build();

    private static IContainer Build()
    {
        var builder = new ContainerBuilder();
        builder.RegisterType<Logger>();
        return builder.Build();
    }
}
