/*
 * Transcribes a recorded audio file as one call flow step. Start resolves the file path from the
 * optional name handler, evaluates every hint handler, reads the whole file, and passes the
 * language code, hints and bytes to the speech-to-text engine, storing the result in
 * RecognizedText. Both Start overloads do the same work and move to the next component once
 * transcription completes. ResetState must run between executions, because each start appends
 * hints without clearing them.
 */
namespace CallFlow.CFD;

public class TranscribeAudioComponent : AbsComponent {
    public string LanguageCode { get; set; } = "en-US";
    public string FileName { get; set; } = string.Empty;
    public List<StringExpressionHandler> Hints { get; set; } = new();

    private readonly AbsSpeechToTextEngine speechToTextEngine;
    public string RecognizedText { get; private set; } = string.Empty;

    private readonly List<string> hints = new();
    /// <summary>
    /// Evaluated at each start; when it is null, the FileName property is used as already set.
    /// </summary>
    private StringExpressionHandler? fileNameHandler;

    public TranscribeAudioComponent(string name, ICallflow callflow, ICall myCall, string logHeader, AbsSpeechToTextEngine speechToTextEngine) 
        : base(name, callflow, myCall, logHeader) {
        this.speechToTextEngine = speechToTextEngine;
    }

    /// <summary>
    /// Write-only; the handler is only called from ExecuteStart.
    /// </summary>
    public StringExpressionHandler? FileNameHandler { set { fileNameHandler = value; } }

    public override void ResetState() {
        RecognizedText = string.Empty;
        hints.Clear();
    }

    private async Task PerformTranscription() {
        logFormatter.Trace("Reading audio file");
        // Loads the whole file into memory; a missing file throws, and the exception propagates
        // out of Start.
        var content = File.ReadAllBytes(FileName);

        logFormatter.Trace("Starting audio transcription");
        RecognizedText = await speechToTextEngine.TranscribeAudio(LanguageCode, hints, content);

        logFormatter.Trace($"Audio transcription finished, result is: " + RecognizedText);
    }

    private async Task<EventResults> ExecuteStart() {
        if (fileNameHandler != null) {
            string fileName = fileNameHandler();

            // Rooted paths are used as given; a relative name such as "msg.wav" is joined to the
            // recording manager's audio folder.
            if (Path.IsPathRooted(fileName)) {
                FileName = fileName;
            } else {
                FileName = Path.Combine(RecordingManager.Instance.AudioFolder, fileName);
            }

            //create directory if it does not exists
            var directory = new FileInfo(FileName).Directory;
            if (directory != null && !directory.Exists) {
                directory.Create();
            }
        }

        //generate hints from specified handlers
        foreach(var handler in Hints) {
            // Each handler is called once per start, and its string joins the list passed to the
            // engine.
            hints.Add(handler());
        }

        await PerformTranscription();

        return EventResults.MoveToNextComponent;
    }

    public override async Task<EventResults> Start(Dictionary<string, Variable> variableMap) {
        return await ExecuteStart();
    }

    public override async Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) {
        return await ExecuteStart();
    }

    public override Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit) {
        return IgnoreDTMFReceivedEventWithResult(digit, EventResults.MoveToNextComponent);
    }

    public override Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) {
        return IgnoreEventWithResult("OnPromptPlayed", EventResults.MoveToNextComponent);
    }

    public override Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) {
        return IgnoreEventWithResult("OnTransferFailed", EventResults.MoveToNextComponent);
    }

    public override Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result) {
        return IgnoreMakeCallResult(result, EventResults.MoveToNextComponent);
    }

    public override Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) {
        // The only event routed to ProcessEventWithResult rather than to an ignore helper.
        return ProcessEventWithResult("OnCallTerminated", EventResults.MoveToNextComponent);
    }

    public override Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state) {
        return IgnoreEventWithResult("OnTimeout", EventResults.MoveToNextComponent);
    }
}
