/*
 * Writes one log line per run at a chosen severity and then lets the flow continue at once. When a
 * text handler is set, Text is recomputed from it on each run before logging. Level picks which
 * logFormatter method receives the text. Both Start overloads share the same synchronous step, and
 * every event handler reports MoveToNextComponent, so the component never holds the flow in a
 * waiting state.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CallFlow.CFD
{
    public class LoggerComponent : AbsComponent
    {
        /// <summary>
        /// Severity choices, ordered from most to least severe; each value maps to the logFormatter
        /// method of the same name in ExecuteStart.
        /// </summary>
        public enum LogLevels
        {
            Critical,
            Error,
            Warn,
            Info,
            Debug,
            Trace
        }

        #region Public Properties
        /// <summary>
        /// Severity used for the line; Info when not set.
        /// </summary>
        public LogLevels Level { get; set; } = LogLevels.Info;

        /// <summary>
        /// Text to log. It starts empty, so with no handler and no assignment an empty line is
        /// logged. A handler set through TextHandler overwrites this value on every run.
        /// </summary>
        public string Text { get; set; } = string.Empty;

        #endregion

        #region Public Methods

        public LoggerComponent(string name, ICallflow callflow, ICall myCall, string logHeader) :
            base(name, callflow, myCall, logHeader)
        {
        }

        #endregion

        #region Private members

        private StringExpressionHandler textHandler;
        
        /// <summary>
        /// Write-only; when left null, ExecuteStart logs the current Text unchanged.
        /// </summary>
        public StringExpressionHandler TextHandler { set => textHandler = value; }

        /// <summary>
        /// Runs the whole job synchronously: refresh Text, log it, and report that the next
        /// component may start. The handler is called on every run, so a value that changes between
        /// runs is logged fresh each time.
        /// </summary>
        private EventResults ExecuteStart()
        {
            if(textHandler != null)
            {
                Text = textHandler();
            }
            // Every enum member has a case; a Level cast from a number outside the enum matches
            // none, so nothing is logged while the flow still moves on.
            switch(Level)
            {
                case LogLevels.Critical:
                    logFormatter.Critical(Text);
                    break;
                case LogLevels.Error:
                    logFormatter.Error(Text);
                    break;
                case LogLevels.Warn:
                    logFormatter.Warn(Text);
                    break;
                case LogLevels.Info:
                    logFormatter.Info(Text);
                    break;
                case LogLevels.Debug:
                    logFormatter.Debug(Text);
                    break;
                case LogLevels.Trace:
                    logFormatter.Trace(Text);
                    break;
            }
            return EventResults.MoveToNextComponent;
        }
        #endregion

        #region Public overrides
        
        /// <summary>
        /// Both Start overloads do the same work, since logging needs neither the timer nor the
        /// prompt queue.
        /// </summary>
        public override Task<EventResults> Start(Dictionary<string, Variable> variableMap)
        {
            return Task.FromResult(ExecuteStart());
        }

        public override Task<EventResults> Start(
            TimerManager timerManager,
            Dictionary<string, Variable> variableMap,
            TempWavFileManager tempWavFileManager,
            PromptQueue promptQueue
        )
        {
            return Task.FromResult(ExecuteStart());
        }

        public override Task<EventResults> OnDTMFReceived(
            TimerManager timerManager,
            Dictionary<string, Variable> variableMap,
            TempWavFileManager tempWavFileManager,
            PromptQueue promptQueue,
            char digit
        )
        {
            return IgnoreDTMFReceivedEventWithResult(digit, EventResults.MoveToNextComponent);
        }

        public override Task<EventResults> OnPromptPlayed(
            TimerManager timerManager,
            Dictionary<string, Variable> variableMap,
            TempWavFileManager tempWavFileManager,
            PromptQueue promptQueue
        )
        {
            return IgnoreEventWithResult(nameof(OnPromptPlayed), EventResults.MoveToNextComponent);
        }

        public override Task<EventResults> OnTransferFailed(
            TimerManager timerManager,
            Dictionary<string, Variable> variableMap,
            TempWavFileManager tempWavFileManager,
            PromptQueue promptQueue
        )
        {
            return IgnoreEventWithResult(nameof(OnTransferFailed), EventResults.MoveToNextComponent);
        }

        public override Task<EventResults> OnMakeCallResult(
            TimerManager timerManager,
            Dictionary<string, Variable> variableMap,
            TempWavFileManager tempWavFileManager,
            PromptQueue promptQueue,
            bool result
        )
        {
            return IgnoreMakeCallResult(result, EventResults.MoveToNextComponent);
        }

        public override Task<EventResults> OnCallTerminated(
            TimerManager timerManager,
            Dictionary<string, Variable> variableMap,
            TempWavFileManager tempWavFileManager,
            PromptQueue promptQueue
        )
        {
            // Call termination is the only event routed through ProcessEventWithResult instead of
            // an Ignore helper; like the others it reports MoveToNextComponent.
            return ProcessEventWithResult(nameof(OnCallTerminated), EventResults.MoveToNextComponent);
        }

        public override Task<EventResults> OnTimeout(
            TimerManager timerManager,
            Dictionary<string, Variable> variableMap,
            TempWavFileManager tempWavFileManager,
            PromptQueue promptQueue,
            object state
        )
        {
            return IgnoreEventWithResult(nameof(OnTimeout), EventResults.MoveToNextComponent);
        }
        #endregion
    }
}
