/*
 * Transcribes recordings and analyzes transcripts by calling cloud speech, generative-model and
 * language endpoints, each authorized with a bearer token from the injected credential. When the
 * configured storage is cloud storage, TranscribeAsync uploads the file, starts a batch job with
 * StartTranscription, polls it through GetTranscription and GetTranscriptionResult, and then
 * deletes the upload. If that path yields nothing, it sends the file directly through
 * TranscribeShort. Summarize and Analyze post text to the generative-model and sentiment
 * endpoints. Each speech call's outcome is reported to the phone system through the status
 * reporter. Summary settings are cached from phone-system parameters and reloaded whenever one of
 * them changes.
 */
namespace RenleLia.Google
{
    using System;
    using System.Threading.Tasks;
    using System.Threading;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Text.Json;
    using System.Linq;
    using System.IO;
    using _BRIVOLIA.Filesystem;
    using Utility;
    using Responses;
    using Responses.TextSummarize;
    using Responses.SpeechRecognize;
    using global::Google.Apis.Auth.OAuth2;
    using Utils;

    public class Speech : ISpeechToTextService, ITextAnalyzeService, IDisposable
    {
        private readonly IHttpClientFactory HttpClientFactory;
        private readonly SOLLAVEX.Configuration.IPhoneSystem PhoneSystem;
        /// <summary>
        /// Supplies per-language settings (region, model, punctuation, profanity) whenever Location
        /// or Model doesn't override them.
        /// </summary>
        private readonly ITranscriptionService Service;
        private readonly IRemoteStorageService RemoteStorage;
        private readonly GoogleCredential Credential;
        private readonly StatusReporter Status;
        /// <summary>
        /// When non-empty, Location overrides every language's region for the speech endpoints, and
        /// Model overrides every language's model; neither one touches the summary endpoint, which
        /// uses VertexLocation and VertexModel instead.
        /// </summary>
        private readonly string Location;
        private readonly string Model;
        
        public const string ParamExtraModel = "GOOGLE_MODEL";
        public const string ParamExtraLocation = "GOOGLE_LOCATION";
        public const string ParamExtraSummary = "GOOGLE_SUMMARY";
        public const string DefaultModel = "gemini-1.5-flash-002";
        public const string DefaultLocation = "us-central1";

        /// <summary>
        /// Summary settings cached from phone-system parameters; InitAnalyzer replaces each one
        /// whole, and Summarize reads them on every call.
        /// </summary>
        private string VertexModel = "";
        private string VertexSummary = "";
        private string VertexLocation = "";

        public Speech(
          ITranscriptionService service,
          IHttpClientFactory httpClientFactory,
          GoogleCredential credential,
          SOLLAVEX.Configuration.IPhoneSystem phoneSystem,
          IRemoteStorageService remoteStorage,
          string location,
          string model)
        {
            RemoteStorage = remoteStorage;
            Credential = credential;
            
            Service = service;
            Location = location;
            Model = model;

            HttpClientFactory = httpClientFactory;

            PhoneSystem = phoneSystem;
            Status = new StatusReporter(phoneSystem);

            // All three change kinds go to one handler, which ignores everything except the three
            // summary parameters; Dispose removes these same handlers, so the phone system stops
            // holding a reference to this instance.
            PhoneSystem.Updated += PhoneSystem_Updated;
            PhoneSystem.Inserted += PhoneSystem_Updated;
            PhoneSystem.Deleted += PhoneSystem_Updated;

            // Loads the summary settings once at construction, so Summarize has values before any
            // parameter change arrives.
            InitAnalyzer();
        }

        public event EventHandler<string> Logger;

        public string Name => "Google";
        
        private void Log(string message)
        {
            Logger?.Invoke(this, message);
        }

        /// <summary>
        /// Requests a token on every access instead of caching one here. A null task from the
        /// credential becomes a completed task with a null result, and every caller treats that as
        /// failure and returns early.
        /// </summary>
        private Task<string> AccessToken =>
          Credential.UnderlyingCredential.GetAccessTokenForRequestAsync() ?? 
          Task.FromResult<string>(null);

        private void SetSuccess() => Status.SetStatus(true, null);

        private void SetFailure(string reason) => Status.SetStatus(false, reason);
                
        public void Dispose()
        {
            PhoneSystem.Updated -= PhoneSystem_Updated;
            PhoneSystem.Inserted -= PhoneSystem_Updated;
            PhoneSystem.Deleted -= PhoneSystem_Updated;
        }

