/*
 * Plays prompts to a caller and then records the call and streams the audio to a speech-to-text
 * engine, optionally accepting keypad digits instead. Start evaluates the file name, dictionary
 * and hints, queues the initial prompts and enters PlayNextFileAndStartRecognition; OnPromptPlayed
 * re-enters it until the queue reports false, and then recording starts. A background task pumps
 * recorded bytes to the engine while engine callbacks update Result and RecognizedText. A
 * repeating short timer drives OnTimeout, which decides between success, retry and giving up.
 * recordingFinishedEvent is the shared stop signal between the pump, the callbacks and the event
 * handlers.
 */
using System;
using System.Text;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace CallFlow.CFD
{
	public class VoiceInputComponent : AbsComponent
	{
		public enum VoiceInputResults
		{
			ValidInput,
			ValidDtmfInput,
			InvalidInput,
			Timeout
		}

		/// <summary>
		/// Set once recording is over; the pump loop exits and later recognition callbacks are
		/// ignored once it is signalled.
		/// </summary>
		private readonly ManualResetEvent recordingFinishedEvent = new ManualResetEvent(false);
		private readonly AbsSpeechToTextEngine speechToTextEngine;

		/// <summary>
		/// Time of the latest recognition callback, or of recording start; OnTimeout measures
		/// silence from it.
		/// </summary>
		private DateTime lastRecognitionResultDt = DateTime.MinValue;
		/// <summary>
		/// Final recognition segments in arrival order, joined by ConsolidateRecognizedText.
		/// </summary>
		private readonly List<string> finalizedRecognizedTextList = new List<string>();

		/// <summary>
		/// Failed attempts so far; CheckRetries increments it before comparing with MaxRetryCount.
		/// </summary>
		private int currentTryNumber;

		/// <summary>
		/// Evaluated Dictionary and Hints expressions for the current run; Start appends to them,
		/// so ResetState must clear them or entries would repeat.
		/// </summary>
		private readonly List<string> dictionary = new List<string>();
		private readonly List<string> hints = new List<string>();

		public List<AbsPrompt> InitialPrompts
		{
			get; set;
		} = new List<AbsPrompt>();
		public List<AbsPrompt> SubsequentPrompts
		{
			get; set;
		} = new List<AbsPrompt>();
		public List<AbsPrompt> TimeoutPrompts
		{
			get; set;
		} = new List<AbsPrompt>();
		public List<AbsPrompt> InvalidInputPrompts
		{
			get; set;
		} = new List<AbsPrompt>();

		public string LanguageCode
		{
			get; set;
		} = "en-US";

		/// <summary>
		/// Milliseconds of silence, measured since the last recognition callback, after which
		/// OnTimeout stops recording.
		/// </summary>
		public int InputTimeout
		{
			get; set;
		} = 2000;

		/// <summary>
		/// Retries allowed after the first attempt; with 3, failures one to three repeat the
		/// prompts and the fourth ends the component.
		/// </summary>
		public int MaxRetryCount
		{
			get; set;
		} = 3;

		public string FileName
		{
			get; set;
		} = string.Empty;

		/// <summary>
		/// Milliseconds to wait for the next digit once a valid digit has arrived.
		/// </summary>
		public int DtmfTimeout
		{
			get; set;
		} = 5000;

		public List<char> ValidDigitList
		{
			get; set;
		} = new List<char>();

		public List<char> StopDigitList
		{
			get; set;
		} = new List<char>();

		public int MinDigits
		{
			get; set;
		} = 3;

		/// <summary>
		/// Reaching this many digits completes DTMF input at once; between MinDigits and this count
		/// the component waits for more or for a stop digit.
		/// </summary>
		public int MaxDigits
		{
			get; set;
		} = 6;

		/// <summary>
		/// Expressions for the phrases to match; when the evaluated list is empty, any recognized
		/// speech counts as valid input.
		/// </summary>
		public List<StringExpressionHandler> Dictionary
		{
			get; set;
		} = new List<StringExpressionHandler>();

		public List<StringExpressionHandler> Hints
		{
			get; set;
		} = new List<StringExpressionHandler>();

		public VoiceInputResults Result
		{
			get; private set;
		} = VoiceInputResults.Timeout;

		public string RecognizedText { get; private set; } = string.Empty;

		public string DictionaryMatch { get; private set; } = string.Empty;

		public string DtmfInput { get; private set; } = string.Empty;

		private bool recordingStarted;

		public VoiceInputComponent(string name, ICallflow callflow, ICall myCall, string logHeader, AbsSpeechToTextEngine speechToTextEngine)
		  : base(name, callflow, myCall, logHeader)
		{
			this.speechToTextEngine = speechToTextEngine;
		}

		public bool SaveToFile { get; set; }

		private BooleanExpressionHandler? saveToFileHandler;
		public BooleanExpressionHandler SaveToFileHandler
		{
			set
			{
				saveToFileHandler = value;
			}
		}

		private StringExpressionHandler? fileNameHandler;
		public StringExpressionHandler FileNameHandler
		{
			set
			{
				fileNameHandler = value;
			}
		}

		public bool AllowDtmfInput { get; set; }

		/// <summary>
		/// While PlayNext returns true the component waits and OnPromptPlayed calls back here; once
		/// it returns false, recording and recognition start.
		/// </summary>
		private async Task<EventResults> PlayNextFileAndStartRecognition(TimerManager timerManager, PromptQueue promptQueue)
		{
			var playResult = promptQueue.PlayNext(AllowDtmfInput ? PlayPromptOptions.Normal : PlayPromptOptions.CountVoiceInputTimeout);

			if (!playResult)
			{
				logFormatter.Trace("Start recording audio from caller, in order to recognize speech...");
				var startRecordingResult = await myCall.StartRecording(RecordDirection.TransceiverMix);

				if (!startRecordingResult)
				{
					logFormatter.Error("Recording could not be started");
					// A failed recording start ends the component with InvalidInput and no retry.
					Result = VoiceInputResults.InvalidInput;
					return EventResults.MoveToNextComponent;
				}

				// Starts each attempt as Timeout, so an attempt with no recognition callbacks is
				// treated as silence.
				Result = VoiceInputResults.Timeout;
				lastRecognitionResultDt = DateTime.Now;
				recordingStarted = true;
				// The event may still be set from a previous attempt, and the new pump loop would
				// exit at once without this reset.
				recordingFinishedEvent.Reset();

				// First silence check after 250 ms; OnTimeout keeps re-arming the timer until it
				// decides.
				timerManager.AddTimer(null, 250);
				// The audio pump runs in the background so this handler can return Wait
				// immediately.
				_ = Task.Run(() => StartRecognition());
			}

			return EventResults.Wait;
		}

		public override void ResetState()
		{
			Result = VoiceInputResults.Timeout;
			RecognizedText = string.Empty;
			DictionaryMatch = string.Empty;
			DtmfInput = string.Empty;
			currentTryNumber = 0;
			recordingStarted = false;
			recordingFinishedEvent.Reset();
			lastRecognitionResultDt = DateTime.MinValue;
			finalizedRecognizedTextList.Clear();
			dictionary.Clear();
			hints.Clear();
		}

		/// <summary>
		/// The dialer overload has no call audio, so this component rejects it.
		/// </summary>
		public override Task<EventResults> Start(Dictionary<string, Variable> variableMap)
		{
			throw new InvalidOperationException("VoiceInputComponent can't be executed by a dialer.");
		}

		public override async Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
		{
			if (saveToFileHandler != null)
			{
				SaveToFile = saveToFileHandler();
			}

			if (fileNameHandler != null)
			{
				var name = fileNameHandler();
				// A relative name goes under the recording manager's audio folder and the
				// project's audio folder; a rooted path is used as given.
				FileName = Path.IsPathRooted(name) ?
				  name :
				  Path.Combine(RecordingManager.Instance.AudioFolder, promptQueue.ProjectAudioFolder, name);

				var dir = new FileInfo(FileName).Directory;

				if (dir != null && !dir.Exists)
				{
					dir.Create();
				}
			}

			foreach (var dicEntry in Dictionary)
			{
				dictionary.Add(dicEntry());
			}
			foreach (var hint in Hints)
			{
				hints.Add(hint());
			}

			await promptQueue.AddPrompts(InitialPrompts, tempWavFileManager);

			return await PlayNextFileAndStartRecognition(timerManager, promptQueue);
		}

		/// <summary>
		/// Idempotent: only the first call sets the event and, when the call is still up, stops the
		/// call's recording; after termination only the event is set.
		/// </summary>
		private void StopRecording(bool isCallEstablished)
		{
			if (!recordingFinishedEvent.WaitOne(0))
			{
				recordingFinishedEvent.Set();

				if (isCallEstablished)
				{
					myCall.StopRecording(false);
				}
			}
		}

		/// <summary>
		/// Each callback replaces RecognizedText and restarts the silence clock; a final segment
		/// moves into the finalized list and clears the interim text.
		/// </summary>
		private void SpeechRecognitionCallback(string recognition, bool isFinalRecognition)
		{
			if (!recordingFinishedEvent.WaitOne(0))
			{
				logFormatter.Trace("Speech recognition received: " + recognition);

				DictionaryMatch = string.Empty;
				RecognizedText = recognition;
				lastRecognitionResultDt = DateTime.Now;

				if (isFinalRecognition)
				{
					finalizedRecognizedTextList.Add(recognition);
					RecognizedText = string.Empty;
				}

				// Without a dictionary every callback is valid, and the component only finishes
				// when OnTimeout sees InputTimeout of silence.
				if (dictionary.Count == 0)
				{
					ConsolidateRecognizedText();
					Result = VoiceInputResults.ValidInput;
					return;
				}

				// Matching uses only the latest recognition, case-insensitively as a substring,
				// skipping empty entries; the first hit stops recording so later callbacks cannot
				// overwrite the match.
				Result = VoiceInputResults.InvalidInput;

				foreach (var dicEntry in dictionary)
				{
					if (!string.IsNullOrEmpty(dicEntry) && recognition.Contains(dicEntry, StringComparison.OrdinalIgnoreCase))
					{
						logFormatter.Trace("Speech recognition is a match: " + dicEntry);

						ConsolidateRecognizedText();
						DictionaryMatch = dicEntry;
						Result = VoiceInputResults.ValidInput;
						StopRecording(true);
						break;
					}
				}
			}
			else
			{
				logFormatter.Trace("Speech recognition received: " + recognition + " - but ignored because recording has finished");
			}
		}

		/// <summary>
		/// Joins finalized segments with spaces and appends the interim text unless it repeats the
		/// last segment; ["hello","world"] with interim "again" gives "hello world again". With no
		/// finalized segments, RecognizedText is left as is.
		/// </summary>
		private void ConsolidateRecognizedText()
		{
			if (finalizedRecognizedTextList.Count > 0)
			{
				var sb = new StringBuilder();

				foreach (var str in finalizedRecognizedTextList)
				{
					sb.Append(str).Append(' ');
				}

				if (!string.Equals(RecognizedText, finalizedRecognizedTextList[finalizedRecognizedTextList.Count - 1], StringComparison.OrdinalIgnoreCase))
				{
					sb.Append(RecognizedText);
				}

				RecognizedText = sb.ToString().Trim();
			}
		}

		/// <summary>
		/// Errors are logged, not rethrown, because nothing awaits this task.
		/// </summary>
		private async Task StartRecognition()
		{
			try
			{
				logFormatter.Trace("Starting speech recognition");

				// Opens a recognition session that the engine feeds back through
				// SpeechRecognitionCallback.
				var speechRecognitionTask = await speechToTextEngine.StartRecognition(LanguageCode, dictionary, hints, SpeechRecognitionCallback);
				try
				{
				var audioByteList = new List<byte>();

				logFormatter.Trace("Start sending audio stream bytes");

				// The whole recording is buffered in memory when saving, since the file is written
				// only after the loop ends.
				var buffer = new byte[32768];
				int read;
				// Keeps going while bytes arrive, and otherwise polls the stop event every 100 ms;
				// a missing stream reads as zero bytes, so the loop then only ends when
				// StopRecording sets the event.
				while ((read = myCall.LocalRecordingStream == null ?
				  0 :
				  await myCall.LocalRecordingStream.ReadAsync(buffer, CancellationToken.None)) > 0 ||
				  !recordingFinishedEvent.WaitOne(100)
				)
				{
					if (read > 0)
					{
						if (SaveToFile)
						{
							for (int i = 0; i < read; i++)
							{
								audioByteList.Add(buffer[i]);
							}
						}

						logFormatter.Trace("Sending " + read + " audio stream bytes to the speech recognition engine");

						await speechToTextEngine.ProcessAudioStreamBytes(speechRecognitionTask, buffer, read);
					}
				}

				if (SaveToFile)
				{
					logFormatter.Trace("Saving recognized audio to file '" + FileName + "'");

					// The bytes are written exactly as read from the stream, with no header added
					// here.
					using (var outputFileStream = File.Create(FileName))
					{
						await outputFileStream.WriteAsync(audioByteList.ToArray());
					}
				}

				logFormatter.Trace("Finishing speech recognition");
				}
				finally
				{
					// Ends the session after the audio and any file are done, whichever of the stop
					// paths set the event.
					await speechToTextEngine.EndRecognition(speechRecognitionTask);
				}

				logFormatter.Trace("Speech recognition finished");
			}
			catch (Exception ex)
			{
				logFormatter.Error("Speech recognition error: " + ex.ToString());
			}
		}

		/// <summary>
		/// Example with MaxRetryCount 3: failures one to three queue the error prompts plus
		/// SubsequentPrompts and listen again, while the fourth queues only the error prompts and
		/// moves on.
		/// </summary>
		private async Task<EventResults> CheckRetries(TimerManager timerManager, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, List<AbsPrompt> errorPromptList, string errorDescription)
		{
			if (++currentTryNumber <= MaxRetryCount)
			{
				logFormatter.Trace(errorDescription + ", repeating voice input prompts...");

				// Clears digits so a new attempt starts from nothing.
				DtmfInput = string.Empty;
				await promptQueue.AddPrompts(errorPromptList, tempWavFileManager);
				await promptQueue.AddPrompts(SubsequentPrompts, tempWavFileManager);

				return await PlayNextFileAndStartRecognition(timerManager, promptQueue);
			}
			else
			{
				logFormatter.Trace(errorDescription + ", but MaxRetryCount has been reached, exiting voice input...");

				await promptQueue.AddPrompts(errorPromptList, tempWavFileManager);

				return EventResults.MoveToNextComponent;
			}
		}

		private async Task<EventResults> CheckDtmf(TimerManager timerManager, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit)
		{
			// A stop digit is tested before appending, so it never becomes part of DtmfInput.
			if (StopDigitList.Contains(digit))
			{
				if (DtmfInput.Length < MinDigits)
				{
					Result = VoiceInputResults.InvalidInput;
					return await CheckRetries(timerManager, tempWavFileManager, promptQueue, InvalidInputPrompts, $"Digit '{digit}' is stop digit, but DtmfInput length is shorter than MinDigits");
				}
				else
				{
					logFormatter.Trace($"Digit '{digit}' is stop digit, and DtmfInput length is larger than or equal to MinDigits, exiting voice input...");
					Result = VoiceInputResults.ValidDtmfInput;
					return EventResults.MoveToNextComponent;
				}
			}

			// Appended before validation, so an invalid digit stays in DtmfInput until a retry
			// clears it.
			DtmfInput += digit;

			// With MinDigits 3 and MaxDigits 6: after "12" and after "123" the timer waits
			// DtmfTimeout, and the sixth valid digit finishes; a stop digit after "12" counts as
			// invalid input.
			if (ValidDigitList.Contains(digit))
			{
				if (DtmfInput.Length < MinDigits)
				{
					logFormatter.Trace($"Digit '{digit}' is valid, but we need more digits, keep waiting {DtmfTimeout}ms...");

					timerManager.AddTimer(null, DtmfTimeout);
					return EventResults.Wait;
				}
				else if (DtmfInput.Length < MaxDigits)
				{
					logFormatter.Trace($"Digit '{digit}' is valid, we have enough digits (MinDigits), but we might need more digits (MaxDigits), keep waiting {DtmfTimeout}ms...");

					timerManager.AddTimer(null, DtmfTimeout);
					return EventResults.Wait;
				}
				else
				{
					logFormatter.Trace($"Digit '{digit}' is valid, and we have all the digits we need, exiting voice input...");
					Result = VoiceInputResults.ValidDtmfInput;
					return EventResults.MoveToNextComponent;
				}
			}

			Result = VoiceInputResults.InvalidInput;

			return await CheckRetries(timerManager, tempWavFileManager, promptQueue, InvalidInputPrompts, $"Digit '{digit}' is invalid");
		}

		public override Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit)
		{
			if (AllowDtmfInput)
			{
				logFormatter.Trace($"Digit detected: '{digit}' - canceling timer");

				// Any digit ends speech recognition for this attempt, so later speech cannot
				// compete with keypad entry.
				StopRecording(true);
				timerManager.CancelTimer();

				return CheckDtmf(timerManager, tempWavFileManager, promptQueue, digit);
			}
			else
			{
				// With DTMF disabled, digits are logged and the component keeps waiting.
				return IgnoreDTMFReceivedEventWithResult(digit, EventResults.Wait);
			}
		}

		public override async Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
		{
			return await PlayNextFileAndStartRecognition(timerManager, promptQueue);
		}

		public override Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
		{
			return IgnoreEventWithResult(nameof(OnTransferFailed), EventResults.Wait);
		}

		public override Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result)
		{
			return IgnoreMakeCallResult(result, EventResults.Wait);
		}

		public override Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
		{
			if (recordingStarted)
			{
				logFormatter.Trace("OnCallTerminated - stopping recording and canceling timer");

				// The call is gone, so only the stop event is set and the recording is not stopped
				// on the call.
				StopRecording(false);
				timerManager.CancelTimer();
			}
			else
			{
				logFormatter.Trace("OnCallTerminated before start recording");
			}

			return Task.FromResult(EventResults.MoveToNextComponent);
		}

		/// <summary>
		/// The same handler serves the DTMF inter-digit timer and the 250 ms silence poll; entered
		/// digits decide which branch applies.
		/// </summary>
		public override async Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state)
		{
			if (AllowDtmfInput && DtmfInput.Length > 0)
			{
				if (DtmfInput.Length < MinDigits)
				{
					Result = VoiceInputResults.InvalidInput;
					return await CheckRetries(timerManager, tempWavFileManager, promptQueue, InvalidInputPrompts, "Timeout expired");
				}
				else
				{
					logFormatter.Trace($"We have all the digits we need, exiting voice input...");
					Result = VoiceInputResults.ValidDtmfInput;
					return EventResults.MoveToNextComponent;
				}
			}
			else
			{
				// Elapsed time counts from the last recognition callback, so each new partial
				// result postpones the end.
				var elapsedMs = DateTime.Now - lastRecognitionResultDt;

				if (elapsedMs.TotalMilliseconds > InputTimeout)
				{
					logFormatter.Trace("No voice input after " + InputTimeout + "ms, stopping speech recognition.");

					StopRecording(true);

					if (Result == VoiceInputResults.Timeout)
					{
						return await CheckRetries(timerManager, tempWavFileManager, promptQueue, TimeoutPrompts, "Timeout expired");
					}
					else if (Result == VoiceInputResults.InvalidInput)
					{
						return await CheckRetries(timerManager, tempWavFileManager, promptQueue, InvalidInputPrompts, "Invalid input");
					}
					else
					{
						logFormatter.Trace("Voice input is valid, moving to next component with RecognizedText='" + RecognizedText + "'");

						return EventResults.MoveToNextComponent;
					}
				}
				else if (dictionary.Count > 0 && Result == VoiceInputResults.ValidInput)
				{
					logFormatter.Trace("Voice input is a valid dictionary match, moving to next component with DictionaryMatch='" + DictionaryMatch + "' - RecognizedText='" + RecognizedText + "'");

					return EventResults.MoveToNextComponent;
				}
				else
				{
					// Re-polls at most every 250 ms, landing just past the deadline; with
					// InputTimeout 2000 and 1900 ms elapsed it waits min(250, 110) = 110 ms.
					timerManager.AddTimer(null, Math.Min(250, 10 + InputTimeout - (int)elapsedMs.TotalMilliseconds));
					return EventResults.Wait;
				}
			}
		}
	}
}
