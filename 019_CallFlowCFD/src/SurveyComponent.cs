/*
 * Runs a keypad-driven survey as a call flow step, driven by call events (digit received, prompt
 * played, timeout, hang-up) that the host delivers one at a time. Start resolves the output paths,
 * builds the CSV header row and queues the intro prompts, and NextQuestion then queues each
 * question's prompts in turn. Every event is handed to the current AbsSurveyQuestion, whose
 * QuestionEventResults reply decides whether to advance, keep waiting, or reset and retry through
 * CheckRetries. Answers go into a comma-joined row that is appended to the CSV file once all
 * questions are done, or at hang-up when partial answers are allowed.
 */
using System.Text;

namespace CallFlow.CFD;

public class SurveyComponent : AbsComponent
{
    /// <summary>
    /// Static, so it is shared by every SurveyComponent in the process; it lets only one survey
    /// append to a CSV file at a time.
    /// </summary>
    private static readonly SemaphoreSlim semaphoreSlim = new(1, 1);

    /// <summary>
    /// When set, these delegates are evaluated in Start and their results replace RecordingsPath
    /// and ExportToCSVFile.
    /// </summary>
    private StringExpressionHandler? recordingsPathHandler;
    private StringExpressionHandler? exportToCSVFileHandler;

    /// <summary>
    /// Two comma-joined rows built in parallel: the header row is filled completely in Start, and
    /// the value row gets one entry per parameter and then one per answered question.
    /// </summary>
    private string resultHeaders = string.Empty;
    private string result = string.Empty;

    /// <summary>
    /// Incremented by every failed attempt in CheckRetries and zeroed only in ResetState, so
    /// MaxRetryCount counts failures across all questions of one run.
    /// </summary>
    private int currentTryNumber = 0;
    /// <summary>
    /// Index into SurveyQuestions of the question now being asked; it also equals the number of
    /// answers already added to the value row.
    /// </summary>
    private int currentQuestion = 0;

    public List<AbsPrompt> IntroductoryPrompts { get; set; } = new();
    public List<AbsPrompt> GoodbyePrompts { get; set; } = new();
    public List<AbsPrompt> TimeoutPrompts { get; set; } = new();
    public List<AbsPrompt> InvalidDigitPrompts { get; set; } = new();

    public List<AbsSurveyQuestion> SurveyQuestions { get; set; } = new();

    public List<Parameter> Parameters { get; set; } = new();
    public bool AllowDtmfInput { get; set; } = true;
    /// <summary>
    /// Milliseconds to wait for a digit after the last queued prompt has played.
    /// </summary>
    public int Timeout { get; set; } = 5000;
    public int MaxRetryCount { get; set; } = 3;
    public string RecordingsPath { get; set; } = string.Empty;
    public string ExportToCSVFile { get; set; } = string.Empty;

    public SurveyComponent(string? name, ICallflow callflow, ICall myCall, string logHeader) : base(name, callflow, myCall, logHeader)
    {
    }

    /// <summary>
    /// When true, a hang-up pads the missing answers with empty values and still writes the row.
    /// </summary>
    public bool AllowPartialAnswers { get; set; } = false;

    public StringExpressionHandler RecordingsPathHandler
    {
        set { this.recordingsPathHandler = value; }
    }

    public StringExpressionHandler ExportToCSVFileHandler
    {
        set { this.exportToCSVFileHandler = value; }
    }

    public string ResultHeaders => this.resultHeaders;
    public string Result => this.result;

    private void AddHeader(string header)
    {
        AddCsvValue(ref this.resultHeaders, header);
    }

    /// <summary>
    /// Internal so that question classes can append their answer to the value row.
    /// </summary>
    internal void AddResult(string value)
    {
        AddCsvValue(ref this.result, value);
    }

    internal void PlayNextFile(TimerManager timerManager, PromptQueue promptQueue)
    {
        // Play next file and if we are done with prompts, 
        // allow user input and start timing out the current question.
        if (!promptQueue.PlayNext(this.AllowDtmfInput ? PlayPromptOptions.AllowInterrupt : PlayPromptOptions.HearAll))
        {
            this.logFormatter.Trace($"No more files to play, setting up timer to wait for DTMF input during {this.Timeout}ms...", Array.Empty<object>());

            // Expiry of this timer arrives as OnTimeout, which lets the current question decide
            // what a silence means.
            timerManager.AddTimer(null, this.Timeout);
        }
    }