        // global endpoint is used when Location is empty and languageRegion is "global"
        private string LocalizedGoogleEndpoint(string languageRegion)
        {
            return 
              !string.IsNullOrEmpty(Location) ? 
                Location + "-speech.googleapis.com" :
              languageRegion == "global" ?
                "speech.googleapis.com" :
                languageRegion + "-speech.googleapis.com";
        }

        /// <summary>
        /// Read from a service-account credential; any other kind of credential yields null here.
        /// </summary>
        private string ProjectId =>
            (Credential?.UnderlyingCredential as global::Google.Apis.Auth.OAuth2.ServiceAccountCredential)?.ProjectId;

        // https://cloud.google.com/speech-to-text/v2/docs/distribute-requests#rest
        private string OneMinuteUrl(string language)
        {
            // The same region goes into both the host and the path. Example: with Location empty
            // and a language whose region is "eu", the request goes to
            // eu-speech.googleapis.com/v2/projects/{id}/locations/eu/recognizers/_:recognize.
            var region = GetRegionFor(language);
            return
              $"https://{LocalizedGoogleEndpoint(region)}/v2/projects/{ProjectId}/locations/{region}/recognizers/_:recognize";
        }

        private string LongRunningUrl(string language)
        {
            var region = GetRegionFor(language);
            return
              $"https://{LocalizedGoogleEndpoint(region)}/v2/projects/{ProjectId}/locations/{region}/recognizers/_:batchRecognize";
        }

        /// <summary>
        /// The id is the full operation name returned by StartTranscription, so only the host is
        /// added; the language just picks that host and has to resolve to the same region as the
        /// start call.
        /// </summary>
        private string ResultUrl(string id, string language)
        {
            var region = GetRegionFor(language);
            return $"https://{LocalizedGoogleEndpoint(region)}/v2/{id}";
        }

        /// <summary>
        /// Passed to AudioStream to select its version 2 body layout, which matches the v2 URLs
        /// built here.
        /// </summary>
        public int Version => 2;

        private string GetRegionFor(string language)
        {
            return
              !string.IsNullOrEmpty(Location) ? Location :
              Service.GetLanguage(language).Region;
        }

        private string GetModelFor(string language)
        {
            return !string.IsNullOrEmpty(Model) ? Model : Service.GetLanguage(language).Model;
        }

        private bool UsePuctuationFor(string language) => Service.GetLanguage(language).Punctuation;

        private bool UseProfanityFor(string language) => Service.GetLanguage(language).Profanity;

        /// <summary>
        /// Joins the status code, the reason phrase and any error message found in the body.
        /// Example: 403, "Forbidden", message "denied" → "403 Forbidden (denied)"; with no message
        /// in the body → "403 Forbidden".
        /// </summary>
        private static string ParseError(HttpResponseMessage response, string content)
        {
            string message = Responses.ResponseParser.FromJson<ErrorResponse>(content)?.Error?.Message;
            message = message != null ? " (" + message + ")" : "";
            return $"{(int)response.StatusCode} {response.ReasonPhrase}{message}";
        }

        /// <summary>
        /// The batch path is tried only when remote storage is cloud storage. A null operation id,
        /// a null result or any exception there, including cancellation during polling, is logged
        /// and then falls through. Without cancellation the file is then sent directly through
        /// TranscribeShort; with cancellation the method returns an empty string.
        /// </summary>
        public async Task<string> TranscribeAsync(string filename, string language, CancellationToken cancel)
        {
            if (RemoteStorage.Type == FileSystemType.GoogleCloud) {
                string remoteFilename = null;
                IFolder remoteFolder = null;
                try {
                    remoteFolder = await RemoteStorage.OpenFolderAsync(null);
                    (remoteFilename, int seconds) = await ArchiveFile(remoteFolder, filename);
                    var transcription = await StartTranscription(remoteFilename, language);
                    if (transcription != null) {
                        var result = await GetTranscription(transcription, seconds, language, cancel);
                        if (result != null)
                            return result;
                    }
                }
                catch (Exception x) {
                    Log("SPEECH Full transcription failed for " + filename + ": " + x.Message);
                }
                finally {
                    if (remoteFolder != null && remoteFilename != null) {
                        // Runs after success, failure or cancellation alike, as long as a file was
                        // uploaded; it deletes the file by its bare name in the same folder object
                        // it was created in.
                        await remoteFolder.DeleteFileAsync(System.IO.Path.GetFileName(remoteFilename), CancellationToken.None);
                    }
                }
                // Cancellation stops here with an empty string instead of trying the direct path.
                if (cancel.IsCancellationRequested)
                    return "";
            }

            return await TranscribeShort(filename, language, cancel);
        }

