/*
 * Replaces the current call with a transfer to a configured number, or to an extension's
 * voicemail, once every queued prompt has finished playing. Start and OnPromptPlayed both funnel
 * into PlayRemainingFilesAndTransfer, so each finished prompt starts the next one until the queue
 * runs dry, and only then is the transfer made. After the transfer a timer checks the call: while
 * other parties are still attached it re-arms itself every 500ms, otherwise it posts a
 * transfer-failed event. OnTransferFailed and OnCallTerminated both end the component with
 * MoveToNextComponent, and key presses are ignored throughout.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using SOLLAVEX.PBXAPI;

namespace CallFlow.CFD
{
    public class TransferComponent : AbsComponent
    {
        public TransferComponent(string name, ICallflow callflow, ICall myCall, string logHeader) : base(name, callflow, myCall, logHeader)
        {
        }
        public string Destination { get; set; } = string.Empty;
        public bool TransferToVoicemail { get; set; } = false;
        public int DelayMilliseconds { get; set; } = 500; // We need to wait a little bit for callflow process to finish

        /// <summary>
        /// Optional delegate that produces the destination at run time; when set, its result
        /// overwrites Destination each time Start runs.
        /// </summary>
        private StringExpressionHandler? destinationHandler;
        public StringExpressionHandler DestinationHandler
        {
            set => this.destinationHandler = value;
        }

        public override Task<EventResults> Start(Dictionary<string, Variable> variableMap)
        {
            throw new InvalidOperationException("TransferComponent can't be executed by a dialer.");
        }
        public override async Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            if (this.destinationHandler != null)
            {
                // Evaluated at Start rather than when assigned, so the destination reflects
                // variable values current when the component runs.
                this.Destination = this.destinationHandler();
            }

            if (this.Destination != null)
            {
                this.Destination = this.Destination.Trim();
            }

            await this.PlayRemainingFilesAndTransfer(timerManager, promptQueue);
            return EventResults.Wait;
        }
        /// <summary>
        /// Digits are ignored because prompts here are played with DoNotInterrupt and the component
        /// only waits for the transfer.
        /// </summary>
        public override Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit)
            => IgnoreDTMFReceivedEventWithResult(digit, EventResults.Wait);
        public override async Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            await this.PlayRemainingFilesAndTransfer(timerManager, promptQueue);
            return EventResults.Wait;
        }
        public override Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            this.logFormatter.Trace("Call Transfer failed, moving to next component");
            return Task.FromResult(EventResults.MoveToNextComponent);
        }
        public override Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result)
            => IgnoreMakeCallResult(result, EventResults.Wait);

        public override Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            this.logFormatter.Trace("Call Transfer succeeded, call disconnected");
            // Stops the monitoring timer so it cannot fire after the component has moved on.
            timerManager.CancelTimer();
            return Task.FromResult(EventResults.MoveToNextComponent);
        }

        public override Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state)
        {
            // More than one other party is taken to mean the transfer is still under way, so the
            // check is repeated every 500ms; otherwise the callflow is told the transfer failed.
            if (this.myCall.OtherCallParties.Length > 1)
            {
                this.logFormatter.Trace("Monitoring transfer call progress - already in progress...");
                timerManager.AddTimer(null, 500, -1);
            }
            else
            {
                this.logFormatter.Trace("Monitoring transfer call progress - transfer failed.");
                this.callflow.PostTransferFailedEvent();
            }
            return Task.FromResult(EventResults.Wait);
        }

        private async Task Transfer(TimerManager timerManager, string finalDestination)
        {
            // Only the part of DelayMilliseconds not yet elapsed since the call started is waited:
            // with 500 and 120ms elapsed it waits 380ms; with 800ms elapsed the result is negative
            // and no delay happens.
            int millisecondsToWait = this.DelayMilliseconds - timerManager.MillisecondsSinceCallStart;
            if (millisecondsToWait > 0)
            {
                this.logFormatter.Trace($"Delaying call transfer {millisecondsToWait}ms.");
                await Task.Delay(millisecondsToWait);
            }

            this.logFormatter.Trace($"Transfering call to destination='{finalDestination}'.");
            this.myCall.ReplaceWith(finalDestination);

            this.logFormatter.Trace($"Adding timer to monitor transfer call progress.");
            // First progress check comes 5 seconds after the transfer and is handled by OnTimeout.
            timerManager.AddTimer(null, 5000, -1);
        }

        private async Task PlayRemainingFilesAndTransfer(TimerManager timerManager, PromptQueue promptQueue)
        {
            // If PlayNext starts a prompt, nothing else happens now; OnPromptPlayed calls back
            // here when it ends, and the transfer runs only once the queue is empty or nothing
            // more could be played.
            if (promptQueue.IsEmpty || !promptQueue.PlayNext(PlayPromptOptions.AllowOppositeCallParty | PlayPromptOptions.DoNotInterrupt))
            {
                if (this.TransferToVoicemail)
                {
                    // The DN lookup decides whether the voicemail prefix applies; it is disposed
                    // by the using block once checked.
                    using (DN dn = myCall.PS.GetDNByNumber(this.Destination))
                    {
                        if (dn is Extension)
                        {
                            this.logFormatter.Trace($"Transfering call to voicemail of extension='{this.Destination}'.");
                            // The VMAIL parameter value is prepended to the extension number to
                            // form the voicemail destination, e.g. prefix plus "101".
                            string prefix = myCall.PS.GetParameterValue("VMAIL");
                            await Transfer(timerManager, prefix + this.Destination);
                            return;
                        }
                    }
                }
                // Reached when voicemail was not requested or the destination is not an Extension,
                // so the plain number is dialed.
                await Transfer(timerManager, this.Destination);
            }
        }
    }
}
