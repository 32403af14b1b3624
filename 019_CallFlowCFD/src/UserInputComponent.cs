/*
 * Collects keypad digits from the caller, checking each against valid and stop lists and length
 * bounds, and stores the outcome in Result and Buffer. Start resets state, may pause call
 * recording, queues the initial prompts and plays them; once no prompt remains, PlayNextFiles arms
 * a timer whose length depends on how many digits are in Buffer. Each digit cancels that timer and
 * goes through CheckDtmf, which either waits with a new timer, finishes, or hands off to
 * CheckRetries. CheckRetries counts failed attempts, replays error and subsequent prompts until
 * MaxRetryCount is passed, then exits with an error result. Every exit path resumes recording if
 * it was paused.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using SOLLAVEX.PBXAPI;

namespace CallFlow.CFD
{
	public class UserInputComponent : AbsComponent
	{
		/// <summary>
		/// When true, recording is paused while digits are collected and resumed on any exit.
		/// </summary>
		private bool hasToPauseRecording;
		private bool recordingPausedHere = false;
		public enum UserInputResults { ValidDigits, InvalidDigits, Timeout }

		public UserInputComponent(string name, ICallflow callflow, ICall myCall, string logHeader) : base(name, callflow, myCall, logHeader)
		{
		}

		public List<AbsPrompt> InitialPrompts { get; set; } = new List<AbsPrompt>();
		public List<AbsPrompt> SubsequentPrompts { get; set; } = new List<AbsPrompt>();
		public List<AbsPrompt> TimeoutPrompts { get; set; } = new List<AbsPrompt>();
		public List<AbsPrompt> InvalidDigitPrompts { get; set; } = new List<AbsPrompt>();
		public bool AllowDtmfInput { get; set; } = true;
		public int FirstDigitTimeout { get; set; } = 5000;
		public int InterDigitTimeout { get; set; } = 3000;
		public int FinalDigitTimeout { get; set; } = 3000;
		public List<char> ValidDigitList { get; set; } = new List<char>();
		public List<char> StopDigitList { get; set; } = new List<char>();
		public int MaxRetryCount { get; set; } = 3;
		public int MinDigits { get; set; } = 3;
		public int MaxDigits { get; set; } = 6;
		public bool HasToPauseRecording { set => this.hasToPauseRecording = value; }

		public UserInputResults Result { get; private set; } = UserInputResults.Timeout;
		public string Buffer { get; private set; } = string.Empty;

		/// <summary>
		/// Failed attempts so far; CheckRetries increments it before comparing against
		/// MaxRetryCount.
		/// </summary>
		private int currentTryNumber = 0;

		private void CheckResumeRecordingOnExit()
		{
			// Resumes only when this component paused the recording and the call is still marked
			// paused, so a recording never stopped by this component is left alone.
			if (this.hasToPauseRecording && this.recordingPausedHere && myCall["recordpaused"] == "1")
			{
				logFormatter.Trace("Resuming call recording after collecting digits from user.");
				this.recordingPausedHere = false;
				myCall.PS.RecordCall(myCall.CallID, myCall.DN.Number, true);
			}
		}

		public override void ResetState()
		{
			// Result is not reset here; Start sets it back to Timeout.
			this.currentTryNumber = 0;
			this.Buffer = string.Empty;
		}

		public override Task<EventResults> Start(Dictionary<string, Variable> variableMap)
		{
			throw new InvalidOperationException("UserInputComponent can't be executed by a dialer.");
		}

		public override async Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
		{
			this.currentTryNumber = 0;
			this.Result = UserInputResults.Timeout;
			this.Buffer = string.Empty;
			this.recordingPausedHere = false;

			// Pauses only a call that is recording and not already paused, and remembers it so
			// CheckResumeRecordingOnExit resumes only what was paused here.
			if (this.hasToPauseRecording && myCall["recordstate"] == "1" && myCall["recordpaused"] != "1")
			{
				logFormatter.Trace("Stopping call recording before collecting digits from user.");
				this.recordingPausedHere = true;
				myCall.PS.RecordCall(myCall.CallID, myCall.DN.Number, false);
			}

			await promptQueue.AddPrompts(this.InitialPrompts, tempWavFileManager);
			this.PlayNextFiles(timerManager, promptQueue);
			return EventResults.Wait;
		}

		public override Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit)
		{
			logFormatter.Trace("Digit detected: '" + digit + "' - canceling timer");
			// The pending timer is cancelled first so a timeout cannot fire while this digit is
			// being judged; CheckDtmf arms a new one if more input is expected.
			timerManager.CancelTimer();
			return this.CheckDtmf(timerManager, tempWavFileManager, promptQueue, digit);
		}

		public override Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
		{
			this.PlayNextFiles(timerManager, promptQueue);
			return Task.FromResult(EventResults.Wait);
		}

		public override Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
			=> IgnoreEventWithResult(nameof(OnTransferFailed), EventResults.Wait);

		public override Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result)
			=> IgnoreMakeCallResult(result, EventResults.Wait);

		public override Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
		{
			this.logFormatter.Trace($"{nameof(OnCallTerminated)} canceling timer");
			timerManager.CancelTimer();
			return Task.FromResult(EventResults.MoveToNextComponent);
		}

		public override async Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state)
		{
			if (this.Buffer.Length < this.MinDigits)
			{
				// An empty buffer counts as a plain timeout and plays TimeoutPrompts; a partial
				// entry plays InvalidDigitPrompts but still ends as Timeout if retries are
				// exhausted.
				return await this.CheckRetries(timerManager, tempWavFileManager, promptQueue, (this.Buffer.Length == 0) ? this.TimeoutPrompts : this.InvalidDigitPrompts, "Timeout expired", UserInputResults.Timeout);
			}
			else
			{
				// Reached once MinDigits is met and the final-digit wait expires without a stop
				// digit or MaxDigits being reached.
				this.logFormatter.Trace($"We have all the digits we need, exiting user input...");
				this.Result = UserInputResults.ValidDigits;
				this.CheckResumeRecordingOnExit();
				return EventResults.MoveToNextComponent;
			}
		}

		private async Task<EventResults> CheckRetries(TimerManager timerManager, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, List<AbsPrompt> errorPromptList, string errorDescription, UserInputResults errorResult)
		{
			this.currentTryNumber++;
			// With MaxRetryCount 3, failures 1 to 3 replay the prompts and the fourth failure
			// exits, so the caller gets up to four attempts.
			if (this.currentTryNumber <= this.MaxRetryCount)
			{
				this.logFormatter.Trace($"{errorDescription}, repeating user input...");
				// The buffer is cleared so the next attempt starts from an empty entry, which also
				// selects FirstDigitTimeout again.
				this.Buffer = string.Empty;
				await promptQueue.AddPrompts(errorPromptList, tempWavFileManager);
				await promptQueue.AddPrompts(this.SubsequentPrompts, tempWavFileManager);
				this.PlayNextFiles(timerManager, promptQueue);
				return EventResults.Wait;
			}
			else
			{
				this.logFormatter.Trace($"{errorDescription}, but MaxRetryCount has been reached, exiting user input...");
				// On the last failure the error prompts are only queued and not played here before
				// the component moves on.
				await promptQueue.AddPrompts(errorPromptList, tempWavFileManager);
				this.Result = errorResult;
				this.CheckResumeRecordingOnExit();
				return EventResults.MoveToNextComponent;
			}
		}
		private async Task<EventResults> CheckDtmf(TimerManager timerManager, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit)
		{
			// Stop digits are checked first and are never added to Buffer; they end input early if
			// MinDigits is already met.
			if (this.StopDigitList.Contains(digit))
			{
				if (this.Buffer.Length < this.MinDigits)
				{
					return await this.CheckRetries(timerManager, tempWavFileManager, promptQueue, this.InvalidDigitPrompts, $"Digit '{digit}' is stop digit, but Buffer length is shorter than MinDigits", UserInputResults.InvalidDigits);
				}
				else
				{
					logFormatter.Trace($"Digit '{digit}' is stop digit, and Buffer length is larger than or equal to MinDigits, exiting user input...");
					this.Result = UserInputResults.ValidDigits;
					this.CheckResumeRecordingOnExit();
					return EventResults.MoveToNextComponent;
				}
			}
			else
			{
				// The digit is appended before its validity check, so an invalid digit is briefly
				// in Buffer until CheckRetries clears it.
				this.Buffer += digit;
				if (this.ValidDigitList.Contains(digit))
				{
					// With MinDigits 3 and MaxDigits 6: after "1" and "2" the inter-digit timer is
					// armed, after "3" the final-digit timer, and the sixth valid digit exits at
					// once.
					if (this.Buffer.Length < this.MinDigits)
					{
						logFormatter.Trace($"Digit '{digit}' is valid, but we need more digits, keep waiting {this.InterDigitTimeout}ms...");
						timerManager.AddTimer(null, this.InterDigitTimeout);
						return EventResults.Wait;
					}
					else if (this.Buffer.Length < this.MaxDigits)
					{
						logFormatter.Trace($"Digit '{digit}' is valid, we have enough digits (MinDigits), but we might need more digits (MaxDigits), keep waiting {this.FinalDigitTimeout}ms...");
						timerManager.AddTimer(null, this.FinalDigitTimeout);
						return EventResults.Wait;
					}
					else
					{
						logFormatter.Trace($"Digit '{digit}' is valid, and we have all the digits we need, exiting user input...");
						this.Result = UserInputResults.ValidDigits;
						this.CheckResumeRecordingOnExit();
						return EventResults.MoveToNextComponent;
					}
				}
				else
				{
					return await this.CheckRetries(timerManager, tempWavFileManager, promptQueue, this.InvalidDigitPrompts, $"Digit '{digit}' is invalid", UserInputResults.InvalidDigits);
				}
			}
		}

		private void PlayNextFiles(TimerManager timerManager, PromptQueue promptQueue)
		{
			// With DTMF allowed a key press can cut a prompt short; otherwise prompts play through
			// without interruption.
			var playOptions = this.AllowDtmfInput ? PlayPromptOptions.AllowDtmf : (PlayPromptOptions.AllowOppositeCallParty | PlayPromptOptions.DoNotInterrupt);
			if (!promptQueue.PlayNext(playOptions))
			{
				// The timer is armed only after the last prompt has played: FirstDigitTimeout
				// while nothing has been entered, InterDigitTimeout below MinDigits,
				// FinalDigitTimeout once MinDigits is met.
				int timeoutMilliseconds = (string.IsNullOrEmpty(Buffer)) ? this.FirstDigitTimeout : ((this.Buffer.Length < this.MinDigits) ? this.InterDigitTimeout : this.FinalDigitTimeout);
				logFormatter.Trace($"No more files to play, setting up timer to wait for DTMF input during {timeoutMilliseconds}ms...");
				timerManager.AddTimer(null, timeoutMilliseconds);
			}
		}
	}
}
