/*
 * Declares the wrapper that pairs a phone system connection with a media dialogue so that
 * call-flow scripts can drive one call. It also implements the script host's log object. Lines
 * that scripts write go to a dedicated script logger rather than to the call's diagnostic logger.
 */
using CallFlow;
using global::CallFlow;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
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

        /// <summary>Set while a delayed garbage collection after a hang-up is pending.</summary>
        private static bool GCTaskRunning;

        /// <summary>Numbers the route requests of all calls (scriptinghost.N).</summary>
        private static int RequestTargetID;

        private static int currentRecording;

        private static int CurrentPromptID;

        private readonly PhoneSystem ps;
        private readonly ILogger logger;
        private readonly ILogger scriptLogger;

        private ActiveConnection connection;

        /// <summary>The media dialogue of the call (S_QCALLDIALOG statistics).</summary>
        internal Statistics qdialogue;

        private string _capturedID;
        private readonly CallerInfo myCaller;

        /// <summary>Return points of the flows that called other flows (Call/Return).</summary>
        private readonly Stack<ReturnPoint> stack = new();

        private readonly Lazy<CancellationTokenSource> MediaCancellationTokenSource = new(() => new CancellationTokenSource());

        public ICallHandler CallHandler { get; set; }

        public LocalRecordingState LocalRecordingState { get; set; }

        public Stream LocalRecordingStream { get; private set; }

        private bool IgnoreDTMF;
        private Action<bool> RerouteComplete;
        private string currentRouteID;
        private int lastprompt;
        private Action<bool> lastfinished;
        private PlayPromptOptions lastPlayPromptOptions;
        private string last_requested_file;
        private bool backgroundmusic;
        private bool answered;
        private bool started;
        private Action<bool> record_started_callback;

        public CallPair(IPhoneSystem ps, ILoggerFactory loggerFactory)
        {
            this.ps = (PhoneSystem)ps;
            logger = loggerFactory.CreateLogger<CallPair>();
            scriptLogger = loggerFactory.CreateLogger("CallFlow.Script");
            myCaller = new CallerInfo(this);
        }

        /// <summary>The phone system as the call interface gives it to the call-flow components.</summary>
        PhoneSystem ICall.PS => ps;

        /// <summary>One call pair per connection and dialogue: equal when they hold the same ones.</summary>
        public override bool Equals(object obj) =>
            obj is CallPair other && ReferenceEquals(this, other)
            || obj is CallPair pair && connection is not null && connection.Equals(pair.connection) && Equals(qdialogue, pair.qdialogue);

        public override int GetHashCode() => connection?.ID ?? 0;

        /// <summary>The calling party as its connection reports it, with the data attached to the call.</summary>
        private sealed class CallerInfo(CallPair call) : ICallerInfoEx
        {
            public ActiveConnection CallerConnection { get; set; }

            public string CallerID => CallerConnection?.ExternalParty is { Length: > 0 } number ? number : CallerConnection?.DN?.Number ?? "";

            public string CallerName => this["caller_name"];

            public string DIDName => this["did_name"];

            public string CalledNumber => call.Connection?.DialedNumber ?? "";

            public DN DN => CallerConnection?.DN;

            public string this[string name] => CallerConnection?[name] ?? call.Connection?[name] ?? "";
        }

        public void Log(string message)
        {
            scriptLogger.LogInformation(message);
        }
    }
}
