using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Wm.Statistics;

/// <summary>
/// Measures a block of work: Measure starts a stopwatch and the returned scope logs the name and
/// the elapsed time when it is disposed.
/// </summary>
public static class TimingLogger
{
    public static IDisposable Measure(string name, ILogger log = null) => new Scope(name, log);

    private sealed class Scope : IDisposable
    {
        private readonly string _name;
        private readonly ILogger _log;
        private readonly Stopwatch _watch = Stopwatch.StartNew();

        public Scope(string name, ILogger log)
        {
            _name = name;
            _log = log;
        }

        public void Dispose()
        {
            _watch.Stop();
            _log?.LogDebug("{Name} took {Elapsed} ms", _name, _watch.ElapsedMilliseconds);
        }
    }
}
