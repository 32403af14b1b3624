/*
 * Supplies the base for call-flow steps that are driven by call events. A subclass implements two
 * Start overloads and handlers for DTMF digits, finished prompts, failed transfers, make-call
 * results, call termination and timeouts, each returning a Task of EventResults. The protected
 * helpers let a handler log a trace line and hand back a result that is already completed.
 */
namespace CallFlow.CFD
{
    public abstract class AbsComponent
    {
        /// <summary>
        /// Builds logFormatter once from the call, the log header, and a label made of the runtime
        /// type name plus the quoted Name, so log lines from any subclass identify the concrete
        /// step.
        /// </summary>
        protected AbsComponent(string name, ICallflow callflow, ICall myCall, string logHeader)
        {
            this.Name = name;
            this.callflow = callflow;
            this.myCall = myCall;
            this.logHeader = logHeader;
            logFormatter = new LogFormatter(myCall, logHeader, this.GetType()?.ToString() + " '" + this.Name + "'");
        }

        public string Name { get; }

        public abstract Task<EventResults> Start(Dictionary<string, Variable> variableMap);

        public abstract Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue);

        public abstract Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit);

        public abstract Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue);

        public abstract Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue);

        public abstract Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result);

        public abstract Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue);

        public abstract Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state);

        /// <summary>
        /// These helpers return Task.FromResult, so a handler that only ignores or acknowledges an
        /// event completes synchronously with the result its caller chose.
        /// </summary>
        protected Task<EventResults> IgnoreDTMFReceivedEventWithResult(char digit, EventResults result)
        {
            logFormatter.Trace("OnDTMFReceived ignored - Digit: '" + digit + "'");
            return Task.FromResult(result);
        }

        protected Task<EventResults> IgnoreMakeCallResult(bool makeCallResult, EventResults result)
        {
            logFormatter.Trace("OnMakeCallResult ignored - Result: '" + makeCallResult + "'");
            return Task.FromResult(result);
        }

        protected Task<EventResults> IgnoreEventWithResult(string eventName, EventResults result)
        {
            logFormatter.Trace(eventName + " ignored");
            return Task.FromResult(result);
        }

        protected Task<EventResults> ProcessEventWithResult(string eventName, EventResults result)
        {
            logFormatter.Trace("Processing " + eventName);
            return Task.FromResult(result);
        }

        /// <summary>
        /// Empty by default, so overriding it is optional.
        /// </summary>
        public virtual void ResetState() { }

        /***** Attributes *****/

        protected ICallflow callflow;
        /// <summary>
        /// These fields are protected and set only by the constructor here, so subclasses work with
        /// the same call, call flow and logger.
        /// </summary>
        protected ICall myCall;

        protected string logHeader;

        protected LogFormatter logFormatter;
    }
}
