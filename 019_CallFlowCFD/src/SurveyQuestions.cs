/*
 * Defines the question types the survey asks; each reacts to the same three events (digit, prompt
 * played, timeout) and tells the component whether to advance, keep waiting or treat the input as
 * wrong. The keypad questions record their answer from a single accepted digit. The recording
 * question runs a small state machine: it starts recording after its prompt, stops on any digit or
 * on its time limit, and optionally plays the recording back and waits for a keep or re-record
 * key. Answers are appended to the component's value row in question order, and Reset returns a
 * question to its starting state before a retry.
 */
namespace CallFlow.CFD;

/// <summary>
/// Base contract for a survey question: a Tag used as its CSV column header, the prompts that ask
/// it, and handlers for the three call events.
/// </summary>
public abstract class AbsSurveyQuestion
{
    public string Tag { get; set; }
    public List<AbsPrompt> Prompts { get; set; }

    public abstract void Reset();

    public abstract Task<SurveyComponent.QuestionEventResults> ProcessDTMF(SurveyComponent component, TimerManager timerManager, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit);
    public abstract Task<SurveyComponent.QuestionEventResults> ProcessPromptPlayed(SurveyComponent component, TimerManager timerManager, PromptQueue promptQueue);
    public abstract Task<SurveyComponent.QuestionEventResults> ProcessTimeout(SurveyComponent component, TimerManager timerManager, TempWavFileManager tempWavFileManager, PromptQueue promptQueue);

    /// <summary>
    /// Lets subclasses add their answer to the component's value row, in the column of the current
    /// question.
    /// </summary>
    protected static void AddResult(SurveyComponent component, string result)
    {
        component.AddResult(result);
    }

    protected AbsSurveyQuestion(string tag, List<AbsPrompt> prompts)
    {
        this.Tag = tag;
        this.Prompts = prompts;
    }

}

/// <summary>
/// Accepts exactly two keys and records the text YES or NO; it keeps no state, so Reset does
/// nothing.
/// </summary>
public class YesNoSurveyQuestion : AbsSurveyQuestion
{
    public char YesAnswer { get; set; }
    public char NoAnswer { get; set; }

    public YesNoSurveyQuestion(string tag, List<AbsPrompt> prompts, char yesAnswer, char noAnswer) : base(tag, prompts)
    {
        this.YesAnswer = yesAnswer;
        this.NoAnswer = noAnswer;
    }

    public override void Reset()
    {
    }

    /// <summary>
    /// Any digit other than the two configured keys is a wrong answer, which makes the component
    /// retry.
    /// </summary>
    public override Task<SurveyComponent.QuestionEventResults> ProcessDTMF(SurveyComponent component, TimerManager timerManager, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit)
    {
        if (digit == this.YesAnswer)
        {
            AbsSurveyQuestion.AddResult(component, "YES");
            return Task.FromResult(SurveyComponent.QuestionEventResults.MoveToNextQuestion);
        }
        else if (digit == this.NoAnswer)
        {
            AbsSurveyQuestion.AddResult(component, "NO");
            return Task.FromResult(SurveyComponent.QuestionEventResults.MoveToNextQuestion);
        }
        else
        {
            return Task.FromResult(SurveyComponent.QuestionEventResults.WrongAnswer);
        }
    }

    /// <summary>
    /// Each finished prompt moves playback on; after the last one, the input timer is armed.
    /// </summary>
    public override Task<SurveyComponent.QuestionEventResults> ProcessPromptPlayed(SurveyComponent component, TimerManager timerManager, PromptQueue promptQueue)
    {
        component.StartWaitingForUserInput(timerManager, promptQueue);
        return Task.FromResult(SurveyComponent.QuestionEventResults.StayInCurrentQuestion);
    }

    /// <summary>
    /// Silence after the prompts counts as a wrong answer and uses up a retry.
    /// </summary>
    public override Task<SurveyComponent.QuestionEventResults> ProcessTimeout(SurveyComponent component, TimerManager timerManager, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
    {
        return Task.FromResult(SurveyComponent.QuestionEventResults.WrongAnswer);
    }
}

/// <summary>
/// Accepts any digit in ValidOptionList and records the digit itself.
/// </summary>
public class RangeSurveyQuestion : AbsSurveyQuestion
{
    public List<char> ValidOptionList { get; set; }

