/*
 * The Whisper engine: a local WAV file sent whole to the OpenAI-style transcription endpoint
 * (multipart form: file, model, language) with the key as bearer token; the answer's "text" is the
 * transcript. It has no long-running jobs: StartTranscription gives no id.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using SOLLAVEX.Configuration;

namespace RenleLia.Whisper;

public class Speech : ISpeechToTextService
{
    public const string TranscriptionsUrl = "https://api.openai.com/v1/audio/transcriptions";
    public const string DefaultModel = "whisper-1";

    protected readonly string Key;
    protected readonly IPhoneSystem PhoneSystem;
    private readonly Func<HttpClient> _client;
    private readonly Utils.StatusReporter _status;

    public Speech(string key, IHttpClientFactory httpClientFactory, IPhoneSystem phoneSystem)
        : this(key, () => httpClientFactory.CreateClient(), phoneSystem)
    {
    }

    protected Speech(string key, Func<HttpClient> client, IPhoneSystem phoneSystem)
    {
        Key = key;
        _client = client;
        PhoneSystem = phoneSystem;
        _status = new Utils.StatusReporter(phoneSystem);
    }

    public virtual string Name => "Whisper";

    public event EventHandler<string>? Logger;

    protected void Log(string message) => Logger?.Invoke(this, message);

    /// <summary>The transcription model: VMAIL_TRANSCRIBE_MODEL, else whisper-1.</summary>
    protected string Model => PhoneSystem.GetParameterValue(TranscriptionService.ParamModel) is { Length: > 0 } m ? m : DefaultModel;

    /// <summary>Sends a request with the key; the answer's body, or null (logged, status set) on failure.</summary>
    protected async Task<string?> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        try
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Key);
            using var client = _client();
            using var response = await client.SendAsync(request, cancel);
            var body = await response.Content.ReadAsStringAsync(cancel);
            if (!response.IsSuccessStatusCode)
            {
                var error = $"{(int)response.StatusCode} {response.ReasonPhrase}";
                Log($"SPEECH {Name} {request.RequestUri}: {error} {body}");
                _status.SetStatus(false, error);
                return null;
            }
            _status.SetStatus(true, null);
            return body;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            Log($"SPEECH {Name} {request.RequestUri}: {e.Message}");
            _status.SetStatus(false, e.Message);
            return null;
        }
    }

    public async Task<string> TranscribeAsync(string filename, string language, CancellationToken cancel)
    {
        using var form = new MultipartFormDataContent();
        var file = new StreamContent(File.OpenRead(filename));
        file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        form.Add(file, "file", Path.GetFileName(filename));
        form.Add(new StringContent(Model), "model");
        // the service takes the two-letter language of a code such as "en-US"
        if (!string.IsNullOrEmpty(language))
            form.Add(new StringContent(language.Split('-')[0]), "language");
        using var request = new HttpRequestMessage(HttpMethod.Post, TranscriptionsUrl) { Content = form };
        var body = await SendAsync(request, cancel);
        if (body == null)
            return null!;
        using var json = JsonDocument.Parse(body);
        return json.RootElement.TryGetProperty("text", out var text) ? text.GetString() ?? "" : "";
    }

    public Task<string> StartTranscription(string googleCloudFile, string language) => Task.FromResult<string>(null!);

    public Task<(bool, string)> GetTranscriptionResult(string id, string language) => Task.FromResult((true, (string)null!));
}