        private static async Task<(string,int)> ArchiveFile(IFolder folder, string filename) {
            string remoteFilename = Guid.NewGuid().ToString() + ".wav";
            using var remoteFile = folder.CreateFile(remoteFilename);
            using (var localStream = new FileStream(filename, FileMode.Open, FileAccess.Read)) {
                await remoteFile.CopyFromAsync(localStream);
                return (remoteFile.FullName.TrimStart('/'), (int)localStream.Length / 2 / 8000);
            }
        }

        /// <summary>
        /// Waits seconds/2 + 1 before the first check (60 s of audio → 31 s), then checks every 5
        /// seconds with no limit on attempts. The loop ends only when a check reports finished, or
        /// when the cancel token makes Task.Delay throw.
        /// </summary>
        private async Task<string> GetTranscription(string id, int seconds, string language, CancellationToken cancel)
        {
            // initial wait for about half the duration of the audio before polling
            await Task.Delay(TimeSpan.FromSeconds(seconds/2+1), cancel);

            int attempts = 1;
            while (true) {
                Log($"SPEECH {id} check result #{attempts}");
                // GetTranscriptionResult answers true for errors as well as for success, so an
                // error ends polling with a null result; only an unfinished operation keeps the
                // loop running.
                var (isExecuted, transcription) = await GetTranscriptionResult(id, language);
                if (isExecuted)
                    return transcription;
                
                await Task.Delay(5000, cancel);
                attempts += 1;
            }
        }

        /// <summary>
        /// Sends the whole recording in one request, with the body streamed from the file by
        /// AudioStream. Returns the joined transcript, an empty string when the parsed response has
        /// no text, or null on any failure; failures are also set as the status reason.
        /// </summary>
        private async Task<string> TranscribeShort(string filename, string language, CancellationToken cancel)
        {
            var accessToken = await AccessToken;
            if (accessToken == null) {
                Log("SPEECH TranscribeAsync failed: can't get access token");
                return null;
            }

            try {
                using (var httpClient = HttpClientFactory.CreateClient()) {
                    // note: HTTP/2.0 is requested, but it's not guaranteed to be used
                    using (var request = new HttpRequestMessage(HttpMethod.Post, OneMinuteUrl(language)) { 
                      Version = System.Net.HttpVersion.Version20
                    }) {
                        // Building this content opens and validates the file; an invalid file
                        // throws AudioStreamException here, which its own catch below handles.
                        request.Content = AudioStream.CreateHttpStream(
                          filename, language, Version, GetModelFor(language), 
                          UsePuctuationFor(language), UseProfanityFor(language));
                        request.Headers.TryAddWithoutValidation(
                          "Authorization", "Bearer " + accessToken
                        );
                        string json;
                        // The headers are awaited first, then the full body is read as text, which
                        // both the success branch and the error branch use.
                        using (var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false)) {
                            json = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
                            if (response.IsSuccessStatusCode) {
                                SetSuccess();
                                var transcription = Responses.ResponseParser.FromJson<RecognizeResponse>(json);
                                if (transcription != null) {
                                    return transcription.Transcription ?? "";
                                }
                                else {
                                    Log($"SPEECH {filename}: null result {response.StatusCode}\n{json}");
                                }
                            }
                            else {
                                Log("SPEECH returned error response: " + json);
                                string status = ParseError(response, json);
                                SetFailure(status);
                                Log("SPEECH " + filename + ": " + status);
                            }
                        }
                    }
                }
            }
            catch (AudioStreamException ae) {
                Log("SPEECH " + filename + ": " + ae.Message);
                SetFailure(ae.Message);
            }
            catch (HttpRequestException hre) {
                Log("SPEECH " + filename + ": " + hre.Message);
                SetFailure(hre.Message);
            }
            catch (Exception x) {
                Log("SPEECH " + filename + ":");
                Log(x.ToString());
                SetFailure(x.Message);
            }
            return null;
        }

