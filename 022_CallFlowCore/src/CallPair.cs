/*
 * Declares the wrapper that pairs a phone system connection with a media dialogue so that
 * call-flow scripts can drive one call. It also implements the script host's log object. Lines
 * that scripts write go to a dedicated script logger rather than to the call's diagnostic logger.
 */
using CallFlow;
using global::CallFlow;
using Microsoft.Extensions.Logging;
using System;
using System.Runtime.CompilerServices;
using SOLLAVEX.Configuration;
using SOLLAVEX.PBXAPI;

namespace CallFlowCore
{
    /// <summary>
    /// Aggregates a SOLLAVEX.Configuration.ActiveConneciton and a qdialog to track the call state and 
    /// access call context properties. Also used to control state and access dtmf resiults
    /// associated with qdialog
    /// This call is created when
    ///     Origination is started (Call flow starting with CallFlowScript_Init)
    ///     Call flow processed with associated call pair is called on Inbound
    /// </summary>
    internal partial class CallPair :
        ActiveConnection,
        IOMSnapshot,
        IEquatable<object>,
        IDisposable,
        CallFlow.ICall,
        IScriptHostLogObject
    {
        /// <summary>
        /// This lock is static, so every call shares it. FireTerminated takes it to check and set
        /// the flag that allows only one delayed garbage-collection task at a time.
        /// </summary>
        private static readonly object _GCTaskSync = new object();

        public void Log(string message)
        {
            scriptLogger.LogInformation(message);
        }
    }
}
