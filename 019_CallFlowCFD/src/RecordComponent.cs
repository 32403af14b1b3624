/*
 * Plays prompts and an optional beep, records the caller, and saves the recording either to a
 * chosen file or to a generated temporary file. It exposes Result, Duration, StopDigit, AudioId
 * and FileName for later components. Start resets these outputs, resolves the target file name and
 * folder, and queues the prompts. PlayNextFileAndRecord, which OnPromptPlayed calls again after
 * each prompt, starts recording once the queue is empty. A stop digit, the MaxTime timer or a
 * hang-up then calls StopRecording, which fixes the final file name and copies the call's local
 * recording stream into it.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using MailKit;
using MimeKit;

namespace CallFlow.CFD
{
    public class RecordComponent : AbsComponent
    {
        /// <summary>
        /// Outcome exposed through Result. Completed follows a timeout or a hang-up, StopDigit
        /// follows a terminating key press, and NothingRecorded means recording never started or
        /// failed to start.
        /// </summary>
        public enum RecordResults
        {
            Completed,
            StopDigit,
            NothingRecorded,
        }

        public bool Beep { get; set; } = true;

        /// <summary>
        /// Target path. When SaveToFile is false, StopRecording overwrites it with the generated
        /// temporary file name.
        /// </summary>
        public string FileName { get; set; } = String.Empty;
        public List<AbsPrompt> Prompts { get; set; } = new List<AbsPrompt>();

        /// <summary>
        /// Reset to NothingRecorded at each Start and changed only when a running recording is
        /// stopped.
        /// </summary>
        public RecordResults Result { get; private set; } = RecordResults.NothingRecorded;

        public string StopDigit { get; private set; } = String.Empty;

        /// <summary>
        /// Path the recording was saved to: the temporary name when SaveToFile is false, otherwise
        /// FileName.
        /// </summary>
        public string AudioId { get; private set; } = String.Empty;

        public RecordComponent(string name, ICallflow callflow, ICall myCall, string logHeader)
            : base(name, callflow, myCall, logHeader)
        {
        }        

        public int MaxTime { get; set; }
        public bool TerminateByDtmf { get; set; }
        public bool SaveToFile { get; set; }

        public BooleanExpressionHandler SaveToFileHandler { set => saveToFileHandler = value; }
        public StringExpressionHandler FileNameHandler { set => fileNameHandler = value; }

        /// <summary>
        /// Whole seconds, truncated, from the recording start until StopRecording returns; for
        /// example, 12.8 seconds gives 12.
        /// </summary>
        public int Duration { get; private set; } = 0;

        private bool recordingStarted;
        /// <summary>
        /// Set when StartRecording succeeds; the stop handlers subtract it from the current time to
        /// get Duration.
        /// </summary>
        private DateTime recordingStartDt = DateTime.MinValue;

        private BooleanExpressionHandler saveToFileHandler;
        private StringExpressionHandler fileNameHandler;

        public override void ResetState()
        {
            recordingStarted = false;
        }

        public override System.Threading.Tasks.Task<EventResults> Start(Dictionary<string, Variable> variableMap)
        {
            throw new InvalidOperationException("RecordComponent can't be executed by a dialer.");
        }

        public override async System.Threading.Tasks.Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            Result = RecordResults.NothingRecorded;
            Duration = 0;
            StopDigit = string.Empty;
            AudioId = string.Empty;
            // Both handlers are evaluated once per run, here, before any prompt plays. Without a
            // FileName handler, FileName keeps its configured value unchanged.
            if (saveToFileHandler != null)
            {
                SaveToFile = saveToFileHandler();
            }
            if (fileNameHandler != null)
            {
                // A rooted path is kept as is. A relative one is placed under the shared audio
                // folder and this project's audio folder; for example, msg.wav in project folder P
                // becomes AudioFolder/P/msg.wav.
                String fileName = fileNameHandler();

                //Ensure that the filename is relative to the current callflow audiofolder
                FileName = Path.IsPathRooted(fileName) ?
                    fileName : Path.Combine(RecordingManager.Instance.AudioFolder, promptQueue.ProjectAudioFolder, fileName);

                //Ensure that the folder exists
                FileInfo fileInfo = new FileInfo(FileName);
                // The containing folder is created now so the file can be opened when recording
                // stops. Directory is null only for a root path, which is skipped.
                var recordingFolder = fileInfo.Directory;
                if (recordingFolder != null)
                {
                    if (!recordingFolder.Exists)
                    {
                        logFormatter.Trace("Creating folder for recording '" + recordingFolder.Name + "'");
                        recordingFolder.Create();
                    }
                }
            }
            recordingStarted = false;
            //Add the prompt queue provided by the user
            await promptQueue.AddPrompts(Prompts, tempWavFileManager);

            //Add a beep Prompt to the PromptQueue if a beep was defined
            if (Beep)
            {
                await promptQueue.AddPrompt(new AudioFilePrompt(
                    new StringExpressionHandler(() =>
                    {
                        return "beep.wav";
                    })), tempWavFileManager);
            }

            //Play the prompt and wait for its end event to start recording
            return await PlayNextFileAndRecord(timerManager, promptQueue);
        }

        private async System.Threading.Tasks.Task<EventResults> PlayNextFileAndRecord(TimerManager timerManager, PromptQueue promptQueue)
        {
            // PlayNext returning false is taken to mean the queue is empty, and recording starts
            // then. Otherwise the end of the started prompt returns through OnPromptPlayed, which
            // calls this method again.
            if (!promptQueue.PlayNext(PlayPromptOptions.AllowCaching | PlayPromptOptions.DeleteWavFiles))
            {
                //We are done playing the PromptQueue so start recording
                logFormatter.Trace("Start recording audio from caller");

                // This local variable shadows the field. On failure Result stays NothingRecorded,
                // no timer is armed and the flow moves on.
                var recordingStarted = await myCall.StartRecording(RecordDirection.Listen);
                if (!recordingStarted)
                {
                    logFormatter.Error("Recording could not be started");
                    //Skip the recording and move directly to the next component
                    Result = RecordResults.NothingRecorded;
                    return EventResults.MoveToNextComponent;
                }

                // Taken right after a successful start, so Duration does not include prompt
                // playback.
                recordingStartDt = System.DateTime.Now;
                
                this.recordingStarted = true;
                //Start the timer to stop recording when reach the MaxTime
                timerManager.AddTimer(null, MaxTime, -1);
            }
            //Wait to timeout or DTMFReceived
            return EventResults.Wait;
        }

        /// <summary>
        /// A digit stops the recording only while recording and only when TerminateByDtmf is set.
        /// In that case the file is saved first, then Result, Duration and StopDigit are filled in
        /// and the timer is cancelled.
        /// </summary>
        public override async System.Threading.Tasks.Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit)
        {
            if (recordingStarted)
            {
                //Check if the terminate by DTMF flag is true
                if (TerminateByDtmf)
                {
                    logFormatter.Trace("Stop digit detected: '" + digit + "' - stopping recording");

                    await StopRecording(true, tempWavFileManager, promptQueue);
                    Result = RecordResults.StopDigit;
                    Duration = (int)(System.DateTime.Now - recordingStartDt).TotalSeconds;
                    // The pressed char is exposed as a one-character string; for example, '#'
                    // becomes "#".
                    StopDigit = Convert.ToString(digit);

                    //Cancel timer
                    timerManager.CancelTimer();
                    //Move to next component
                    return EventResults.MoveToNextComponent;
                }

                //Ignore DTMF because TerminateByDtmf is false
                logFormatter.Trace("Ignoring DTMF '" + digit + "' because TerminateByDtmf=false");
             
            }
            else
            {
                //Ignore DTMF because recording didn't start yet
                logFormatter.Trace("Ignoring DTMF '" + digit + "' because recording didn't start yet");
            }

            return EventResults.Wait;
        }



        public override async System.Threading.Tasks.Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            //Play next file and wait or start recording
            return await PlayNextFileAndRecord(timerManager, promptQueue);
        }

        public override System.Threading.Tasks.Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            return IgnoreEventWithResult("OnTransferFailed", EventResults.Wait);
        }

        public override System.Threading.Tasks.Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result)
        {
            return IgnoreMakeCallResult(result, EventResults.Wait);
        }

        /// <summary>
        /// On a hang-up during recording, StopRecording gets false, so it skips the call's
        /// StopRecording and only saves the stream; the result still counts as Completed. A hang-up
        /// before recording leaves Result as NothingRecorded.
        /// </summary>
        public override async System.Threading.Tasks.Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            //Stop recording and set result as failed
            if (recordingStarted)
            {
                logFormatter.Trace("OnCallTerminated - stopping recording and canceling timer");

                //Pass false because call was terminated by the remote party
                await StopRecording(false, tempWavFileManager, promptQueue);
                Result = RecordResults.Completed;
                Duration = (int)(System.DateTime.Now - recordingStartDt).TotalSeconds;

                timerManager.CancelTimer();
            }
            else
            {
                logFormatter.Trace("OnCallTerminated before start recording");
            }

            //Move to next component
            return EventResults.MoveToNextComponent;
        }

        /// <summary>
        /// Timer expiry ends a running recording as Completed. No timer is armed before recording
        /// starts, so a timeout at that stage throws.
        /// </summary>
        public override async System.Threading.Tasks.Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state)
        {
            if (recordingStarted)
            {
                logFormatter.Trace("Recording MaxTime elapsed - stopping recording");

                await StopRecording(true, tempWavFileManager, promptQueue);
                Result = RecordResults.Completed;
                Duration = (int)(System.DateTime.Now - recordingStartDt).TotalSeconds;

                return EventResults.MoveToNextComponent;
            }
            else
            {
                throw new Exception("OnTimeout received but recording didn't start yet");
            }
            
        }

        /// <summary>
        /// isCallEstablished decides whether the call's recording is stopped explicitly. The final
        /// name is chosen next. The method then waits up to about 9.9 seconds (99 polls of 100 ms)
        /// for LocalRecordingState to leave Recording before it copies the stream.
        /// </summary>
        private async System.Threading.Tasks.Task StopRecording(bool isCallEstablished, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            if (isCallEstablished)
            {
                //Stop the phisical (temp) recording (from user to temp folder)
                myCall.StopRecording(false);
            }

            if (SaveToFile == false)
            {
                // The temporary name is registered with tempWavFileManager and also written into
                // FileName, so the copy below and later components use it.
                AudioId = RecordingManager.Instance.GetNextTemporalAudioFileName(promptQueue.ProjectAudioFolder, tempWavFileManager);
                // If FileName is not set use AudioId for populating the file name
                FileName = AudioId;
            }
            else
            {
                AudioId = FileName;
            }

            int i = 0;
            //Wait until LocalRecordingState is NotRecording
            while ((++i < 100) && (myCall.LocalRecordingState == LocalRecordingState.Recording))
            {
                await System.Threading.Tasks.Task.Delay(100);
            }

            logFormatter.Trace("Saving recording to file '" + FileName + "'");

            // Copies the local recording stream into the target file; the using block closes the
            // file once the copy completes.
            using (Stream outputFileStream = System.IO.File.Create(FileName))
            {
                //Copy the temp file to the final output file
                await myCall.LocalRecordingStream.CopyToAsync(outputFileStream);
            }
        }
    }
}
