using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using _BRIVOLIA.Filesystem;
using RenleLia;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part017;

/// <summary>
/// The speech service's jobs through the host 025 builds: the engine chosen and rebuilt from the
/// VMAIL_TRANSCRIBE_* parameters, direct transcription, queued cloud transcription, and the licence's hold on
/// transcription and analysis (the licence-server stand-in refuses, so the licence is expired).
/// </summary>
public sealed class TranscriptionServiceTests : IDisposable
{
    private readonly IPhoneSystem _ps = PhoneSystem.Root;
    private readonly List<string> _parameters = [];
    private readonly string _wav = Path.Combine(Path.GetTempPath(), "vm017-" + Guid.NewGuid().ToString("N") + ".wav");
    private SpeechHost _host;

    public TranscriptionServiceTests() => File.WriteAllBytes(_wav, Wav(8000, 1));

    public void Dispose()
    {
        _host?.Dispose();
        foreach (var name in _parameters.Append("VMAIL_TRANSCRIBE_STATUS"))
            _ps.DeleteParameter(name);
        File.Delete(_wav);
    }

    private void Set(string name, string value)
    {
        _parameters.Add(name);
        _ps.SetParameter(name, value);
    }

    private SpeechHost Start() => _host = new SpeechHost();

    /// <summary>A 16-bit PCM mono WAV of the given rate and length.</summary>
    private static byte[] Wav(int rate, int seconds)
    {
        var data = rate * 2 * seconds;
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + data); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(data); w.Write(new byte[data]);
        return ms.ToArray();
    }

    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task Transcribe_WithWhisperEngine_SendsTheRecordingAndReturnsTheText()
    {
        Set(TranscriptionService.ParamEngine, TranscriptionService.EngineWhisper);
        Set(TranscriptionService.ParamKey, "key-017");
        Set(TranscriptionService.ParamLanguage, "de-DE");
        var host = Start();
        host.Cloud.Route("POST api.openai.com/v1/audio/transcriptions", _ => Played.Json("""{"text":"  Hallo Welt "}"""));

        Assert.Equal("Hallo Welt", await host.Speech.Transcribe(_wav));

        var (request, body) = Assert.Single(host.Cloud.Requests);
        Assert.Equal("Bearer key-017", request.Headers.Authorization!.ToString());
        Assert.Contains("whisper-1", body);
        Assert.Contains("\r\n\r\nde\r\n", body);
        Assert.Equal("OK", _ps.GetParameterValue("VMAIL_TRANSCRIBE_STATUS"));
    }

    [Fact]
    public async Task Transcribe_RefusedByTheEngine_GivesNullAndReportsTheStatus()
    {
        Set(TranscriptionService.ParamEngine, TranscriptionService.EngineWhisper);
        var host = Start();

        Assert.Null(await host.Speech.Transcribe(_wav));
        Assert.Equal("ERROR: 404 Not Found", _ps.GetParameterValue("VMAIL_TRANSCRIBE_STATUS"));
    }

    [Fact]
    public async Task Engine_IsRebuiltWhenItsParameterChanges()
    {
        Set(TranscriptionService.ParamEngine, TranscriptionService.Engine3CX);
        var host = Start();
        host.Cloud.Route("POST api.openai.com/v1/audio/transcriptions", _ => Played.Json("""{"text":"hello"}"""));
        Assert.Null(await host.Speech.Transcribe(_wav));
        Assert.Empty(host.Cloud.Requests);

        Set(TranscriptionService.ParamEngine, TranscriptionService.EngineOpenAI);
        await Until(() => host.Speech.EngineName == TranscriptionService.EngineOpenAI);
        for (var i = 0; i < 50 && host.Cloud.Requests.Count == 0; i++)
            if (await host.Speech.Transcribe(_wav) is string text)
            {
                Assert.Equal("hello", text);
                break;
            }
        Assert.NotEmpty(host.Cloud.Requests);
    }

    [Fact]
    public async Task GoogleEngine_WithoutBucketStorage_IsNotCreated()
    {
        new LocationSettings { FileSystemType = FileSystemType.Local }.Write(_ps);
        _parameters.Add("REMOTE_STORAGE");
        Set(TranscriptionService.ParamEngine, TranscriptionService.EngineGoogle);
        var host = Start();

        Assert.Null(await host.Speech.Transcribe(_wav));
        Assert.Empty(host.Cloud.Requests);
    }

    /// <summary>The cloud engine over a bucket location, with en-US recognised in region eu.</summary>
    private SpeechHost StartGoogle()
    {
        using var rsa = RSA.Create(2048);
        var account = new JsonObject
        {
            ["type"] = "service_account", ["project_id"] = "p017", ["private_key_id"] = "k1",
            ["private_key"] = rsa.ExportPkcs8PrivateKeyPem(), ["client_email"] = "svc@p017.test", ["client_id"] = "1",
            ["token_uri"] = "https://oauth2.googleapis.com/token"
        }.ToJsonString();
        new LocationSettings { FileSystemType = FileSystemType.GoogleBucket, GbJson = Convert.ToBase64String(Encoding.UTF8.GetBytes(account)), GbPath = "bucket" }.Write(_ps);
        _parameters.Add("REMOTE_STORAGE");
        Set(RemoteStorageService.GetSubsystemEnableParam(RemoteStorageSubsystem.VMAIL), "1");
        Set(TranscriptionService.ParamEngine, TranscriptionService.EngineGoogle);
        Set(TranscriptionService.ParamLanguage, "en-US");
        Set(TranscriptionService.ParamLanguages, """[{"Code":"en-US","Name":"English (United States)","Region":"eu","Model":"long","Punctuation":true,"Profanity":false}]""");
        return Start();
    }

    [Fact]
    public async Task QueueForTranscription_StartsTheCloudJobPollsItAndHandsOnTheText()
    {
        var host = StartGoogle();
        host.Cloud.Route("POST eu-speech.googleapis.com/v2/projects/p017/locations/eu/recognizers/_:batchRecognize",
            _ => Played.Json("""{"name":"projects/p017/locations/eu/operations/op1"}"""));
        host.Cloud.Route("GET eu-speech.googleapis.com/v2/projects/p017/locations/eu/operations/op1",
            _ => Played.Json("""{"done":true,"response":{"results":{"gs://bucket/a.wav":{"inlineResult":{"transcript":{"results":[{"alternatives":[{"transcript":"hello"}]},{"alternatives":[{"transcript":"world"}]}]}}}}}}"""));
        var result = new TaskCompletionSource<string>();

        host.Speech.QueueForTranscription("bucket/a.wav", TimeSpan.Zero, text => { result.SetResult(text); return Task.CompletedTask; });

        Assert.Equal("hello\nworld\n", (await result.Task.WaitAsync(TimeSpan.FromSeconds(30))).ReplaceLineEndings("\n"));
        var start = host.Cloud.Requests.Single(r => r.Request.RequestUri!.AbsolutePath.EndsWith(":batchRecognize")).Body;
        Assert.Contains("\"uri\":\"gs://bucket/a.wav\"", start);
        Assert.Contains("\"language_codes\":[\"en-US\"]", start);
        Assert.Contains("\"model\":\"long\"", start);
    }

    [Fact]
    public async Task QueueForTranscription_JobTheEngineRefusesToStart_HandsOnEmptyText()
    {
        var host = StartGoogle();
        var result = new TaskCompletionSource<string>();

        host.Speech.QueueForTranscription("bucket/a.wav", TimeSpan.Zero, text => { result.SetResult(text); return Task.CompletedTask; });

        Assert.Equal("", await result.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Contains(host.Cloud.Requests, r => r.Request.RequestUri!.AbsolutePath.EndsWith(":batchRecognize"));
    }

    [Fact]
    public async Task ExpiredLicence_AllowsNoTranscriptionRequirementAndNoAnalysis()
    {
        Set(TranscriptionService.ParamEngine, TranscriptionService.EngineOpenAI);
        var host = Start();

        Assert.False(host.Speech.TranscribeRequired(TranscriptionService.Level.Simple, "101", null));
        Assert.False(host.Speech.TranscribeRequired(TranscriptionService.Level.ExtensionsOnly, "101", "102"));
        Assert.Equal(Features.None, host.Speech.ExtraFeatures);
        Assert.Equal(new ChatResponse(), await host.Speech.Analyze("a long call", Features.Summary | Features.Sentiment));
        Assert.Empty(host.Cloud.Requests);
    }
}
