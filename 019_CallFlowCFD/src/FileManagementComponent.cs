/*
 * Reads or writes a text file as a call-flow step. Read puts the whole file into Result (a missing
 * file is an error), Write replaces the file with Content, Append adds Content to its end (the file
 * is made when missing), Delete removes it (a missing file is left alone). Folders on the way of a
 * written file are made.
 */
namespace CallFlow.CFD;

public enum FileManagementActions
{
    Read,
    Write,
    Append,
    Delete
}

public class FileManagementComponent(string name, ICallflow callflow, ICall myCall, string logHeader) : AbsComponent(name, callflow, myCall, logHeader)
{
    /// <summary>
    /// Evaluated on every run when a handler is set. A relative name is resolved against the
    /// process's current directory, both by Path.GetFullPath and by the File calls.
    /// </summary>
    public string FileName { get; set; } = string.Empty;

    public FileManagementActions Action { get; set; } = FileManagementActions.Read;

    /// <summary>
    /// Used only by Write and Append, where null is written as an empty string.
    /// </summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// Cleared at the start of every run and filled only by Read, so after any other action it is
    /// empty.
    /// </summary>
    public string Result { get; private set; } = string.Empty;

    private StringExpressionHandler fileNameHandler;
    public StringExpressionHandler FileNameHandler { set => fileNameHandler = value; }

    private StringExpressionHandler contentHandler;
    public StringExpressionHandler ContentHandler { set => contentHandler = value; }

    /// <summary>
    /// Both handlers are evaluated on every run, including the content handler for Read and Delete.
    /// </summary>
    private async Task<EventResults> ExecuteStart()
    {
        Result = string.Empty;
        if (fileNameHandler != null)
        {
            FileName = fileNameHandler();
        }
        if (contentHandler != null)
        {
            Content = contentHandler();
        }
        logFormatter.Trace("Start executing component with Action='" + Action + "' - FileName='" + FileName + "'");
        switch (Action)
        {
            case FileManagementActions.Read:
                // ReadAllTextAsync detects the encoding from a byte order mark and otherwise reads
                // UTF-8. A missing file or folder throws.
                Result = await File.ReadAllTextAsync(FileName);
                break;
            case FileManagementActions.Write:
            case FileManagementActions.Append:
                // The full path is taken first so a bare name still yields a folder. For example,
                // "logs/a.txt" gives the current directory's "logs" folder; a root path gives
                // null, which is skipped.
                string folder = Path.GetDirectoryName(Path.GetFullPath(FileName));
                if (!string.IsNullOrEmpty(folder))
                {
                    // CreateDirectory does nothing when the folder already exists.
                    Directory.CreateDirectory(folder);
                }
                if (Action == FileManagementActions.Write)
                {
                    // Overwrites any existing file; WriteAllTextAsync writes UTF-8 without a byte
                    // order mark.
                    await File.WriteAllTextAsync(FileName, Content ?? string.Empty);
                }
                else
                {
                    // AppendAllTextAsync creates the file when it does not exist.
                    await File.AppendAllTextAsync(FileName, Content ?? string.Empty);
                }
                break;
            case FileManagementActions.Delete:
                // A missing file is not an error for File.Delete, but a missing folder on the path
                // throws.
                File.Delete(FileName);
                break;
        }
        logFormatter.Trace("End executing component with Action='" + Action + "' - FileName='" + FileName + "'");
        // A value outside the four actions matches no case and returns here without touching any
        // file.
        return EventResults.MoveToNextComponent;
    }

    /// <summary>
    /// Both Start overloads run the same file action, so dialers can use this step as well.
    /// </summary>
    public override Task<EventResults> Start(Dictionary<string, Variable> variableMap) => ExecuteStart();

    public override Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => ExecuteStart();

    public override Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit) => IgnoreDTMFReceivedEventWithResult(digit, EventResults.MoveToNextComponent);

    public override Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnPromptPlayed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnTransferFailed), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result) => IgnoreMakeCallResult(result, EventResults.MoveToNextComponent);

    public override Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => ProcessEventWithResult(nameof(OnCallTerminated), EventResults.MoveToNextComponent);

    public override Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state) => IgnoreEventWithResult(nameof(OnTimeout), EventResults.MoveToNextComponent);
}
