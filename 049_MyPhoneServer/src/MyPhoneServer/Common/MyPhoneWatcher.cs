/*
 * Times a block of work for debug logging. Created in a using statement, it logs a started message
 * and starts a stopwatch, and Dispose logs the elapsed milliseconds. When Debug logging is off,
 * nothing is formatted, logged or timed.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.Text;

namespace MyPhoneServer.Common
{
    internal class MyPhoneWatcher : IDisposable
    {
        readonly ILogger Log;
        readonly string _formatString;
        readonly Stopwatch _watch = new Stopwatch();

        public MyPhoneWatcher(ILogger Log, [System.Diagnostics.CodeAnalysis.StringSyntax(System.Diagnostics.CodeAnalysis.StringSyntaxAttribute.CompositeFormat)] string formatString, params object[] prms)
        {
            this.Log = Log;
            // we do not want to use formatting in non debug environments
            if (Log.IsEnabled(LogLevel.Debug))
            {
                // Formatted once here, so the same text appears in both the start and finish
                // messages.
                _formatString = string.Format(formatString, prms);
                Log.LogDebug("{Message} started", _formatString);
                _watch.Start();
            }
            else
            {
                _formatString = string.Empty;
            }
        }

        public void Dispose()
        {
            if (Log.IsEnabled(LogLevel.Debug))
            {
                _watch.Stop();
                Log.LogDebug("{Message} processed in {Elapsed} ms", _formatString, _watch.ElapsedMilliseconds);
            }
        }
    }
}
