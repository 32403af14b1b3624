/*
 * Implements ICall for the scripting tests. Every logging method goes through one locked Add into
 * Lines, and Return completes the Returned task that a test awaits to read the script's result.
 * Every other member gives a fixed answer or does nothing: no DN, a ringing status, and media,
 * recording and call methods that report false. The caller is a nested ICallerInfo with a fixed
 * caller ID and name.
 */
using CallFlow;
using SOLLAVEX.Configuration;

namespace Backend.Tests.Part024;

/// <summary>The call a script is started for: keeps the script's log lines and its returned result.</summary>
internal sealed class ScriptCall : ICall
{
    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting test's continuation from running inline on
    /// the script's thread inside Return.
    /// </summary>
    public TaskCompletionSource<bool> Returned { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public List<string> Lines { get; } = new();

    /// <summary>
    /// Settable, so the host can store the handler it creates; a test checks that it does.
    /// </summary>
    public ICallHandler CallHandler { get; set; }
    public PhoneSystem PS => PhoneSystem.Root;
    public ICallerInfo Caller { get; } = new Party();
    public DN DN => null;
    public DN OnBehalfOf => null;
    public int ID => 1;
    public DNRef ReferredByDN => null;
    public DNRef RouteTarget => null;
    public void Save() { }
    public void Delete() { }
    /// <summary>
    /// Returns this same instance, not a copy.
    /// </summary>
    public object Clone() => this;
    public int CallID => 1;
    public int CallConnectionID => 1;
    public ConnectionStatus Status => ConnectionStatus.Ringing;
    /// <summary>
    /// Reads the clock on each access, so two reads can differ.
    /// </summary>
    public DateTime LastChangeStatus => DateTime.UtcNow;
    public ActiveConnection[] OtherCallParties => [];
    public string this[string idx] => "";
    public event Action<char> OnDTMFInput { add { } remove { } }
    public event Action OnTerminated { add { } remove { } }
    /// <summary>
    /// TrySetResult keeps the first result, so a second Return is ignored rather than throwing.
    /// </summary>
    public void Return(bool success) => Returned.TrySetResult(success);
    public void Terminate() { }
    public Task<bool> AssureMedia() => Task.FromResult(true);
    public Task<bool> PlayPrompt(string promptset, string[] files, PlayPromptOptions options) => Task.FromResult(false);
    /// <summary>
    /// Calls the callback synchronously with false before returning.
    /// </summary>
    public void PlayPrompt(string promptset, string[] files, PlayPromptOptions options, Action<bool> finished) => finished(false);
    public Task<bool> StartRecording(RecordDirection recordDirection) => Task.FromResult(false);
    public Task<bool> StartRecording(string FileName, RecordDirection recordDirection = RecordDirection.Listen) => Task.FromResult(false);
    public void StopRecording(bool deleteFile) { }
    public LocalRecordingState LocalRecordingState => LocalRecordingState.Stopped;
    public Stream LocalRecordingStream => null;
    public void Drop(PhoneSystem.DropRingingAction ringing_action = PhoneSystem.DropRingingAction.Reject) { }
    public void SetBackgroundAudio(bool startstop, string[] files) { }
    public void ReplaceWith(string number) { }
    public Task<bool> Call(string CallFlow, Dictionary<string, string> CallerDataOverrides = null) => Task.FromResult(false);
    public Task<bool> AttachCallerData(Dictionary<string, string> data) => Task.FromResult(false);
    /// <summary>
    /// With no arguments the text is kept as is, so braces in it can't make string.Format throw;
    /// with arguments, "dn {0}" and ["*84571"] give "dn *84571". The lock keeps concurrent log
    /// calls from corrupting the list.
    /// </summary>
    private void Add(string format, object[] data) { lock (Lines) Lines.Add(data.Length == 0 ? format : string.Format(format, data)); }
    public void Trace(string format, params object[] data) => Add(format, data);
    public void Debug(string format, params object[] data) => Add(format, data);
    public void Info(string format, params object[] data) => Add(format, data);
    public void Warn(string format, params object[] data) => Add(format, data);
    public void Error(string format, params object[] data) => Add(format, data);
    public void Critical(string format, params object[] data) => Add(format, data);
    /// <summary>
    /// Passes an empty array so the exception text is stored verbatim, braces included.
    /// </summary>
    public void Exception(Exception ex) => Add(ex.ToString(), []);

    private sealed class Party : ICallerInfo
    {
        public string CallerID => "5550100";
        public string CallerName => "Caller";
        public string DIDName => "";
        public string CalledNumber => "";
        public DN DN => null;
        public string this[string name] => "";
    }
}
