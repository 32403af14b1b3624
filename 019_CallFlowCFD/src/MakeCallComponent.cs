/*
 * Places a call from an extension to a destination and waits until that call connects or a timeout
 * passes. Start resolves origin and destination, subscribes a listener to connection updates, and
 * asks the call control API to dial from the origin's first registered contact. The listener's
 * Filter and a background task share callResultEvent. Filter signals it when the monitored call
 * connects, and the task reports true or false to the flow through PostMakeCallResultEvent, which
 * comes back as OnMakeCallResult. ResetState tears down the listener and the event after each
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using SOLLAVEX.PBXAPI;

namespace CallFlow.CFD
{
    public class MakeCallComponent : AbsComponent
    {
        #region Public members

        /// <summary>
        /// Extension number that places the call; if GetDNByNumber cannot resolve it, Start throws.
        /// </summary>
        public string Origin { get; set; } = string.Empty;

        public string Destination { get; set; } = string.Empty;

        /// <summary>
        /// Seconds to wait for the connected state; 30 gives a wait of 30000 ms.
        /// </summary>
        public int TimeoutSeconds { get; set; } = 30;
        #endregion
        #region Public Methods

        public MakeCallComponent(
            string name,
            ICallflow callflow,
            ICall myCall,
            string logHeader
        ) : base(name, callflow, myCall, logHeader)
        {
        }

        #endregion
        #region Private members

        StringExpressionHandler originHandler;
        public StringExpressionHandler OriginHandler { set => originHandler = value; }

        StringExpressionHandler destinationHandler;
        public StringExpressionHandler DestinationHandler { set => destinationHandler = value; }

        // Wait handling
        PsTypeEventListener<ActiveConnection> psListener;
        /// <summary>
        /// CallID of the call being watched; it stays -1 until a call request is processed.
        /// </summary>
        int monitoringCallId = -1;
        // Concurrency handling
        AutoResetEvent callResultEvent = new AutoResetEvent(false);

        /// <summary>
        /// Outcome of the last attempt: true only when the call reached Connected within the
        /// timeout.
        /// </summary>
        public bool Result { get; private set; }

        /// <summary>
        /// Runs for each connection update the listener delivers and ignores updates for other
        /// calls or other statuses. An AutoResetEvent stays signaled until a wait consumes it, so a
        /// Set that happens before the background wait starts is not lost.
        /// </summary>
        private void Filter(ActiveConnection ac)
        {
            if (monitoringCallId == ac.CallID)
            {
                if (ac.Status == ConnectionStatus.Connected)
                {
                    callResultEvent.Set();
                }
            }
        }

        private async Task<EventResults> ExecuteStart()
        {
            if (originHandler != null)
            {
                Origin = originHandler();
            }
            if (destinationHandler != null)
            {
                Destination = destinationHandler();
            }
            // Handlers may return null; these checks keep Trim from throwing, and a null value is
            // passed on as it is.
            if(Origin != null)
            {
                Origin = Origin.Trim();
            }

            if(Destination != null) 
            {
                Destination = Destination.Trim();
            }

            logFormatter.Trace("Making call from origin='" + Origin + "' to destination='" + Destination + "'");
            psListener = new PsTypeEventListener<ActiveConnection>();
            // All three non-null handlers route to Filter, so any of those update kinds for the
            // monitored call can raise the signal.
            psListener.SetTypeHandler(
                          x => { Filter(x); }
                        , x => { Filter(x); }
                        , (x, y) => { Filter(x); }
                        , null
                        , null
                        );
            PhoneSystem phoneSystem = myCall.PS;
            RegistrarRecord[] originContacts = (phoneSystem.GetDNByNumber(Origin) 
                ?? throw new Exception("Origin must be an existing extension number in BRIVOLIA - Origin='" + Origin + "'"))
                .GetRegistrarContactsEx();

            // Only the first registrar contact is used to place the call; an extension with none
            // cannot dial.
            if (originContacts.Length == 0)
            {
                throw new Exception("Origin has no registrars - Origin='" + Origin + "'");
            }

            CallControlResult result = await CallControlAPI.MakeCallAsync(originContacts[0], Destination);

            if(result.FinalStatus == CallControlResult.CallRequestStatus.Processed)
            {
                monitoringCallId = result.Result.CallID;
                // Runs off the flow's thread so Start can return Wait at once. The wait result,
                // true when signaled and false on timeout, becomes the argument of
                // OnMakeCallResult.
                _ = Task.Run(() =>
                {
                    // Wait callResultEvent for at most TimeoutSeconds, then signal OnMakeCallResult
                    callflow.PostMakeCallResultEvent(callResultEvent.WaitOne(1000 * TimeoutSeconds));
                }); 
                return EventResults.Wait;
            }
            else
            {
                // A request that was not processed never reaches the waiting stage, so the outcome
                // is settled here and the flow moves on without an OnMakeCallResult.
                Result = false;
                ResetState();
                logFormatter.Trace("Make call failed from origin='" + Origin + "' to destination='" + Destination + "'");
                return EventResults.MoveToNextComponent;
            }
        }
        #endregion
        #region Public overrides
        /// <summary>
        /// Disposes the listener so no more updates reach Filter, and swaps in a new unsignaled
        /// event so a leftover signal cannot complete the next attempt.
        /// </summary>
        public override void ResetState()
        {
            if (psListener != null)
            {
                psListener.Dispose();
                psListener = null;
            }
            callResultEvent.Dispose();
            callResultEvent = new AutoResetEvent(false);
        }

        public override async Task<EventResults> Start(Dictionary<string, Variable> variableMap)
        {
            return await ExecuteStart();
        }

        public override async Task<EventResults> Start(
            TimerManager timerManager,
            Dictionary<string, Variable> variableMap,
            TempWavFileManager tempWavFileManager,
            PromptQueue promptQueue
        )
        {
            return await ExecuteStart();
        }

        /// <summary>
        /// Events unrelated to the call attempt are ignored with Wait, which keeps the component
        /// waiting for its result.
        /// </summary>
        public override Task<EventResults> OnDTMFReceived(
            TimerManager timerManager,
            Dictionary<string, Variable> variableMap,
            TempWavFileManager tempWavFileManager,
            PromptQueue promptQueue,
            char digit
        )
        {
            return IgnoreDTMFReceivedEventWithResult(digit, EventResults.Wait);
        }

        public override Task<EventResults> OnPromptPlayed(
            TimerManager timerManager,
            Dictionary<string, Variable> variableMap,
            TempWavFileManager tempWavFileManager,
            PromptQueue promptQueue
        )
        {
            return IgnoreEventWithResult(nameof(OnPromptPlayed), EventResults.Wait);
        }

        public override Task<EventResults> OnTransferFailed(
            TimerManager timerManager,
            Dictionary<string, Variable> variableMap,
            TempWavFileManager tempWavFileManager,
            PromptQueue promptQueue
        )
        {
            return IgnoreEventWithResult(nameof(OnTransferFailed), EventResults.Wait);
        }

        public override Task<EventResults> OnMakeCallResult(
            TimerManager timerManager,
            Dictionary<string, Variable> variableMap,
            TempWavFileManager tempWavFileManager,
            PromptQueue promptQueue,
            bool result
        )
        {
            logFormatter.Trace(
                "Make call " 
                + (result ? "succeeded" : "failed")
                + " from origin='" + Origin
                + "' to destination='" + Destination + "'");

            // ResetState does not touch Result, so setting Result after the reset keeps the
            // reported outcome.
            ResetState();
            Result = result;
            return Task.FromResult(EventResults.MoveToNextComponent);
        }

        public override Task<EventResults> OnCallTerminated(
            TimerManager timerManager,
            Dictionary<string, Variable> variableMap,
            TempWavFileManager tempWavFileManager,
            PromptQueue promptQueue
        )
        {
            // A hang-up while waiting counts as a failed attempt.
            ResetState();
            Result = false;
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
            return IgnoreEventWithResult(nameof(OnTimeout), EventResults.Wait);
        }
        #endregion

    }
}
