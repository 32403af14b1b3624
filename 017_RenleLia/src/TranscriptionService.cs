/*
 * Turns audio into text through one swappable speech engine chosen from phone-system parameters,
 * and can also summarize text and score its sentiment. Short jobs call Transcribe directly and are
 * throttled by a semaphore sized from the concurrency parameter. Long cloud jobs go through
 * QueueForTranscription into an unbounded channel drained by the same number of background
 * workers, which start a remote job, wait, poll and hand the text to a callback. Parameter-change
 * notifications update the cached settings and rebuild the engine, which is swapped atomically so
 * work already running keeps the instance it grabbed. Licence checks decide which audio may be
 * transcribed and whether analysis runs, and Dispose stops the workers before the shared engine
 * and semaphore are released.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using _BRIVOLIA.Filesystem;
using ExtensionUtils;
using GenericUtilsNet;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;
using QuareZa;

namespace RenleLia;

public class TranscriptionService : IDisposable, ITranscriptionService
{
    // Params
    private readonly CancellationToken _cancelTranscribe;
    /// <summary>
    /// Flag values, so Both is 3, the union of the other two; TranscribeRequired treats only Mail
    /// as voicemail, so Both and Recordings take the recording path.
    /// </summary>
    public enum Level : uint
    {
        Nothing = 0,
        Mail = 1,
        Recordings = 2,
        Both = Mail | Recordings,
        // the names 025's workers use: voicemail, and recordings between extensions
        Simple = Mail,
        ExtensionsOnly = Recordings
    }


    public const string ParamEngine = "VMAIL_TRANSCRIBE_ENGINE";
    public const string ParamVersion = "VMAIL_TRANSCRIBE_VERSION";
    public const string ParamLanguage = "VMAIL_TRANSCRIBE_LANGUAGE";
    public const string ParamKey = "VMAIL_TRANSCRIBE_SECRET";
    public const string ParamRegion = "VMAIL_TRANSCRIBE_REGION";
    public const string ParamModel = "VMAIL_TRANSCRIBE_MODEL";
    public const string ParamLanguages = "VMAIL_TRANSCRIBE_LANGUAGES";

    public const string ParamThreads = "VMAIL_TRANSCRIBE_CONCURRENCY";

    public const string EngineGoogle = "Google";
    public const string EngineWhisper = "Whisper";
    public const string EngineOpenAI = "OpenAI";
    public const string Engine3CX = "BRIVOLIA";

    private readonly ILicenseService _licenseService;
    private readonly global::Google.Apis.Http.IHttpClientFactory httpClientFactoryGoogle;
    private readonly IPhoneSystem _phoneSystem;
    private readonly IServiceProvider _serviceProvider;
    private readonly System.Net.Http.IHttpClientFactory _httpClientFactory;
    private readonly ILogger<TranscriptionService> logger;
    /// <summary>
    /// Backed by a field written through Interlocked.Exchange in OnParameterChanged, so each job
    /// reads it once into a local.
    /// </summary>
    private string? TranscribeLanguage => _language;
    private string? TranscribeEngine { get; set; }
    private string? TranscribeKey { get; set; }
    private string? TranscribeRegion { get; set; }
    private string? TranscribeModel { get; set; }
    private string? TranscribeVersion { get; set; }
    private readonly ITranscriptionDataProvider _dataProvider;
    private string? _language;
    /// <summary>
    /// Replaced only through SetSpeech; readers copy it into a local first so a concurrent swap
    /// cannot change the engine partway through a job.
    /// </summary>
    private ISpeechToTextService? _speechService;
    /// <summary>
    /// Limits concurrent direct Transcribe calls; queued jobs are limited instead by the number of
    /// QueueProcessor tasks, which uses the same count.
    /// </summary>
    private readonly SemaphoreSlim _semaphore;
    public string EngineName => TranscribeEngine ?? "";
    private readonly List<Task> _processors = new();
    private readonly Func<RemoteStorageSubsystem, IRemoteStorageService> _remoteStorageFactory;
    private readonly Channel<Record> WorkQueue;
    /// <summary>
    /// Set to 1 in Dispose; workers and the parameter handler check it so they stop acting during
    /// shutdown.
    /// </summary>
    private int StopQueue;

    /// <summary>
    /// Keyed by language code and guarded by locking on itself, because reloads arrive from
    /// notification callbacks while GetLanguage runs on caller threads.
    /// </summary>
    private readonly Dictionary<string, Language> Languages = new();

    public TranscriptionService(ILogger<TranscriptionService> logger,
        ITranscriptionDataProvider dataProvider, IPhoneSystem ps, IServiceProvider serviceProvider,
        ILicenseService licenseService, global::Google.Apis.Http.IHttpClientFactory httpClientFactoryGoogle,
        System.Net.Http.IHttpClientFactory httpClientFactory, Func<RemoteStorageSubsystem, IRemoteStorageService> remoteStorageFactory,
        IHostApplicationLifetime hostApplicationLifetime)
    {
        this.logger = logger;
        _licenseService = licenseService;
        this.httpClientFactoryGoogle = httpClientFactoryGoogle;
        _phoneSystem = ps;
        _serviceProvider = serviceProvider;
        _httpClientFactory = httpClientFactory;
        _remoteStorageFactory = remoteStorageFactory;
        // Host shutdown token; it cancels semaphore waits, channel reads and poll delays so
        // nothing blocks the host from stopping.
        _cancelTranscribe = hostApplicationLifetime.ApplicationStopping;
        TranscribeEngine = ps.GetParameterValue(ParamEngine);
        _language = ps.GetParameterValue(ParamLanguage);
        TranscribeKey = ps.GetParameterValue(ParamKey) ?? "";
        TranscribeRegion = ps.GetParameterValue(ParamRegion);
        TranscribeModel = ps.GetParameterValue(ParamModel);
        // The key defaults to an empty string rather than null, and the version to "2", the same
        // fallback OnParameterChanged applies to an empty version.
        TranscribeVersion = ps.GetParameterValue(ParamVersion) ?? "2";

        ReloadLanguages(ps.GetParameterValue(ParamLanguages));

        WorkQueue = Channel.CreateUnbounded<Record>();
        // Unparseable, zero or negative values all fall back to 3, giving 3 workers and a
        // semaphore of 3.
        if (!int.TryParse(ps.GetParameterValue(ParamThreads), out var count) || count <= 0)
            count = 3;
        _semaphore = new SemaphoreSlim(count);
        // Workers start before the engine is created; each reads _speechService per item, so an
        // item handled while it is still null gets an empty result.
        for (var x = 0; x < count; x++)
            _processors.Add(Task.Run(QueueProcessor));

        _speechService = CreateSpeech();
        _dataProvider = dataProvider;
        dataProvider.ParameterChanged += OnParameterChanged;
        AnalyzerOptions = new IntParameter(ParamExtraFeatures, _phoneSystem, 3);
    }


    public void Dispose()
    {
        // Raised before completing the channel so workers that pick up one more item stop instead
        // of starting a new cloud job.
        Interlocked.Exchange(ref StopQueue, 1);
        // Completing the writer ends each worker's ReadAllAsync loop and makes later TryWrite
        // calls fail.
        WorkQueue.Writer.TryComplete();
        try
        {
            // Waits for every worker to exit before the engine and semaphore they use are
            // disposed; exceptions from the wait are swallowed so disposal always continues.
            Task.WaitAll(_processors.ToArray());
        }
        catch
        {
            // ignored
        }

        _dataProvider.ParameterChanged -= OnParameterChanged;
        // Disposes the current engine, if it is disposable, and leaves the field null.
        SetSpeech(null);
        _semaphore.Dispose();
    }

    private ISpeechToTextService? CreateSpeech()
    {
        try
        {
            ISpeechToTextService? service = null;
            if (TranscribeEngine == EngineGoogle)
            {
                IRemoteStorageService? remote = null;
                // Google needs a storage bucket to upload audio to; the first enabled subsystem in
                // this fixed order wins.
                if (RemoteStorageService.IsEnabled(_phoneSystem, RemoteStorageSubsystem.VMAIL))
                    remote = _remoteStorageFactory(RemoteStorageSubsystem.VMAIL);
                else if (RemoteStorageService.IsEnabled(_phoneSystem, RemoteStorageSubsystem.REC))
                    remote = _remoteStorageFactory(RemoteStorageSubsystem.REC);
                else if (RemoteStorageService.IsEnabled(_phoneSystem, RemoteStorageSubsystem.MobileApp))
                    remote = _remoteStorageFactory(RemoteStorageSubsystem.MobileApp);
                else if (RemoteStorageService.IsEnabled(_phoneSystem, RemoteStorageSubsystem.Log))
                    remote = _remoteStorageFactory(RemoteStorageSubsystem.Log);
                else if (RemoteStorageService.IsEnabled(_phoneSystem, RemoteStorageSubsystem.Phonebook))
                    remote = _remoteStorageFactory(RemoteStorageSubsystem.Phonebook);
                if (remote == null)
                {
                    // Some recordings should still be stored in cloud anyway
                    logger.LogWarning("SPEECH No folder to upload audio for transcription to!");
                    // With nothing enabled the voicemail storage is used anyway, and the type
                    // check below still applies to it.
                    remote = _remoteStorageFactory(RemoteStorageSubsystem.VMAIL);
                }

                // The thrown exception is caught at the end of this method, so a non-Google
                // storage leaves the service null instead of failing the caller.
                if (remote.Type != FileSystemType.Google)
                    throw new
                        InvalidOperationException("Google Speech needs Google Bucket as remote storage!");

                // Credentials come from the bucket's JSON and are scoped for cloud-platform
                // access, with HTTP going through the injected Google client factory.
                service = new Google.Speech(this, _httpClientFactory, GoogleCredential.FromJson(remote.JsonBucket)
                    .CreateScoped("https://www.googleapis.com/auth/cloud-platform").CreateWithHttpClientFactory(
                        httpClientFactoryGoogle), _phoneSystem, remote, TranscribeRegion, TranscribeModel);
            }
            else if (TranscribeEngine == EngineWhisper)
                service = new RenleLia.Whisper.Speech(TranscribeKey, _httpClientFactory, _phoneSystem);
            else if (TranscribeEngine == EngineOpenAI)
                service = new OpenAI.Speech(_serviceProvider, TranscribeKey, _phoneSystem);
            else if (TranscribeEngine != Engine3CX)
                logger.LogWarning("SPEECH Unsupported voice engine: {TranscribeEngine}", TranscribeEngine);

            // Unknown engine names log a warning; every unmatched name, including the one constant
            // exempt from that warning, ends with null and transcription disabled.
            if (service != null)
            {
                logger.LogWarning("SPEECH {Name} created", service.Name);
                // Forwards the engine's own log messages to this service's logger at debug level.
                service.Logger += (_, y) => { logger.LogDebug("Speech: {Message}", y); };
                return service;
            }
        }
        catch (Exception e)
        {
            // Any construction failure, such as the storage-type check or malformed credential
            // JSON, is logged and turns into null rather than reaching the notification caller.
            logger.LogWarning(
                "SPEECH CreateSpeech {TranscribeEngine} V{TranscribeVersion}: {Message}",
                TranscribeEngine, TranscribeVersion, e.Message);
        }

        return null;
    }

    private void OnParameterChanged(NotificationEventArgs args, UpdateOperation operation)
    {
        // ignore everything when exiting
        if (StopQueue == 1)
            return;
        // Assumes every notification raised by the data provider carries a Parameter.
        var parameter = (Parameter)args.ConfObject;
        if (parameter.Name == ParamLanguage)
        {
            // Atomic swap because queue workers and Transcribe read the language concurrently; no
            // rebuild is needed since the language is passed per call.
            Interlocked.Exchange(ref _language, parameter.Value);
            logger.LogInformation("SPEECH TranscribeLanguage={TranscribeLanguage}", TranscribeLanguage);
        }
        else if (parameter.Name == ParamLanguages)
        {
            // A removed parameter reloads with an empty string, which clears the language table.
            ReloadLanguages(operation != UpdateOperation.Remove ? parameter.Value : "");
        }
        else
        {
            var recreate = false;
            if (parameter.Name == ParamEngine)
            {
                recreate = true;
                TranscribeEngine = parameter.Value;
                logger.LogInformation("SPEECH TranscribeEngine has changed: {TranscribeEngine}", TranscribeEngine);
            }
            else if (parameter.Name == ParamKey)
            {
                // A null old value always forces a rebuild, otherwise only a different value does;
                // re-saving the same key leaves the running engine untouched.
                recreate = TranscribeKey == null || TranscribeKey != parameter.Value;
                TranscribeKey = parameter.Value ?? "";
                logger.LogInformation("SPEECH TranscribeKey was set, recreate needed: {Recreate}", recreate);
            }
            else if (parameter.Name == ParamRegion)
            {
                recreate = TranscribeRegion == null || TranscribeRegion != parameter.Value;
                TranscribeRegion = parameter.Value;
                logger.LogInformation("SPEECH TranscribeRegion was set, recreate needed: {Recreate}", recreate);
            }
            else if (parameter.Name == ParamModel)
            {
                recreate = TranscribeModel == null || TranscribeModel != parameter.Value;
                TranscribeModel = parameter.Value;
                logger.LogInformation("SPEECH TranscribeModel was set, recreate needed: {Recreate}", recreate);
            }
            else if (parameter.Name == ParamVersion)
            {
                // The comparison uses the raw new value: old "2" with new "" sets recreate to
                // true, even though the stored value ends up "2" again.
                recreate = TranscribeVersion == null || TranscribeVersion != parameter.Value;
                TranscribeVersion = parameter.Value;
                if (string.IsNullOrEmpty(TranscribeVersion))
                    TranscribeVersion = "2";
                logger.LogInformation("SPEECH TranscribeVersion was set, recreate needed: {Recreate}", recreate);
            }
            else if (parameter.Name == ParameterDefinitions.RemoteStorage.Name)
            {
                // Storage changes always rebuild because the Google engine is bound to the storage
                // chosen at creation.
                recreate = true;
                logger.LogInformation("SPEECH Remote storage has changed, recreate needed");
            }

            // One rebuild per notification; CreateSpeech reads all cached settings, so the
            // assignment above must happen first.
            if (recreate)
                SetSpeech(CreateSpeech());
        }
    }

    /// <summary>
    /// Atomic swap, then dispose of the old engine if it is disposable; a null argument turns
    /// transcription off.
    /// </summary>
    private void SetSpeech(ISpeechToTextService? service)
    {
        (Interlocked.Exchange(ref _speechService, service) as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Mail checks the voicemail licence and userA's voicemail setting; every other level needs
    /// userB, the recording licence, and a setting on either user.
    /// </summary>
    public bool TranscribeRequired(Level level, string userA, string? userB)
    {
        if (level == Level.Mail)
        {
            if (!TranscriptionAllowed(true))
            {
                logger.LogTrace("SPEECH Voicemail Transcription is not allowed by license");
                return false;
            }

            var isEnabled = _phoneSystem.IsVMTranscriptionRequired(userA);
            if (isEnabled)
                logger.LogTrace("SPEECH {Level} Transcription needed by {User}", level, userA);
            else
                logger.LogTrace("SPEECH {Level} Transcription not needed by {User}", level, userA);

            return isEnabled;
        }

        // Without a second party there is no recording to transcribe, so this returns false before
        // any licence check.
        if (userB == null) return false;

        if (!TranscriptionAllowed(false))
        {
            logger.LogTrace("SPEECH Recording Transcription is not allowed by license");
            return false;
        }

        if (_phoneSystem.IsRecTranscriptionRequired(userA, userB))
        {
            logger.LogTrace("SPEECH {Level} Transcription needed by {UserA} or {UserB}",
                level, userA, userB);
            return true;
        }

        logger.LogTrace("SPEECH {Level} Transcription not needed by {UserA} or {UserB}",
            level, userA, userB);
        return false;
    }

    public async Task<string?> Transcribe(string wavFile)
    {
        // Engine and language are copied before the wait so a settings change during the wait does
        // not mix old and new values.
        var speech = _speechService;
        var language = TranscribeLanguage;
        if (speech == null)
            return null;
        try
        {
            // A cancelled wait means the host is stopping; returning here skips the Release in the
            // finally below, which only pairs with a successful wait.
            await _semaphore.WaitAsync(_cancelTranscribe);
        }
        catch
        {
            return null;
        }

        try
        {
            var s = await speech.TranscribeAsync(wavFile, language ?? "", _cancelTranscribe);
            // A null result stays null; otherwise surrounding whitespace is removed.
            return s?.Trim();
        }
        catch (AggregateException e)
        {
            // Unwraps the inner exception so the log shows the real failure instead of the
            // wrapper.
            logger.LogError(e.InnerException ?? e, "Transcribe");
        }
        catch (Exception e)
        {
            logger.LogError(e, "Transcribe");
        }
        finally
        {
            // Runs on success and on every caught failure, so each successful wait is released
            // exactly once.
            _semaphore.Release();
        }

        return null;
    }

    private async Task QueueProcessor()
    {
        logger.LogInformation("SPEECH QueueProcessor started");
        try
        {
            // The loop ends when the channel is completed and empty, or throws on cancellation,
            // which is caught below.
            await foreach (var rec in WorkQueue.Reader.ReadAllAsync(_cancelTranscribe))
            {
                if (StopQueue == 1)
                    break;
                var speech = _speechService;
                var language = TranscribeLanguage;
                // Unlike Transcribe, queued jobs need a language; without one or without an engine
                // the callback still runs with an empty string so the caller is not left waiting.
                if (speech == null || language == null)
                {
                    logger.LogDebug("SPEECH Null speech service or language");
                    await rec.resultCallback("");
                }
                else
                {
                    try
                    {
                    var id = await speech.StartTranscription(rec.googleCloudFile, language);
                    if (id != null)
                    {
                        logger.LogInformation("SPEECH {Id} Transcribing {GoogleCloudFile} (duration {Duration})", id,
                            rec.googleCloudFile, rec.recDuration);
                        // The first check waits half the recording plus one second; a 60-second
                        // recording is first polled after 31 seconds.
                        await Task.Delay(rec.recDuration / 2 + TimeSpan.FromSeconds(1), _cancelTranscribe);
                        // No attempt limit; the loop ends only on a completed result or on
                        // cancellation.
                        for (var i = 1;; i++)
                        {
                            logger.LogDebug("SPEECH {Id} check result #{I}", id, i);
                            var (transcribeCompleted, text) = await speech.GetTranscriptionResult(id, language);
                            if (transcribeCompleted)
                            {
                                try
                                {
                                    // A null result text becomes an empty string; exceptions from
                                    // the callback are logged so they cannot stop this worker.
                                    await rec.resultCallback(text ?? "");
                                }
                                catch (Exception e)
                                {
                                    logger.LogInformation(e, "SPEECH Exception in callback");
                                }
                                break;
                            }

                            // Poll interval is a tenth of the duration with a 5-second floor: 60
                            // seconds gives 6000 ms, and 30 seconds gives 3000 ms raised to 5000.
                            await Task.Delay(Math.Max((int)rec.recDuration.TotalMilliseconds / 10, 5000),
                                _cancelTranscribe);
                        }
                    }
                    else
                    {
                        logger.LogWarning("SPEECH Failed to start transcription of {GoogleCloudFile}", rec.googleCloudFile);
                        await InvokeCallback(rec, "");
                    }
                    }
                    catch (Exception e) when (!_cancelTranscribe.IsCancellationRequested)
                    {
                        logger.LogError(e, "SPEECH Transcription of {GoogleCloudFile} failed", rec.googleCloudFile);
                        await InvokeCallback(rec, "");
                    }
                }
            }
        }
        catch (TaskCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }

        // Reached on normal completion and on cancellation or disposal, since those exceptions are
        // caught above.
        logger.LogInformation("SPEECH QueueProcessor exited");
    }

    private async Task InvokeCallback(Record rec, string text)
    {
        try
        {
            await rec.resultCallback(text);
        }
        catch (Exception e)
        {
            logger.LogInformation(e, "SPEECH Exception in callback");
        }
    }

    public void QueueForTranscription(string googleCloudFile, TimeSpan recDuration, Func<string, Task> resultCallback)
    {
        // The channel is unbounded, so TryWrite fails only after Dispose has completed the writer.
        if (!WorkQueue.Writer.TryWrite(new Record(googleCloudFile, recDuration, resultCallback)))
        {
            logger.LogInformation("SPEECH Failed to enqueue transcription of {GoogleCloudFile}", googleCloudFile);
            return;
        }
        logger.LogTrace("SPEECH Pending transcription of {GoogleCloudFile}", googleCloudFile);
    }

    private void ReloadLanguages(string json)
    {
        lock (Languages)
        {
            // Cleared first, so null, blank or unparseable input all leave the table empty.
            Languages.Clear();
            if (string.IsNullOrWhiteSpace(json))
            {
                logger.LogWarning("SPEECH Language list is empty");
            }
            else
            {
                try
                {
                    var list = JsonSerializer.Deserialize<List<Language>>(json);
                    // ToDictionary throws on duplicate codes; the catch below logs it and the
                    // table stays empty.
                    if (list != null)
                        foreach (var kv in list.ToDictionary(static x => x.Code))
                        {
                            var lang = kv.Value;
                            Languages.Add(kv.Key, lang);
                            logger.LogTrace(
                                "SPEECH Language {Name} ({Code}): region={Region} model={Model} punct={Punctuation} prof={Profanity}",
                                lang.Name, lang.Code, lang.Region, lang.Model, lang.Punctuation, lang.Profanity);
                        }
                }
                catch (Exception e)
                {
                    logger.LogWarning("SPEECH Language list parsing failed: {Message}", e.Message);
                }
            }
        }
    }

    /// <summary>
    /// An unknown code gets a fallback Language built on the spot and not stored, so each miss
    /// builds a new one.
    /// </summary>
    public Language GetLanguage(string code)
    {
        lock (Languages)
        {
            if (Languages.TryGetValue(code, out var lang))
                return lang;
        }

        return new Language(code, "Unknown", "global", "long", false, false);
    }

    /// <summary>
    /// Analysis uses the current engine only when it also implements ITextAnalyzeService; other
    /// engines return null here.
    /// </summary>
    private ITextAnalyzeService? Analyzer => _speechService as ITextAnalyzeService;

    /// <summary>
    /// Enterprise allows both kinds; Professional allows voicemail only; any other licence allows
    /// neither.
    /// </summary>
    private bool TranscriptionAllowed(bool voicemail)
    {
        if (_licenseService.IsEnterprise)
            return true;
        return _licenseService.IsProfessional && voicemail;
    }
    private bool AnalysisAllowed => _licenseService.IsEnterprise;

    public const string ParamExtraFeatures = "OPENAI_FEATURES";
    private readonly IntParameter AnalyzerOptions;

    /// <summary>
    /// Returns no features unless the engine can analyze and the licence is enterprise; otherwise
    /// the OPENAI_FEATURES value, read with a default of 3, is cast to the flags.
    /// </summary>
    public Features ExtraFeatures =>
        Analyzer == null || !_licenseService.IsEnterprise ? default : (Features)AnalyzerOptions.GetValue();

    /// <summary>
    /// Each requested feature runs in turn; an unlicensed call or a missing analyzer returns an
    /// empty ChatResponse without touching the engine.
    /// </summary>
    public async Task<ChatResponse> Analyze(string text, Features features)
    {
        if (!AnalysisAllowed) return new ChatResponse();

        var analyzer = Analyzer;
        if (analyzer == null)
            return new ChatResponse();

        var summary = default(string);
        var sentiment = default(int?);

        if (features.HasFlag(Features.Summary))
        {
            var lang = GetLanguage(TranscribeLanguage ?? "");
            // The locale passed on is the first space-separated word of the language name, for
            // example "German" from "German Germany"; a null name gives a null locale.
            var locale = lang.Name?.Split(' ')?.FirstOrDefault();
            var _Summary = await analyzer.Summarize(text, locale);
            summary = _Summary?.Text;

            // Engine errors are logged, and the matching value stays null in the response instead
            // of failing the whole call.
            if (_Summary?.Error != null) logger.LogError("SPEECH {Error}", _Summary.Error);
        }

        if (features.HasFlag(Features.Sentiment))
        {
            var _Sentiment = await analyzer.Analyze(text);
            sentiment = _Sentiment?.Value;

            if (_Sentiment?.Error != null) logger.LogError("SPEECH {Error}", _Sentiment.Error);
        }

        // Either value is null when its feature was not requested or its call produced none.
        return new ChatResponse(summary, sentiment);
    }


    /// <summary>
    /// One queued job: the cloud file to transcribe, its duration for timing the polls, and the
    /// callback that receives the text.
    /// </summary>
    private record Record(string googleCloudFile, TimeSpan recDuration, Func<string, Task> resultCallback);
}
