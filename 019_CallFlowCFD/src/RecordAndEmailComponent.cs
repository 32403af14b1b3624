/*
 * Plays the configured prompts and an optional beep, records what the caller says, and emails the
 * recording as a WAV attachment. Start queues the prompts and hands control to
 * PlayNextFileAndRecord. OnPromptPlayed calls that method again after each prompt, and it starts
 * recording only once the queue is empty. Recording then ends on a stop digit (OnDTMFReceived),
 * when the MaxTime timer fires (OnTimeout) or when the call ends (OnCallTerminated), and each of
 * these paths sends the email. The recordingStarted field is the state these handlers share to
 * tell whether a recording is running, and ResetState clears it between runs.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using MailKit;
using MimeKit;
using SOLLAVEX.Configuration;
using _BRIVOLIA.Mail;

namespace CallFlow.CFD
{
    public class RecordAndEmailComponent : AbsComponent
    {
        /// <summary>
        /// Mail service used when UseServerSettings is true. It stays null with the four-argument
        /// constructor, and SendEmail then falls back to MailSenderService.Instance.
        /// </summary>
        private readonly IMailSenderService _mailSenderService;

        /// <summary>
        /// When true, Start queues beep.wav after the user prompts, so the beep is the last thing
        /// played before recording begins.
        /// </summary>
        public bool Beep { get; set; } = true;

        public List<AbsPrompt> Prompts { get; set; } = new List<AbsPrompt>();

        /// <summary>
        /// Email sending options
        /// </summary>
        public bool UseServerSettings { get; set; } = true;
        /// <summary>
        /// Server, Port, EnableSSL, UserName, Password and From are read only when
        /// UseServerSettings is false. Their handlers, when set, replace them at send time.
        /// </summary>
        public string Server { get; set; } = String.Empty;
        public int Port { get; set; } = -1;
        public bool EnableSSL { get; set; } = true;
        public string UserName { get; set; } = String.Empty;
        public string Password { get; set; } = String.Empty;
        public string From { get; set; } = String.Empty;
        /// <summary>
        /// To, CC, BCC, Subject and Body are used in both sending modes. SendEmail overwrites them
        /// from their handlers, when set, just before sending.
        /// </summary>
        public string To { get; set; } = String.Empty;
        public string CC { get; set; } = String.Empty;
        public string BCC { get; set; } = String.Empty;
        public string Subject { get; set; } = String.Empty;
        public string Body { get; set; } = String.Empty;

        /// <summary>
        /// Passed only to the custom-server overload of SendMail; the server-settings call does not
        /// take a priority.
        /// </summary>
        public MimeKit.MessagePriority Priority { get; set; } = MessagePriority.Normal;

        public RecordAndEmailComponent(string name, ICallflow callflow, ICall myCall, string logHeader)
            : base(name, callflow, myCall, logHeader)
        {
        }

        public RecordAndEmailComponent(string name, ICallflow callflow, ICall myCall, string logHeader, IMailSenderService mailSenderService)
            : base(name, callflow, myCall, logHeader)
        {
            _mailSenderService = mailSenderService;
        }

        /// <summary>
        /// Value handed to the timer armed when recording starts; OnTimeout treats that timer's
        /// expiry as the end of the recording.
        /// </summary>
        public int MaxTime { get; set; }
        /// <summary>
        /// When false, digits pressed during recording are logged and ignored, so only the timer or
        /// a hang-up ends the recording.
        /// </summary>
        public bool TerminateByDtmf { get; set; }

        public bool IsBodyHtml { get; set; }

        /// <summary>
        /// Write-only setters that store expression handlers. SendEmail evaluates each one at send
        /// time, so the values can depend on variables set earlier in the call flow.
        /// </summary>
        public StringExpressionHandler ServerHandler { set => serverHandler = value; }
        public IntegerExpressionHandler PortHandler { set => portHandler = value; }
        public BooleanExpressionHandler EnableSSLHandler { set => enableSSLHandler = value; }
        public StringExpressionHandler UserNameHandler { set => userNameHandler = value; }
        public StringExpressionHandler PasswordHandler { set => passwordHandler = value; }
        public StringExpressionHandler FromHandler { set => fromHandler = value; }
        public StringExpressionHandler ToHandler { set => toHandler = value; }
        public StringExpressionHandler CCHandler { set => ccHandler = value; }
        public StringExpressionHandler BCCHandler { set => bccHandler = value; }
        public StringExpressionHandler SubjectHandler { set => subjectHandler = value; }
        public StringExpressionHandler BodyHandler { set => bodyHandler = value; }

        /// <summary>
        /// True only after StartRecording has reported success. OnDTMFReceived, OnTimeout and
        /// OnCallTerminated use it to decide whether there is a recording to stop or send.
        /// </summary>
        private bool recordingStarted;

        private StringExpressionHandler serverHandler;
        private IntegerExpressionHandler portHandler;
        private BooleanExpressionHandler enableSSLHandler;
        private StringExpressionHandler userNameHandler;
        private StringExpressionHandler passwordHandler;
        private StringExpressionHandler fromHandler;
        private StringExpressionHandler toHandler;
        private StringExpressionHandler ccHandler;
        private StringExpressionHandler bccHandler;
        private StringExpressionHandler subjectHandler;
        private StringExpressionHandler bodyHandler;

        public override void ResetState()
        {
            // Clears the flag so a new run does not handle events as if the previous recording
            // were still active.
            recordingStarted = false;
        }

        public override System.Threading.Tasks.Task<EventResults> Start(Dictionary<string, Variable> variableMap)
        {
            // This component needs a live call and a prompt queue, so the overload without them
            // always throws.
            throw new InvalidOperationException("RecordAndEmailComponent can't be executed by a dialer.");
        }

        public override async System.Threading.Tasks.Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            // Cleared before the prompts play, so digits pressed during the prompts are ignored.
            recordingStarted = false;
            //Add the prompt queue provided by the user
            await promptQueue.AddPrompts(Prompts, tempWavFileManager);

            //Add a beep Prompt to the PromptQueue if a beep was defined
            if (Beep)
            {
                // The beep is queued as an ordinary audio file prompt whose expression always
                // yields beep.wav.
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
            // PlayNext returning false is taken to mean the queue is empty, and that is the point
            // where recording starts. Otherwise the end of the started prompt comes back through
            // OnPromptPlayed, which calls this method again.
            if (!promptQueue.PlayNext(PlayPromptOptions.AllowCaching | PlayPromptOptions.DeleteWavFiles))
            {
                //We are done playing the PromptQueue so start recording
                logFormatter.Trace("Start recording audio from caller");

                // This local variable shadows the field. The field is set only after a successful
                // start, so a failed start leaves the component not recording and moves straight
                // on.
                var recordingStarted = await myCall.StartRecording(RecordDirection.Listen);
                if (!recordingStarted)
                {
                    logFormatter.Error("Recording could not be started");
                    //Skip the recording and move directly to the next component
                    return EventResults.MoveToNextComponent;
                }
                // Set before the timer is armed, so OnTimeout recognises the timeout that this
                // timer produces.
                this.recordingStarted = true;
                //Start the timer to stop recording when reach the MaxTime
                timerManager.AddTimer(null, MaxTime, -1);
            }

            //Wait to timeout or DTMFReceived
            return EventResults.Wait;
        }

        /// <summary>
        /// A digit counts only while recording and only when TerminateByDtmf is set. In that case
        /// the recording is stopped and emailed, the MaxTime timer is cancelled and the flow moves
        /// on. Every other digit leaves the component waiting.
        /// </summary>
        public override async System.Threading.Tasks.Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit)
        {
            if (recordingStarted)
            {

                //Check if the terminate by DTMF flag is true
                if (TerminateByDtmf)
                {
                    logFormatter.Trace("Stop digit detected: '" + digit + "' - stopping recording");

                    // StopRecording also sends the email, so this await completes only after the
                    // mail attempt.
                    await StopRecording();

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
            // Transfer results do not concern this component, so it keeps waiting.
            return IgnoreEventWithResult("OnTransferFailed", EventResults.Wait);
        }

        public override System.Threading.Tasks.Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result)
        {
            return IgnoreMakeCallResult(result, EventResults.Wait);
        }

        public override async System.Threading.Tasks.Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
        {
            logFormatter.Trace("OnCallTerminated canceling timer");
            // The MaxTime timer is cancelled first because the call has already ended.
            timerManager.CancelTimer();

            //Send EMail
            if (recordingStarted)
            {
                await SendEmail();
            }

            // Always moves on after a hang-up, whether or not a recording was sent.
            return EventResults.MoveToNextComponent;

            
        }

        /// <summary>
        /// Fired by the timer armed in PlayNextFileAndRecord. The recording is stopped and emailed,
        /// and the flow moves on. The timer is armed only after recordingStarted is set, so a
        /// timeout arriving before that is treated as an error and throws.
        /// </summary>
        public override async System.Threading.Tasks.Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state)
        {

            if (recordingStarted)
            {
                logFormatter.Trace("Recording MaxTime elapsed - stopping recording");

                await StopRecording();

                return EventResults.MoveToNextComponent;
            }
            else
            {
                throw new System.Exception("OnTimeout received but recording didn't start yet");
            }

        }

        /// <summary>
        /// Every stop by digit or timeout goes through here, so each one stops the call's recording
        /// and then sends the mail.
        /// </summary>
        private async System.Threading.Tasks.Task StopRecording()
        {
            //Stop the phisical (temp) recording (from user to temp folder)
            myCall.StopRecording(false);

            await SendEmail();

        }

        /// <summary>
        /// Evaluates the recipient, subject and body handlers, waits for the call to finish writing
        /// the recording, and attaches the local recording stream as Recording.wav. It then sends
        /// through either the shared mail service or an explicitly configured server.
        /// </summary>
        private async System.Threading.Tasks.Task SendEmail()
        {
            //Calculate expression handlers
            if (toHandler != null)
            {
                To = toHandler();
            }
            if (ccHandler != null)
            {
                CC = ccHandler();
            }
            if (bccHandler != null)
            {
                BCC = bccHandler();
            }  
            if (subjectHandler != null)
            {
                Subject = subjectHandler();
            }
            if (bodyHandler != null)
            {
                Body = bodyHandler();
            }

            // Polls up to 99 times at 100 ms intervals, because ++i < 100 fails when i reaches
            // 100. The wait is therefore at most about 9.9 seconds, and the method continues
            // whether or not the state has changed.
            int i = 0;
            //Wait until LocalRecordingState is NotRecording
            while ((++i < 100) && (myCall.LocalRecordingState == LocalRecordingState.Recording))
            {
                await System.Threading.Tasks.Task.Delay(100);
            }

            // The attachment wraps the call's local recording stream directly, with a fixed name
            // and MIME type.
            var attachments = new List<MailAttachment>
            {
                new MailAttachment("Recording.wav", myCall.LocalRecordingStream, "audio/wav")
            };

            if (UseServerSettings)
            {
                // Uses the injected service if one was given to the constructor, otherwise the
                // shared instance. Priority and the connection properties are not used on this
                // path.
                await EMailSenderHelper.SendMail(_mailSenderService ?? MailSenderService.Instance, logFormatter, To, CC, BCC, Subject, Body, IsBodyHtml, false, attachments);
            }
            else
            {
                // Connection settings are evaluated only on this branch, so their handlers run
                // only when custom server settings are chosen.
                if (serverHandler != null)
                {
                    Server = serverHandler();
                }
                if (portHandler != null)
                {
                    Port = portHandler();
                }
                if (enableSSLHandler != null)
                {
                    EnableSSL = enableSSLHandler();
                }
                if (userNameHandler != null)
                {
                    UserName = userNameHandler();
                }
                if (passwordHandler != null)
                {
                    Password = passwordHandler();
                }
                if (fromHandler != null)
                {
                    From = fromHandler();
                }
                await EMailSenderHelper.SendMail(logFormatter, Server, Port, EnableSSL, UserName, Password, From, To, CC, BCC, Subject, Body, IsBodyHtml, Priority, false, attachments);
            }
        }
    }
}