    /// <summary>
    /// Records the Listen direction and arms a timer for maxTime; when this returns false, the
    /// calling question reports a wrong answer.
    /// </summary>
    internal async Task<bool> StartRecording(TimerManager timerManager, int maxTime)
    {
        if (await this.myCall.StartRecording(RecordDirection.Listen))
        {
            this.logFormatter.Trace("Recording started", Array.Empty<object>());

            // Set a timer in case we wait too long to stop recording
            timerManager.AddTimer(null, maxTime);

            return true;
        }
        else
        {
            this.logFormatter.Error("Recording could not be started, aborting survey...", Array.Empty<object>());
            return false;
        }
    }

    internal async Task<string> StopRecording()
    {
        // Stop recording and save it to file
        this.myCall.StopRecording();

        // Polls up to 100 times at 100 ms, about 10 seconds, for the recording to stop; after that
        // it continues whatever the state.
        int counter = 0;

        while (counter++ < 100 && myCall.LocalRecordingState == LocalRecordingState.Recording)
        {
            await Task.Delay(100);
        }

        // The recordings folder is created on first use.
        DirectoryInfo recordingsPathFolderInfo = new(this.RecordingsPath);

        if (!recordingsPathFolderInfo.Exists)
        {
            this.logFormatter.Trace($"Creating recordings folder '{this.RecordingsPath}'");
            recordingsPathFolderInfo.Create();
        }

        // The returned path becomes the answer value for a recording question.
        string filePath = RecordingManager.Instance.GetNextSurveyRecordingFileName(this.RecordingsPath);

        this.logFormatter.Trace($"Saving survey recording to file '{filePath}'", Array.Empty<object>());

        using FileStream outputFileStream = File.OpenWrite(filePath);
        // Copies the whole local recording stream into the new file.
        await myCall.LocalRecordingStream!.CopyToAsync(outputFileStream);

        return filePath;
    }
    /// <summary>
    /// Called by questions when a prompt has finished; it plays the next queued prompt or, once the
    /// queue is empty, arms the input timer.
    /// </summary>
    internal void StartWaitingForUserInput(TimerManager timerManager, PromptQueue promptQueue)
    {
        PlayNextFile(timerManager, promptQueue);
    }

    /// <summary>
    /// Clears the rows, counters and each question's internal state so that the component can run
    /// again from the first question.
    /// </summary>
    public override void ResetState()
    {
        this.resultHeaders = string.Empty;
        this.result = string.Empty;
        this.currentTryNumber = 0;
        this.currentQuestion = 0;

        foreach (AbsSurveyQuestion question in SurveyQuestions)
        {
            question.Reset();
        }
    }
    /// <summary>
    /// This overload has no call or prompt queue, so the survey refuses to run there.
    /// </summary>
    public override Task<EventResults> Start(Dictionary<string, Variable> variableMap)
    {
        throw new InvalidOperationException("SurveyComponent can't be executed by a dialer.");
    }

    public override async Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
    {
        this.resultHeaders = string.Empty;
        this.result = string.Empty;

        // Evaluated on every start, so the delegate's current value wins over the configured one.
        if (recordingsPathHandler != null)
        {
            RecordingsPath = recordingsPathHandler();
        }

        // Example: empty gives AudioFolder/ProjectAudioFolder/Surveys, a relative "Q1" gives
        // AudioFolder/ProjectAudioFolder/Surveys/Q1, and a rooted path is kept as it is.
        if (string.IsNullOrEmpty(RecordingsPath))
        {
            RecordingsPath = Path.GetFullPath(Path.Combine(RecordingManager.Instance.AudioFolder, promptQueue.ProjectAudioFolder, "Surveys"));
        }
        else if (!Path.IsPathRooted(RecordingsPath))
        {
            RecordingsPath = Path.GetFullPath(Path.Combine(RecordingManager.Instance.AudioFolder, promptQueue.ProjectAudioFolder, "Surveys", RecordingsPath));
        }

        if (exportToCSVFileHandler != null)
        {
            ExportToCSVFile = exportToCSVFileHandler();
        }

        if (!string.IsNullOrEmpty(ExportToCSVFile))
        {
            // A relative name is resolved under Callflows/Surveys/ProjectAudioFolder, three levels
            // above AudioFolder.
            if (!Path.IsPathRooted(ExportToCSVFile))
            {
                ExportToCSVFile = Path.GetFullPath(Path.Combine(RecordingManager.Instance.AudioFolder, "..", "..", "..", "Callflows", "Surveys", promptQueue.ProjectAudioFolder, ExportToCSVFile));
            }

            // Only check if the file name is invalid.
            if (new FileInfo(ExportToCSVFile).Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                // Only the file-name part is tested; an invalid name throws and ends Start before
                // any prompt is queued.
                throw new Exception($"ExportToCSVFile is invalid: {ExportToCSVFile}");
            }
        }

        // Parameter columns come first. Example: a parameter Agent=7 with questions Q1 and Q2
        // gives the headers "Agent,Q1,Q2" and later a row such as "7,YES,4".
        foreach (Parameter parameter in Parameters)
        {
            AddHeader(parameter.Name);
            AddResult(Convert.ToString(parameter.Value) ?? string.Empty);
        }

        // Every question gets a header now, even if it is never answered.
        foreach (AbsSurveyQuestion question in SurveyQuestions)
        {
            AddHeader(question.Tag);
        }

        // Intro prompts are queued ahead of the first question's prompts, so they play first.
        await promptQueue.AddPrompts(IntroductoryPrompts, tempWavFileManager);

        return await NextQuestion(timerManager, tempWavFileManager, promptQueue);
    }