    public RangeSurveyQuestion(string tag, List<AbsPrompt> prompts, List<char> validOptionList) : base(tag, prompts)
    {
        this.ValidOptionList = validOptionList;
    }

    public override void Reset()
    {
    }

    public override Task<SurveyComponent.QuestionEventResults> ProcessDTMF(SurveyComponent component, TimerManager timerManager, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit)
    {
        if (this.ValidOptionList.Contains(digit))
        {
            // Example: the digit '4' in a list of '1' to '5' is stored as the text "4".
            AbsSurveyQuestion.AddResult(component, Convert.ToString(digit));
            return Task.FromResult(SurveyComponent.QuestionEventResults.MoveToNextQuestion);
        }
        else
        {
            return Task.FromResult(SurveyComponent.QuestionEventResults.WrongAnswer);
        }
    }

    public override Task<SurveyComponent.QuestionEventResults> ProcessPromptPlayed(SurveyComponent component, TimerManager timerManager, PromptQueue promptQueue)
    {
        component.StartWaitingForUserInput(timerManager, promptQueue);
        return Task.FromResult(SurveyComponent.QuestionEventResults.StayInCurrentQuestion);
    }

    public override Task<SurveyComponent.QuestionEventResults> ProcessTimeout(SurveyComponent component, TimerManager timerManager, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
    {
        return Task.FromResult(SurveyComponent.QuestionEventResults.WrongAnswer);
    }

}

/// <summary>
/// Records a spoken answer; the stored value is the saved file's path.
/// </summary>
public class RecordingSurveyQuestion : AbsSurveyQuestion
{
    public int MaxRecordingTime { get; set; }
    public bool OfferPlayback { get; set; }
    public List<AbsPrompt> OfferPlaybackPreRecordingPrompts { get; set; }
    public List<AbsPrompt> OfferPlaybackPostRecordingPrompts { get; set; }
    public char KeepAnswer { get; set; }
    public char RerecordAnswer { get; set; }

    /// <summary>
    /// Tracks where the question is between its events; it starts, and after Reset returns, at
    /// PlayingQuestionPrompts.
    /// </summary>
    private QuestionStates state = QuestionStates.PlayingQuestionPrompts;
    /// <summary>
    /// Path of the last saved recording, used as the answer and for playback or deletion.
    /// </summary>
    private string recordingFilePath = "";

    public RecordingSurveyQuestion(string tag, List<AbsPrompt> prompts, int maxRecordingTime, bool offerPlayback, List<AbsPrompt> offerPlaybackPreRecordingPrompts, List<AbsPrompt> offerPlaybackPostRecordingPrompts, char keepAnswer, char rerecordAnswer) : base(tag, prompts)
    {
        this.MaxRecordingTime = maxRecordingTime;
        this.OfferPlayback = offerPlayback;
        this.OfferPlaybackPreRecordingPrompts = offerPlaybackPreRecordingPrompts;
        this.OfferPlaybackPostRecordingPrompts = offerPlaybackPostRecordingPrompts;
        this.KeepAnswer = keepAnswer;
        this.RerecordAnswer = rerecordAnswer;
    }

