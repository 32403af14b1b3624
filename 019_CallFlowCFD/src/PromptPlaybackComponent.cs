/*
 * Plays a list of prompts on the call as one step of a flow. Start resolves every prompt into file
 * names on the shared PromptQueue. When DTMF input is allowed it returns at once and leaves the
 * files queued; otherwise it starts playback and waits. Each prompt-played event plays whatever is
 * queued next, and the step ends once the queue is empty or the call ends.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;

namespace CallFlow.CFD
{
    public class PromptPlaybackComponent : AbsComponent
    {
        public List<AbsPrompt> Prompts { get; set; } = new List<AbsPrompt>();

        /// <summary>
        /// When true, Start returns right after queuing and never calls PlayNext, so playback of
        /// the queued files is not started by this component's Start.
        /// </summary>
        public bool AllowDtmfInput { get; set; } = true;

        public PromptPlaybackComponent(string name, ICallflow callflow, ICall myCall, string logHeader)
            : base(name, callflow, myCall, logHeader)
        {
        }

        /// <summary>
        /// Returns true whenever the queue had files, even if PromptQueue skipped playing because a
        /// batch was already playing. False means the queue was empty.
        /// </summary>
        private bool PlayNextFile(PromptQueue promptQueue)
        {
            if (promptQueue.PlayNext(PlayPromptOptions.Blank10th)) return true;

            logFormatter.Trace($"No more files to play, moving to the next component...");

            return false;
        }

        /// <summary>
        /// This component needs a call, so the call-less dialer entry point always throws.
        /// </summary>
        public override Task<EventResults> Start(Dictionary<string, Variable> variableMap)
        {
            throw new InvalidOperationException("PromptPlaybackComponent can't be executed by a dialer.");
        }

        public override async Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            await promptQueue.AddPrompts(Prompts, tempWavFileManager);

            if (AllowDtmfInput)
            {
                return EventResults.MoveToNextComponent;
            }

            return PlayNextFile(promptQueue) ? EventResults.Wait : EventResults.MoveToNextComponent;
        }

        /// <summary>
        /// Digits do not interrupt playback here; the component keeps waiting.
        /// </summary>
        public override Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit)
        {
            return IgnoreDTMFReceivedEventWithResult(digit, EventResults.Wait);
        }

        public override Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            return Task.FromResult(PlayNextFile(promptQueue) ? EventResults.Wait : EventResults.MoveToNextComponent);
        }

        public override Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            return IgnoreEventWithResult("OnTransferFailed", EventResults.Wait);
        }

        public override Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result)
        {
            return IgnoreMakeCallResult(result, EventResults.Wait);
        }

        public override Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            // A hang-up ends the step, while transfer failures, make-call results and timeouts
            // leave it waiting.
            return ProcessEventWithResult("OnCallTerminated", EventResults.MoveToNextComponent);
        }

        public override Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state)
        {
            return IgnoreEventWithResult("OnTimeout", EventResults.Wait);
        }
    }
}
