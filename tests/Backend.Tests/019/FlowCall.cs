using CallFlow;
using CallFlow.CFD;
using SOLLAVEX.Configuration;

namespace Backend.Tests.Part019;

/// <summary>
/// The call a flow runs for, as the call-flow service hands it to a script: keeps the prompts the flow
/// plays (their end is posted when the test says), the recordings it makes (a local recording stream
/// the test fills), data it attaches and its log lines.
/// </summary>
internal sealed class FlowCall : ICall
{
    public List<string[]> Played { get; } = new();
    public List<Action<bool>> PlayFinished { get; } = new();
    public List<string> Lines { get; } = new();
    public Dictionary<string, string> Data { get; } = new();
    public MemoryStream Recording { get; set; } = new();
    public bool Recorded { get; private set; }
    public bool Dropped { get; private set; }
    public bool Terminated { get; private set; }

    public ICallHandler CallHandler { get; set; }
    public PhoneSystem PS => PhoneSystem.Root;
    public ICallerInfo Caller => null;
    public DN DN { get; set; }
    public DN OnBehalfOf => null;
    /// <summary>The record id of the call's leg (its connection).</summary>
    public int ID { get; set; }
    public DNRef ReferredByDN => null;
    public DNRef RouteTarget => null;
    public void Save() { }
    public void Delete() { }
    public object Clone() => this;
    public int CallID => 1;
    public int CallConnectionID => 1;
    public ConnectionStatus Status => ConnectionStatus.Connected;
    public DateTime LastChangeStatus => DateTime.UtcNow;
    public ActiveConnection[] OtherCallParties => [];
    public string this[string idx] => Data.GetValueOrDefault(idx, "");
    public event Action<char> OnDTMFInput { add { } remove { } }
    public event Action OnTerminated { add { } remove { } }
    public void Return(bool success) { }
    public void Terminate() => Terminated = true;
    public Task<bool> AssureMedia() => Task.FromResult(true);
    public Task<bool> PlayPrompt(string promptset, string[] files, PlayPromptOptions options) => Task.FromResult(true);
    public void PlayPrompt(string promptset, string[] files, PlayPromptOptions options, Action<bool> finished)
    {
        lock (Played) { Played.Add(files); PlayFinished.Add(finished); }
    }
    public Task<bool> StartRecording(RecordDirection recordDirection) { Recorded = true; return Task.FromResult(true); }
    public Task<bool> StartRecording(string FileName, RecordDirection recordDirection = RecordDirection.Listen) => StartRecording(recordDirection);
    public void StopRecording(bool deleteFile) { }
    public LocalRecordingState LocalRecordingState => LocalRecordingState.Stopped;
    public Stream LocalRecordingStream => Recording;
    public void Drop(PhoneSystem.DropRingingAction ringing_action = PhoneSystem.DropRingingAction.Reject) => Dropped = true;
    public void SetBackgroundAudio(bool startstop, string[] files) { }
    public List<string> ReplacedWith { get; } = new();
    public void ReplaceWith(string number) => ReplacedWith.Add(number);
    public Task<bool> Call(string CallFlow, Dictionary<string, string> CallerDataOverrides = null) => Task.FromResult(false);
    public Task<bool> AttachCallerData(Dictionary<string, string> data)
    {
        foreach (var d in data) Data[d.Key] = d.Value;
        return Task.FromResult(true);
    }
    private void Add(string format, object[] data) { lock (Lines) Lines.Add(data.Length == 0 ? format : string.Format(format, data)); }
    public void Trace(string format, params object[] data) => Add(format, data);
    public void Debug(string format, params object[] data) => Add(format, data);
    public void Info(string format, params object[] data) => Add(format, data);
    public void Warn(string format, params object[] data) => Add(format, data);
    public void Error(string format, params object[] data) => Add(format, data);
    public void Critical(string format, params object[] data) => Add(format, data);
    public void Exception(Exception ex) => Add(ex.ToString(), []);
}

/// <summary>
/// A flow as a designed call-flow script makes one: its components come from the call-flow module's
/// scope, and the events posted to it (start, digits, prompt played, timeout...) are handled one after
/// another by the component that is running, with the flow's timer, variables, temporary files and
/// prompt queue. Each handled event's result is kept.
/// </summary>
internal sealed class TestFlow : ICallflow, IDisposable
{
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly Dictionary<string, Variable> variables = new();
    public FlowCall Call { get; } = new();
    public TimerManager Timer { get; } = new();
    public TempWavFileManager TempFiles { get; }
    public PromptQueue Prompts { get; }
    public CfdAppScope Scope { get; }
    public AbsComponent Root { get; set; }
    public List<EventResults> Results { get; } = new();
    public List<Exception> Errors { get; } = new();
    private readonly SemaphoreSlim handled = new(0);
    private int read;

    public TestFlow(CfdModule module, string project = "testproject")
    {
        Scope = module.CreateScope(this, Call, "test-flow");
        TempFiles = new TempWavFileManager(new LogFormatter(Call, "test-flow", "TempWavFileManager"));
        Prompts = new PromptQueue(this, Call, project, "test-flow");
        Timer.OnTimeout += state => PostTimeoutEvent(state);
    }

    public Dictionary<string, Variable> Variables => variables;

    public T Create<T>(string name) where T : AbsComponent => Scope.CreateComponent<T>(name);

    private void Post(Func<Task<EventResults>> handle)
    {
        _ = Task.Run(async () =>
        {
            await gate.WaitAsync();
            try { Results.Add(await handle()); }
            catch (Exception ex) { Errors.Add(ex); }
            finally { gate.Release(); handled.Release(); }
        });
    }

    /// <summary>Waits until the next posted event has been handled and gives its result.</summary>
    public async Task<EventResults> Next()
    {
        if (!await handled.WaitAsync(TimeSpan.FromSeconds(20))) throw new TimeoutException("no event handled");
        if (Errors.Count > 0) throw Errors[^1];
        return Results[read++];
    }

    /// <summary>Ends the prompt now playing, as the core reports it.</summary>
    public void FinishPrompt() => Call.PlayFinished[^1](true);

    public void PostStartEvent() => Post(() => Root.Start(Timer, variables, TempFiles, Prompts));
    public void PostDTMFReceivedEvent(char digit) => Post(() => Root.OnDTMFReceived(Timer, variables, TempFiles, Prompts, digit));
    public void PostPromptPlayedEvent() => Post(() => { Prompts.NotifyPlayFinished(); return Root.OnPromptPlayed(Timer, variables, TempFiles, Prompts); });
    public void PostTransferFailedEvent() => Post(() => Root.OnTransferFailed(Timer, variables, TempFiles, Prompts));
    public void PostMakeCallResultEvent(bool result) => Post(() => Root.OnMakeCallResult(Timer, variables, TempFiles, Prompts, result));
    public void PostCallTerminatedEvent() => Post(() => Root.OnCallTerminated(Timer, variables, TempFiles, Prompts));
    public void PostTimeoutEvent(object state) => Post(() => Root.OnTimeout(Timer, variables, TempFiles, Prompts, state));

    public void Dispose()
    {
        Timer.CancelTimer();
        Scope.Dispose();
    }
}
