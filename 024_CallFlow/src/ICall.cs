/*
 * The call as a script sees it: the connection's data and caller, the script handling it, the
 * log lines the script writes, and the call control the scripts use.
 */
using SOLLAVEX.Configuration;

namespace CallFlow;

/// <summary>
/// The call's connection record (its ID) names the leg in call-control commands.
/// </summary>
public interface ICall : IOMSnapshot
{
    /// <summary>The script now handling the call.</summary>
    ICallHandler CallHandler { get; set; }

    /// <summary>The phone system the call is on (the call-flow components read and set its parameters and DNs).</summary>
    PhoneSystem PS { get; }

    ICallerInfo Caller { get; }

    DN DN { get; }

    DN OnBehalfOf { get; }

    /// <summary>The DN that transferred the call here.</summary>
    DNRef ReferredByDN { get; }

    /// <summary>The DN the call was routed to.</summary>
    DNRef RouteTarget { get; }

    int CallID { get; }

    int CallConnectionID { get; }

    ConnectionStatus Status { get; }

    DateTime LastChangeStatus { get; }

    ActiveConnection[] OtherCallParties { get; }

    /// <summary>A value of the data attached to the connection; empty when not attached.</summary>
    string this[string idx] { get; }

    event Action<char> OnDTMFInput;

    event Action OnTerminated;

    /// <summary>Hands the result of the script back to the flow that called it.</summary>
    void Return(bool success);

    void Terminate();

    Task<bool> AssureMedia();

    Task<bool> PlayPrompt(string promptset, string[] files, PlayPromptOptions options);

    /// <summary>Plays the files; the callback gets whether they played to the end.</summary>
    void PlayPrompt(string promptset, string[] files, PlayPromptOptions dtmfoptions, Action<bool> finished);

    Task<bool> StartRecording(RecordDirection recordDirection);

    Task<bool> StartRecording(string FileName, RecordDirection recordDirection = RecordDirection.Listen);

    void StopRecording(bool deleteFile = false);

    LocalRecordingState LocalRecordingState { get; }

    /// <summary>The recorded audio while and after a local recording runs.</summary>
    Stream LocalRecordingStream { get; }

    void Drop(PhoneSystem.DropRingingAction ringing_action = PhoneSystem.DropRingingAction.Reject);

    void SetBackgroundAudio(bool startstop, params string[] files);

    void ReplaceWith(string number);

    Task<bool> Call(string CallFlow, Dictionary<string, string> CallerDataOverrides = null);

    Task<bool> AttachCallerData(Dictionary<string, string> data);

    void Trace(string format, params object[] data);

    void Debug(string format, params object[] data);

    void Info(string format, params object[] data);

    void Warn(string format, params object[] data);

    void Error(string format, params object[] data);

    void Critical(string format, params object[] data);

    void Exception(Exception ex);
}
