/*
 * Recording of a call by a script: which side is recorded (the number is the core's mode value),
 * and the state of the local recording as the core reports it.
 */
namespace CallFlow;

public enum RecordDirection
{
    /// <summary>What the caller says.</summary>
    Listen,
    /// <summary>What the caller hears.</summary>
    Speak,
    /// <summary>Both sides mixed.</summary>
    TransceiverMix,
}

public enum LocalRecordingState
{
    Stopped,
    Started,
    Recording,
    StatisticsRemoved,
}
