/*
 * Gives scripts a logging console that forwards each call to the script logger at the matching
 * level, passing the format and arguments through as a message template.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics.CodeAnalysis;

namespace CallFlowCore
{
    partial class CallPair
    {
        public void Debug( [StringSyntax( "CompositeFormat" )] string format, params object[] data )
        {
            scriptLogger.LogDebug( format, data );
        }
        public void Warn( [StringSyntax( "CompositeFormat" )] string format, params object[] data )
        {
            scriptLogger.LogWarning( format, data );
        }
        public void Critical( [StringSyntax( "CompositeFormat" )] string format, params object[] data )
        {
            scriptLogger.LogCritical( format, data );
        }
        public void Error( [StringSyntax( "CompositeFormat" )] string format, params object[] data )
        {
            scriptLogger.LogError( format, data );
        }
        public void Info( [StringSyntax( "CompositeFormat" )] string format, params object[] data )
        {
            scriptLogger.LogInformation( format, data );
        }
        /// <summary>
        /// Logged at error level with a fixed message, so the exception object carries the details.
        /// </summary>
        public void Exception( Exception ex )
        {
            scriptLogger.LogError( ex, "Exception" );
        }
        public void Trace( [StringSyntax( "CompositeFormat" )] string format, params object[] data )
        {
            scriptLogger.LogTrace( format, data );
        }
    }
}