        /// <summary>
        /// Submits one cloud-storage file as a batch job and returns the operation name used for
        /// polling, or null when there is no token, the service returns an error, or an exception
        /// is thrown.
        /// </summary>
        public async Task<string> StartTranscription(string googleCloudFile, string language)
        {
            var accessToken = await AccessToken;
            if (accessToken == null) {
                Log("SPEECH StartTranscription failed: can't get access token");
                return null;
            }

            try {
                using (var httpClient = HttpClientFactory.CreateClient()) {
                    // note: HTTP/2.0 is requested, but it's not guaranteed to be used
                    using (var request = new HttpRequestMessage(HttpMethod.Post, LongRunningUrl(language)) { 
                      Version = System.Net.HttpVersion.Version20
                    }) {
                        request.Headers.TryAddWithoutValidation(
                          "Authorization", "Bearer " + accessToken
                        );
                        // https://cloud.google.com/speech-to-text/v2/docs/reference/rest/v2/projects.locations.recognizers.batchRecognize
                        var recognitionFeatures =
                          new
                          {
                            auto_decoding_config = new { },
                            language_codes = new[] { language },
                            model = GetModelFor(language),
                            // https://cloud.google.com/speech-to-text/v2/docs/reference/rest/v2/projects.locations.recognizers#RecognitionFeatures
                            features =
                              new { 
                                enableAutomaticPunctuation = UsePuctuationFor(language),
                                profanityFilter = UseProfanityFor(language)} 
                          };

                        // The uploaded path already starts with the bucket, so adding the scheme
                        // forms the object URI.
                        var recordFileSource = new { uri = "gs://" + googleCloudFile };
                        var audioToTranscript = new
                        {
                            config = recognitionFeatures,
                            files = new[] { recordFileSource },
                            recognition_output_config = new {
                                // the result is returned inline in the operation response
                                inline_response_config = new {}
                            }
                        };

                        // System.Text.Json with default options writes anonymous property names
                        // exactly as spelled, so the mix of snake_case and camelCase names above
                        // reaches the service unchanged.
                        request.Content = new StringContent(
                          JsonSerializer.Serialize(audioToTranscript),
                          Encoding.UTF8, 
                          "application/json"
                        );
                        using (var response = await httpClient.SendAsync(request).ConfigureAwait(false)) {
                            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            if (!response.IsSuccessStatusCode) {
                                Log("SPEECH returned response: " + json);
                                string status = ParseError(response, json);
                                SetFailure(status);
                                Log("SPEECH start " + googleCloudFile + ": " + status);
                                return null;
                            }

                            // A body that parses to null, or that has no name, yields a null id,
                            // which TranscribeAsync treats like any other failed start.
                            var trans = Responses.ResponseParser.FromJson<LongRunningOperationResponse>(json);

                            // name looks as "projects/PROJECT_ID/locations/LOCATION_ID/operations/OPERATION_ID"
                            var id = trans?.Name;
                            Log("SPEECH start " + googleCloudFile + ": " + id);
                            return id;
                        }
                    }
                }
            }
            catch (Exception x) {
                Log("SPEECH start " + googleCloudFile + ":");
                Log(x.ToString());
                SetFailure(x.Message);
                return null;
            }
        }