    /// <summary>
    /// Saves the recording. Without playback the path is the answer at once; with playback the pre
    /// prompts, the recording and the post prompts are queued and the question waits for
    /// confirmation.
    /// </summary>
    private async Task<SurveyComponent.QuestionEventResults> StopRecording(SurveyComponent component, TimerManager timerManager, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
    {
        this.recordingFilePath = await component.StopRecording();

        if (this.OfferPlayback)
        {
            List<AbsPrompt> prompts = new();

            prompts.AddRange(this.OfferPlaybackPreRecordingPrompts);

            // The path is read when the prompt plays, so it is the file just saved.
            prompts.Add(new AudioFilePrompt(() => this.recordingFilePath));

            prompts.AddRange(this.OfferPlaybackPostRecordingPrompts);

            await promptQueue.AddPrompts(prompts, tempWavFileManager);

            component.PlayNextFile(timerManager, promptQueue);

            this.state = QuestionStates.PlayingRecordingPrompts;

            return SurveyComponent.QuestionEventResults.StayInCurrentQuestion;
        }
        else
        {
            component.AddResult(this.recordingFilePath);

            return SurveyComponent.QuestionEventResults.MoveToNextQuestion;
        }
    }

    /// <summary>
    /// Returns to the first state so that a retried question plays its prompts and records again.
    /// </summary>
    public override void Reset()
    {
        this.state = QuestionStates.PlayingQuestionPrompts;
        this.recordingFilePath = "";
    }

    /// <summary>
    /// While recording, any digit ends the recording. After playback, only KeepAnswer or
    /// RerecordAnswer is accepted; digits in other states are ignored.
    /// </summary>
    public override async Task<SurveyComponent.QuestionEventResults> ProcessDTMF(SurveyComponent component, TimerManager timerManager, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit)
    {
        if (this.state == QuestionStates.Recording)
        {
            return await StopRecording(component, timerManager, tempWavFileManager, promptQueue);
        }
        else if (this.state == QuestionStates.WaitingConfirmation || this.state == QuestionStates.PlayingRecordingPrompts)
        {
            if (digit == this.KeepAnswer)
            {
                component.AddResult(this.recordingFilePath);
                return SurveyComponent.QuestionEventResults.MoveToNextQuestion;
            }
            else if (digit == this.RerecordAnswer)
            {
                // Re-recording deletes the discarded file and replays the question prompts, which
                // leads back to a new recording.
                if (File.Exists(this.recordingFilePath))
                {
                    File.Delete(this.recordingFilePath);
                }

                await promptQueue.AddPrompts(this.Prompts, tempWavFileManager);

                component.PlayNextFile(timerManager, promptQueue);

                this.state = QuestionStates.PlayingQuestionPrompts;

                return SurveyComponent.QuestionEventResults.StayInCurrentQuestion;
            }
            else
            {
                // The file is deleted before the wrong answer is reported, so a retry does not
                // leave it behind.
                if (File.Exists(this.recordingFilePath))
                {
                    File.Delete(this.recordingFilePath);
                }

                return SurveyComponent.QuestionEventResults.WrongAnswer;
            }
        }
        else
        {
            return SurveyComponent.QuestionEventResults.StayInCurrentQuestion;
        }
    }

    /// <summary>
    /// When the question prompt has played, recording starts. When a playback prompt has played,
    /// the question waits for the confirmation key.
    /// </summary>
    public override async Task<SurveyComponent.QuestionEventResults> ProcessPromptPlayed(SurveyComponent component, TimerManager timerManager, PromptQueue promptQueue)
    {
        if (this.state == QuestionStates.PlayingQuestionPrompts)
        {
            if (await component.StartRecording(timerManager, this.MaxRecordingTime))
            {
                this.state = QuestionStates.Recording;
            }
            else
            {
                return SurveyComponent.QuestionEventResults.WrongAnswer;
            }
        }
        else if (this.state == QuestionStates.PlayingRecordingPrompts)
        {
            component.StartWaitingForUserInput(timerManager, promptQueue);
            this.state = QuestionStates.WaitingConfirmation;
        }

        return SurveyComponent.QuestionEventResults.StayInCurrentQuestion;
    }

    /// <summary>
    /// Reaching MaxRecordingTime stops the recording like a digit does. Silence while waiting for
    /// confirmation is a wrong answer, and a timeout in the other states is ignored.
    /// </summary>
    public override async Task<SurveyComponent.QuestionEventResults> ProcessTimeout(SurveyComponent component, TimerManager timerManager, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
    {
        if (this.state == QuestionStates.Recording)
        {
            return await StopRecording(component, timerManager, tempWavFileManager, promptQueue);
        }
        else if (this.state == QuestionStates.WaitingConfirmation)
        {
            if (File.Exists(this.recordingFilePath))
            {
                File.Delete(this.recordingFilePath);
            }

            return SurveyComponent.QuestionEventResults.WrongAnswer;
        }
        else
        {
            return SurveyComponent.QuestionEventResults.StayInCurrentQuestion;
        }
    }

    private enum QuestionStates
    {
        PlayingQuestionPrompts,
        Recording,
        PlayingRecordingPrompts,
        WaitingConfirmation
    }
}
