/*
 * The speech service as its callers (025's voicemail and recording workers, the engines) see it.
 */
namespace RenleLia;

public interface ITranscriptionService
{
    string EngineName { get; }
    Features ExtraFeatures { get; }
    bool TranscribeRequired(TranscriptionService.Level level, string userA, string? userB);
    Task<string?> Transcribe(string wavFile);
    void QueueForTranscription(string googleCloudFile, TimeSpan recDuration, Func<string, Task> resultCallback);
    Task<ChatResponse> Analyze(string text, Features features);
    Language GetLanguage(string code);
}

/// <summary>
/// The analyses asked of the engine besides the transcript; OPENAI_FEATURES holds them as a number
/// (its default 3 asks for both).
/// </summary>
[Flags]
public enum Features : uint
{
    None = 0,
    Summary = 1,
    Sentiment = 2
}