    public override async Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit)
    {
        this.logFormatter.Trace($"Digit detected: '{digit}' - canceling timer and processing...");

        // The pending timeout is cancelled first so that it cannot fire after the digit has been
        // handled.
        timerManager.CancelTimer();

        // The current question interprets the digit: advance, keep waiting, or wrong answer.
        AbsSurveyQuestion question = this.SurveyQuestions[this.currentQuestion];
        QuestionEventResults result = await question.ProcessDTMF(this, timerManager, tempWavFileManager, promptQueue, digit);
        if (result == QuestionEventResults.MoveToNextQuestion)
        {
            this.logFormatter.Trace($"Digit '{digit}' processed, moving to next question...");

            this.currentQuestion++;

            return await NextQuestion(timerManager, tempWavFileManager, promptQueue);
        }
        else if (result == QuestionEventResults.StayInCurrentQuestion)
        {
            this.logFormatter.Trace($"Digit '{digit}' processed, staying in current question...");

            return EventResults.Wait;
        }
        else
        {
            // Resetting before the retry makes a recording question start again from its question
            // prompts.
            question.Reset();

            return await CheckRetries(timerManager, tempWavFileManager, promptQueue, this.InvalidDigitPrompts, $"Digit '{digit}' is invalid");
        }
    }

    /// <summary>
    /// Each finished prompt is passed to the current question, which either plays the next prompt,
    /// arms the input timer or starts recording.
    /// </summary>
    public override async Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
    {
        AbsSurveyQuestion question = this.SurveyQuestions[this.currentQuestion];
        QuestionEventResults result = await question.ProcessPromptPlayed(this, timerManager, promptQueue);
        if (result == QuestionEventResults.MoveToNextQuestion)
        {
            this.logFormatter.Trace("PromptPlayed processed, moving to next question...");

            this.currentQuestion++;

            return await NextQuestion(timerManager, tempWavFileManager, promptQueue);
        }
        else if (result == QuestionEventResults.StayInCurrentQuestion)
        {
            this.logFormatter.Trace("PromptPlayed processed, staying in current question...");

            return EventResults.Wait;
        }
        else
        {
            question.Reset();

            // No error prompts are queued here; a failure in this event only uses up a retry and
            // repeats the question.
            return await CheckRetries(timerManager, tempWavFileManager, promptQueue, new List<AbsPrompt>(), "Error processing PromptPlayed event");
        }
    }

    public override Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
    {
        return IgnoreEventWithResult("OnTransferFailed", EventResults.Wait);
    }

    public override Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result)
    {
        return IgnoreMakeCallResult(result, EventResults.Wait);
    }

    /// <summary>
    /// Hang-up ends the survey. Without AllowPartialAnswers, nothing is written.
    /// </summary>
    public override async Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
    {
        this.logFormatter.Trace("OnCallTerminated canceling timer and aborting survey...");

        timerManager.CancelTimer();
        if (this.AllowPartialAnswers)
        {
            // Pads up to the question count. Example: with 3 questions and currentQuestion 1, the
            // loop adds 2 empty values, giving 3 answers in the row.
            while (++this.currentQuestion <= this.SurveyQuestions.Count)
            {
                this.AddResult(string.Empty);
            }

            await WriteSurveyResults();
        }

        return EventResults.MoveToNextComponent;
    }

    /// <summary>
    /// A timeout is judged by the current question: for keypad questions it is a wrong answer, and
    /// for a recording it stops the recording.
    /// </summary>
    public override async Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object? state)
    {
        AbsSurveyQuestion question = this.SurveyQuestions[this.currentQuestion];
        QuestionEventResults result = await question.ProcessTimeout(this, timerManager, tempWavFileManager, promptQueue);
        if (result == QuestionEventResults.MoveToNextQuestion)
        {
            this.logFormatter.Trace("Timeout processed, moving to next question...");

            this.currentQuestion++;

            return await NextQuestion(timerManager, tempWavFileManager, promptQueue);
        }
        else if (result == QuestionEventResults.StayInCurrentQuestion)
        {
            this.logFormatter.Trace("Timeout processed, staying in current question...");

            return EventResults.Wait;
        }
        else
        {
            question.Reset();

            return await CheckRetries(timerManager, tempWavFileManager, promptQueue, this.TimeoutPrompts, "Timeout expired");
        }
    }

    /// <summary>
    /// A comma is added only once the string is non-empty, so the first value has no leading comma.
    /// Values are joined as they are, without quoting.
    /// </summary>
    private static void AddCsvValue(ref string s, string value)
    {
        if (!string.IsNullOrEmpty(s))
        {
            s += ",";
        }

        s += value;
    }

    /// <summary>
    /// Appends one row to ExportToCSVFile, writing the header row first when the file is new or
    /// empty.
    /// </summary>
    private async Task WriteSurveyResults()
    {
        if (string.IsNullOrEmpty(this.result))
        {
            this.logFormatter.Trace($"There are no results for survey, skipping result generation");
            return;
        }

        if (string.IsNullOrEmpty(this.ExportToCSVFile))
        {
            this.logFormatter.Trace("No export file configured for survey, skipping result generation");
            return;
        }

        this.logFormatter.Trace($"Start writing survey results to file '{this.ExportToCSVFile}':\nHeaders: {this.resultHeaders}\nValues: {this.result}");

        // The file check and the append happen under the shared semaphore, so two surveys cannot
        // both decide to write headers.
        await SurveyComponent.semaphoreSlim.WaitAsync();
        try
        {
            FileInfo fileInfo = new(this.ExportToCSVFile);
            DirectoryInfo? directoryInfo = fileInfo.Directory;

            if (directoryInfo != null && !directoryInfo.Exists)
            {
                this.logFormatter.Trace($"Creating results folder '{fileInfo.DirectoryName}'");
                directoryInfo.Create();
            }

            // Headers are written only when the file is missing or has zero length, so existing
            // files keep their first header row.
            bool addHeaders = !fileInfo.Exists || fileInfo.Length == 0;

            using FileStream stream = File.Open(this.ExportToCSVFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            using StreamWriter writer = new(stream, Encoding.UTF8);

            if (addHeaders)
            {
                await writer.WriteLineAsync(this.resultHeaders);
            }

            await writer.WriteLineAsync(this.result);
        }
        finally
        {
            SurveyComponent.semaphoreSlim.Release();
        }

        this.logFormatter.Trace($"End writing survey results to file '{this.ExportToCSVFile}'");
    }

    /// <summary>
    /// Queues the current question's prompts and starts playing them. Past the last question, it
    /// queues the goodbye prompts, writes the results and hands control to the next component.
    /// </summary>
    private async Task<EventResults> NextQuestion(TimerManager timerManager, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
    {
        if (this.currentQuestion < this.SurveyQuestions.Count)
        {
            AbsSurveyQuestion question = this.SurveyQuestions[this.currentQuestion];

            this.logFormatter.Trace($"Playing prompts for question {this.currentQuestion} ({question.Tag})");

            await promptQueue.AddPrompts(question.Prompts, tempWavFileManager);
            PlayNextFile(timerManager, promptQueue);

            return EventResults.Wait;
        }
        else
        {
            this.logFormatter.Trace("No more questions, playing goodbye prompts and generating results");
            await promptQueue.AddPrompts(this.GoodbyePrompts, tempWavFileManager);

            await WriteSurveyResults();

            return EventResults.MoveToNextComponent;
        }
    }

    /// <summary>
    /// Counts the failure, queues the error prompts and asks the same question again. Example: with
    /// MaxRetryCount 3, failures 1 to 3 repeat the question, and the 4th ends the survey without
    /// writing results.
    /// </summary>
    private async Task<EventResults> CheckRetries(TimerManager timerManager, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, List<AbsPrompt> errorPromptList, string errorDescription)
    {
        this.currentTryNumber++;

        if (this.currentTryNumber <= this.MaxRetryCount)
        {
            this.logFormatter.Trace($"{errorDescription}, repeating question...");

            await promptQueue.AddPrompts(errorPromptList, tempWavFileManager);

            return await NextQuestion(timerManager, tempWavFileManager, promptQueue);
        }
        else
        {
            this.logFormatter.Trace($"{errorDescription}, but MaxRetryCount has been reached, exiting survey without a valid outcome...");

            await promptQueue.AddPrompts(errorPromptList, tempWavFileManager);

            return EventResults.MoveToNextComponent;
        }
    }

    /// <summary>
    /// The reply a question gives to each event, which the component maps to advance, wait, or
    /// reset and retry.
    /// </summary>
    public enum QuestionEventResults
    {
        // Moves to the next question
        MoveToNextQuestion,

        // Stays in the current question position
        StayInCurrentQuestion,

        // Wrong answer, wrong digit, wrong value, etc
        WrongAnswer
    }
}
