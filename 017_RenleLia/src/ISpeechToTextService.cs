/*
 * A speech engine: short transcriptions of a local WAV file, and long ones started on a file in
 * cloud storage and polled by their id.
 */
namespace RenleLia;

public interface ISpeechToTextService
{
    string Name { get; }
    /// <summary>The engine's own log lines.</summary>
    event EventHandler<string> Logger;
    Task<string> TranscribeAsync(string filename, string language, CancellationToken cancel);
    /// <summary>The id of the started job, or null.</summary>
    Task<string> StartTranscription(string googleCloudFile, string language);
    /// <summary>(stop polling, text): false while the job is still running.</summary>
    Task<(bool, string)> GetTranscriptionResult(string id, string language);
}

/// <summary>An engine that also summarizes a text and scores its sentiment (1 to 5).</summary>
public interface ITextAnalyzeService
{
    Task<Summary> Summarize(string text, string outputLanguage);
    Task<Sentiment> Analyze(string text);
}

/// <summary>Parameter changes of the phone system, handed on by the host (025's object model manager).</summary>
public interface ITranscriptionDataProvider
{
    event Action<SOLLAVEX.Configuration.NotificationEventArgs, SOLLAVEX.Configuration.UpdateOperation>? ParameterChanged;
}