        /// <summary>
        /// The first value means "stop polling": it is false only when the operation is unfinished
        /// or its body parses to null. Missing tokens, error responses, exceptions and finished
        /// jobs all return true, with the text present only on success.
        /// </summary>
        public async Task<(bool,string)> GetTranscriptionResult(string id, string language) {
            var accessToken = await AccessToken;
            if (accessToken == null) {
                Log("SPEECH result GoogleBucket is needed for transcription");
                return (true, null);
            }

            try {
                using (var httpClient = HttpClientFactory.CreateClient()) {
                    // note: HTTP/2.0 is requested, but it's not guaranteed to be used
                    using (var request = new HttpRequestMessage(HttpMethod.Get, ResultUrl(id, language)) { 
                        Version = System.Net.HttpVersion.Version20
                    }) {
                        request.Headers.TryAddWithoutValidation(
                          "Authorization", "Bearer " + accessToken
                        );

                        string resultText = null;
                        using var response = await httpClient.SendAsync(request).ConfigureAwait(false);
                        string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!response.IsSuccessStatusCode) {
                            Log("SPEECH returned error response: " + json);
                            string status = ParseError(response, json);
                            Log("SPEECH " + id + ": " + status);
                            SetFailure(status);
                            return (true, null);
                        }

                        var operation = Responses.ResponseParser.FromJson<TranscriptionOperationProgress>(json);
                        // A body without "done" deserializes it as false, so that case also leads
                        // to another poll.
                        if (operation == null || !operation.IsDone)
                            return (false, null);

                        var batchResponse = operation.Response;
                        if (batchResponse == null) {
                            var error = "SPEECH result " + id + ": can't deserialize transcription response. It's null";
                            Log(error);
                            SetFailure(error);
                            return (true, null);
                        }

                        // Only one file is submitted, so the first results entry holds its
                        // transcript. An empty dictionary makes First throw, which the catch turns
                        // into (true, null); a null inline result gives null text.
                        resultText = batchResponse.Results?.First().Value?.Result?.Transcript?.Result;
                        SetSuccess();
                        return (true, resultText);
                    }
                }
            }
            catch (Exception x) {
                Log("SPEECH exception " + id + ":");
                Log(x.ToString());
                SetFailure(x.Message);
                return (true, null);
            }
        }

        /// <summary>
        /// External configuration is changed
        /// </summary>
        private void PhoneSystem_Updated(object sender, SOLLAVEX.Configuration.NotificationEventArgs e)
        {
            // Only parameter entities with one of the three summary names trigger a reload; the
            // names are matched exactly as the constants are spelled.
            if (e.EntityName != "PARAMETER" || e.ConfObject is not SOLLAVEX.Configuration.Parameter par)
                return;
            switch (par.Name) {
              case ParamExtraModel:
              case ParamExtraLocation:
              case ParamExtraSummary:
                  InitAnalyzer();
                  break;
            }
        }

        /// <summary>
        /// Read and cache parameters. Parameters are case-insensetive in PbxSrv
        /// </summary>
        private void InitAnalyzer()
        {
            // Each Interlocked.Exchange swaps in a complete new string, so a concurrent Summarize
            // reads either the old value or the new one. An unset parameter falls back to the
            // default model, the default location, or an empty prompt.
            Interlocked.Exchange(
                ref VertexModel, 
                PhoneSystem.GetParameterValue(ParamExtraModel) ?? DefaultModel
            );
            Interlocked.Exchange(
                ref VertexLocation,
                PhoneSystem.GetParameterValue(ParamExtraLocation) ?? DefaultLocation
            );
            Interlocked.Exchange(
                ref VertexSummary,
                PhoneSystem.GetParameterValue(ParamExtraSummary) ?? ""
            );
        }

        /// <summary>
        /// Returns a Summary holding either the generated text or an error string, never both. A
        /// missing token gives (null, null); an error response gives the parsed status; an
        /// exception gives its message or its full text.
        /// </summary>
        public async Task<Summary> Summarize(string text, string outputLanguage) {
            var accessToken = await AccessToken;
            if (accessToken == null) {
                Log("SPEECH Summarize: can't get access token");
                return new Summary(null, null);
            }

            try {
                using (var httpClient = HttpClientFactory.CreateClient()) {
                    string releaseurl = GetVertexAiUrl(VertexLocation, VertexModel);
                    using (var request = new HttpRequestMessage(HttpMethod.Post, releaseurl) { 
                        Version = System.Net.HttpVersion.Version20
                    }) {
                        request.Headers.TryAddWithoutValidation(
                          "Authorization", "Bearer " + accessToken
                        );

                        // The instruction, the optional language sentence and the transcript are
                        // joined with no separator. Example: prompt "Summarize." with language
                        // "French" → "Summarize. Use French language for your response." followed
                        // directly by the transcript.
                        var prompt = VertexSummary;
                        if (outputLanguage != null)
                            prompt += $" Use {outputLanguage} language for your response.";
                        // Temperature 0 with topK 1 always takes the most likely token, and the
                        // output is capped at 100 tokens.
                        var payload = new {
                            contents = new {
                                role = "USER",
                                parts = new {
                                    text = prompt + text
                                },
                            },
                            generationConfig = new {
                              temperature = 0.0,
                              maxOutputTokens = 100,
                              topP = 0.5,
                              topK = 1
                            }
                        };

                        request.Content = new StringContent(
                          JsonSerializer.Serialize(payload),
                          Encoding.UTF8, 
                          "application/json"
                        );

                        string summary;
                        string err;
                        using (var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false)) {
                            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            if (!response.IsSuccessStatusCode) {
                                Log("SPEECH Summarize returned error response: " + json);
                                err = ParseError(response, json);
                                return new Summary(null, err);
                            }

                            var trans = Responses.ResponseParser.FromJson<GenerateContentResponse>(json);
                            // Only the first part of the first candidate is used; an empty
                            // candidates or parts array throws, and the last catch returns the
                            // exception text as the error.
                            summary = trans?.Candidates?[0].Content?.Parts?[0].Text;
                        }
                        return new Summary(summary, null);
                    }
                }
            }
            catch (HttpRequestException hre) {
                return new Summary(null, hre.Message);
            }
            catch (Exception x) {
                return new Summary(null, x.ToString());
            }
        }

        private string GetVertexAiUrl(string location, string model) {
            // us-central1-aiplatform.googleapis.com
            // europe-north1-aiplatform.googleapis.com
            var endpoint = location + "-aiplatform.googleapis.com";

            var contentResource = $"projects/{ProjectId}/" +
                $"locations/{location}/" +
                $"publishers/google/models/{model}";
            // https://cloud.google.com/vertex-ai/generative-ai/docs/model-reference/inference#request_body
            // region must be used in both
            return $"https://{endpoint}/v1/{contentResource}:generateContent";
        }

        /// <summary>
        /// Posts the text to the global sentiment endpoint and returns the document score mapped
        /// onto 1–5, or an error string. A missing token or a body that parses to null returns
        /// (null, null).
        /// </summary>
        public async Task<Sentiment> Analyze(string text) {

            var accessToken = await AccessToken;
            if (accessToken == null) {
                Log("SPEECH Analyze: can't get access token");
                return new Sentiment(null, null);
            }

            // no region, iss global
            // https://cloud.google.com/natural-language/docs/reference/rest/v2/documents/analyzeSentiment#authorization-scopes
            var googleCloudNaturalLanguageEndpoint = "https://language.googleapis.com/v2/documents:analyzeSentiment";
            try {
                using (var httpClient = HttpClientFactory.CreateClient()) {
                    // note: HTTP/2.0 is requested, but it's not guaranteed to be used
                    using (var request = new HttpRequestMessage(HttpMethod.Post, googleCloudNaturalLanguageEndpoint) { 
                        Version = System.Net.HttpVersion.Version20
                    }) {
                        request.Headers.TryAddWithoutValidation(
                          "Authorization", "Bearer " + accessToken
                        );

                        // https://cloud.google.com/natural-language/docs/reference/rest/v2/Document

                        var payload = new {
                            encodingType = "UTF8",
                            document = new {
                                type = "PLAIN_TEXT",
                                content = text
                            }
                        };

                        request.Content = new StringContent(
                          JsonSerializer.Serialize(payload),
                          Encoding.UTF8,
                          "application/json"
                        );

                        using (var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false)) {
                            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            if (!response.IsSuccessStatusCode) {
                                Log("SPEECH Analyze returned error response: " + json);
                                string status = ParseError(response, json);
                                return new Sentiment(null, status);
                            }

                            // A document without documentSentiment gets a default Sentiment
                            // object, so a result is still returned; its score goes through the
                            // same mapping.
                            var trans = Responses.ResponseParser.FromJson<Responses.Sentiments.AnalyzeSentimentResponse>(json);
                            if (trans != null) {
                                var sentiment = trans.DocumentSentiment;
                                if (sentiment == null) {
                                    sentiment = new Responses.Sentiments.Sentiment();
                                    Log("SPEECH can't deserialize analysed sentiment, use default values");
                                }
                                else {
                                    Log($"SPEECH Analyze Score={sentiment.Score} Magnitude={sentiment.Magnitude}");
                                }
                                return new Sentiment(ScoreToScale(sentiment.Score), null);
                            }
                        }
                    }
                }
            }
            catch (HttpRequestException hre) {
                return new Sentiment(null, hre.Message);
            }
            catch (Exception x) {
                return new Sentiment(null, x.ToString());
            }
            return new Sentiment(null, null);
        }

        /// <summary>
        /// Splits the score into five bands at −0.6, −0.2, 0.2 and 0.6, with each upper bound
        /// inclusive; for example, −0.7 → 1 and 0.35 → 4. A null score stays null.
        /// </summary>
        private static int? ScoreToScale(float? score) {
            if (score == null)
                return null;
            if (score <= -0.6)
                return 1;
            if (score <= -0.2)
                return 2;
            if (score <= 0.2f)
                return 3;
            if (score <= 0.6f)
                return 4;
            return 5;
        }
    }
}
