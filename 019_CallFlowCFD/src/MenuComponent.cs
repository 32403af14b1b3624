/*
 * Plays a voice menu and collects one keypad digit, retrying on invalid input or silence. Start
 * queues the initial prompts and plays them one by one; OnPromptPlayed chains the next file, and
 * once the queue is empty a timer of Timeout ms waits for input. A digit cancels that timer and is
 * checked against the valid options and the repeat option. Invalid digits and timeouts share one
 * retry counter capped by MaxRetryCount. Result and SelectedOption hold the outcome when the
 * component returns MoveToNextComponent.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CallFlow.CFD
{
    public class MenuComponent : AbsComponent
    {
        /// <summary>
        /// Outcome kinds; Timeout is also the starting value set by Start, so a run that ends by
        /// hang-up leaves Timeout.
        /// </summary>
        public enum MenuResults
        {
            ValidOption,
            InvalidOption,
            Timeout
        }

        #region Public members

        public List<AbsPrompt> InitialPrompts { get; set; } = new List<AbsPrompt>();
        public List<AbsPrompt> SubsequentPrompts { get; set; } = new List<AbsPrompt>();
        public List<AbsPrompt> TimeoutPrompts { get; set; } = new List<AbsPrompt>();
        public List<AbsPrompt> InvalidDigitPrompts { get; set; } = new List<AbsPrompt>();
        /// <summary>
        /// When false, prompts play uninterruptible, so digits pressed during playback do not cut
        /// them short.
        /// </summary>
        public bool AllowDtmfInput { get; set; } = true;
        public List<char> ValidOptionList { get; set; } = new List<char>();
        /// <summary>
        /// Milliseconds to wait for a digit after the last prompt file has played; 5000 by default.
        /// </summary>
        public int Timeout { get; set; } = 5000;
        /// <summary>
        /// Retries allowed after the first attempt; with 3, the fourth error ends the menu.
        /// </summary>
        public int MaxRetryCount { get; set; } = 3;
        /// <summary>
        /// Digit that replays the current prompts without using up a retry; null disables it.
        /// </summary>
        public char? RepeatMenuOption { get; set; }
        #endregion
        #region Public Methods

        public MenuComponent(string name, ICallflow callflow, ICall myCall, string logHeader) :
            base(name, callflow, myCall, logHeader)
        {
        }
        #endregion
        #region Private members

        public MenuResults Result { get; private set; } = MenuResults.Timeout;

        /// <summary>
        /// Last digit pressed, kept even when invalid; it stays '0' until a digit arrives, so a
        /// timeout exit leaves '0'.
        /// </summary>
        public char SelectedOption { get; private set; } = '0';

        /// <summary>
        /// Errors counted so far in this run; it also chooses between initial and subsequent
        /// prompts on a repeat.
        /// </summary>
        int currentTryNumber;

        /// <summary>
        /// PlayNext returns false once the queue is empty. Only then does the input timer start, so
        /// the wait is measured from the end of playback.
        /// </summary>
        private void PlayNextFile(TimerManager timerManager, PromptQueue promptQueue)
        {
            if (!promptQueue.PlayNext(
                AllowDtmfInput
                ? PlayPromptOptions.InterruptPromptOnDigitPressed
                : PlayPromptOptions.PromptCannotBeInterrupted
                )
            )
            {
                logFormatter.Trace("No more files to play, setting up timer to wait for DTMF input during " + Timeout + "ms...");
                timerManager.AddTimer(null, Timeout, -1);
            }
        }

        private async Task<EventResults> CheckRetries(
            TimerManager timerManager,
            TempWavFileManager tempWavFileManager,
            PromptQueue promptQueue,
            List<AbsPrompt> errorPromptList,
            string errorDescription,
            MenuResults errorResult
        )
        {
            // The pre-increment counts this error first. Example with MaxRetryCount 3: errors 1, 2
            // and 3 replay the error prompts followed by SubsequentPrompts, and error 4 fails the
            // test.
            if (++currentTryNumber <= MaxRetryCount)
            {
                logFormatter.Trace(errorDescription + ", repeating menu...");
                await promptQueue.AddPrompts(errorPromptList, tempWavFileManager);
                await promptQueue.AddPrompts(SubsequentPrompts, tempWavFileManager);
                PlayNextFile(timerManager, promptQueue);
                return EventResults.Wait;
            }

            // The error prompts are still queued on exit, though playback is not started here;
            // Result records which kind of error ended the menu.
            logFormatter.Trace(errorDescription + ", but MaxRetryCount has been reached, exiting menu...");
            await promptQueue.AddPrompts(errorPromptList, tempWavFileManager);
            Result = errorResult;
            return EventResults.MoveToNextComponent;
        }

        private async Task<EventResults> CheckDtmf(
            TimerManager timerManager,
            TempWavFileManager tempWavFileManager,
            PromptQueue promptQueue,
            char digit
        )
        {
            SelectedOption = digit;
            // Valid options are checked before the repeat option, so a digit in both lists counts
            // as a valid choice.
            if (ValidOptionList.Contains(digit))
            {
                logFormatter.Trace("Digit '" + digit + "' is valid, exiting menu...");
                Result = MenuResults.ValidOption;
                return EventResults.MoveToNextComponent;
            }

            // Comparing with a null RepeatMenuOption never matches, so with no repeat option every
            // other digit is invalid.
            if(digit == RepeatMenuOption)
            {
                logFormatter.Trace("Digit '" + digit + "' is the option to repeat the menu, repeating menu...");
                // Before any error the caller hears InitialPrompts again, after one the
                // SubsequentPrompts; the retry counter is unchanged.
                await promptQueue.AddPrompts(currentTryNumber == 0 ? InitialPrompts : SubsequentPrompts, tempWavFileManager);
                PlayNextFile(timerManager, promptQueue);
                return EventResults.Wait;
            }

            return await CheckRetries(
                timerManager,
                tempWavFileManager,
                promptQueue,
                InvalidDigitPrompts,
                "Digit '" + digit + "' is invalid",
                MenuResults.InvalidOption
            );
        }
        #endregion
        #region Public overrides

        /// <summary>
        /// Only clears the retry counter; Start also clears it and resets Result and
        /// SelectedOption.
        /// </summary>
        public override void ResetState()
        {
            currentTryNumber = 0;
        }

        public override Task<EventResults> Start(Dictionary<string, Variable> variableMap)
        {
            throw new InvalidOperationException("MenuComponent can't be executed by a dialer.");
        }

        public override async Task<EventResults> Start(
            TimerManager timerManager,
            Dictionary<string, Variable> variableMap,
            TempWavFileManager tempWavFileManager,
            PromptQueue promptQueue
        )
        {
            // Clearing the outcome here keeps values from an earlier run out of this one.
            Result = MenuResults.Timeout;
            SelectedOption = '0';
            currentTryNumber = 0;
            await promptQueue.AddPrompts(InitialPrompts, tempWavFileManager);
            PlayNextFile(timerManager, promptQueue);
            return EventResults.Wait;
        }

        public override async Task<EventResults> OnDTMFReceived(
            TimerManager timerManager,
            Dictionary<string, Variable> variableMap,
            TempWavFileManager tempWavFileManager,
            PromptQueue promptQueue,
            char digit
        )
        {
            logFormatter.Trace("Digit detected: '" + digit + "' - canceling timer");
            // The timer is cancelled first so the wait started after the prompts cannot fire a
            // timeout for a menu that already has input.
            timerManager.CancelTimer();
            return await CheckDtmf(
                timerManager,
                tempWavFileManager,
                promptQueue,
                digit
            );
        }

        public override Task<EventResults> OnPromptPlayed(
            TimerManager timerManager,
            Dictionary<string, Variable> variableMap,
            TempWavFileManager tempWavFileManager,
            PromptQueue promptQueue
        )
        {
            // Each finished file triggers the next, so playback goes on until PlayNextFile starts
            // the timer.
            PlayNextFile(timerManager, promptQueue);
            return Task.FromResult(EventResults.Wait);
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
            return IgnoreMakeCallResult(result, EventResults.Wait);
        }

        public override Task<EventResults> OnCallTerminated(
            TimerManager timerManager,
            Dictionary<string, Variable> variableMap,
            TempWavFileManager tempWavFileManager,
            PromptQueue promptQueue
        )
        {
            logFormatter.Trace(nameof(OnCallTerminated) + " canceling timer");
            // Cancels the pending wait so no timeout arrives after the call ended; Result keeps
            // its current value.
            timerManager.CancelTimer();
            return Task.FromResult(EventResults.MoveToNextComponent);
        }

        public override async Task<EventResults> OnTimeout(
            TimerManager timerManager,
            Dictionary<string, Variable> variableMap,
            TempWavFileManager tempWavFileManager,
            PromptQueue promptQueue,
            object state
        )
        {
            // A timeout uses the same counter as invalid digits. Example with MaxRetryCount 3: two
            // silences and then two wrong digits end the menu with InvalidOption.
            return await CheckRetries(
                timerManager,
                tempWavFileManager,
                promptQueue,
                TimeoutPrompts,
                "Timeout expired",
                MenuResults.Timeout
            );
        }
        #endregion
    }
}
