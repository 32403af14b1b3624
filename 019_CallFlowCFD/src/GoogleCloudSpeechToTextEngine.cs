/*
 * Implements the speech engine against Google Cloud Speech-to-Text for 8 kHz 16-bit linear PCM
 * audio. Live recognition opens a bidirectional gRPC stream: settings go first, caller audio
 * follows in chunks, and a background task reads the responses and passes each one's text to the
 * callback. The stream and that task travel together in a GoogleCloudSpeechRecognitionTask, which
 * the later calls unpack. One-pass transcription sends a whole buffer in a single request and
 * joins the text that comes back.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text;
using System.Net.Mail;
using System.Net.Http;

using Google.Api.Gax.Grpc;
using Google.Cloud.Speech.V1;
using Google.Protobuf;
using Grpc.Auth;


namespace CallFlow.CFD
{
    //PURPOSE               :   GOOGLE SPEECH TO TEXT ENGINE
    public class GoogleCloudSpeechToTextEngine : AbsSpeechToTextEngine
    {
        //PURPOSE               :   SPEECH TO TEXT CLIENT
        private readonly SpeechClient speechClient;


        public GoogleCloudSpeechToTextEngine(GoogleCloudSettings settings)
        {
            // Credentials come from the service account JSON in the settings; the one client built
            // here serves every recognition this engine runs.
            Grpc.Core.ChannelCredentials channelCredentials = Google.Apis.Auth.OAuth2.GoogleCredential.FromJson(settings.JSON).ToChannelCredentials();
            var builder = new SpeechClientBuilder
            {
                ChannelCredentials = channelCredentials,
                Endpoint = SpeechClient.DefaultEndpoint,
            };
            speechClient = builder.Build();
        }


        //PURPOSE               :   START RECOGNITION
        public override async Task<AbsSpeechRecognitionTask> StartRecognition(string languageCode, List<string> dictionary, List<string> hints, RecognitionCallback recognitionCallback)
        {
            //-- Configure a speech context to hint phrases at high priority
            var speechContext = new SpeechContext();
            // Hint phrases go into a speech context that biases recognition towards them; hints
            // must not be null.
            speechContext.Phrases.AddRange(hints);

            //-- CONFIG
            var config = new RecognitionConfig
            {
                Encoding = RecognitionConfig.Types.AudioEncoding.Linear16,   // 16-bit PCM
                SampleRateHertz = 8000,                                      // Standard phone line sample rate
                LanguageCode = languageCode,
                MaxAlternatives = 1
            };
            // The settings must be the first message on the stream, ahead of any audio, so they
            // are written before the task is handed back.
            config.SpeechContexts.Add(speechContext);

            //-- STREAMING RECOGNITION
            var streamingCall = speechClient.StreamingRecognize();

            //-- SEND THE RECOGNITION CONFIG
            await streamingCall.WriteAsync(new StreamingRecognizeRequest
            {
                StreamingConfig = new StreamingRecognitionConfig
                {
                    Config = config,
                    InterimResults = true
                }
            });

            //-- PROCESS RESPONSE
            Task responseProcessorTask = Task.Run(async () =>
            {
                var responseStream = streamingCall.GetResponseStream();

                // The loop ends when the server closes its response stream, which follows
                // EndRecognition completing the writes.
                while (await responseStream.MoveNextAsync())
                {
                    bool isFinalRecognition = false;

                    // Text and the final flag start fresh for each response, so every callback
                    // carries only that response's results.
                    StringBuilder currentRecognition = new StringBuilder();

                    foreach (var result in responseStream.Current.Results)
                    {
                        if (result.Alternatives.Count > 0)
                        {
                            currentRecognition.Append(result.Alternatives[0].Transcript);
                            currentRecognition.Append(' ');
                        }

                        // One final result is enough to report the whole response as final. For
                        // results "hello" (final) and "world" (interim), the callback gets "hello
                        // world" and true.
                        if (result.IsFinal)
                        {
                            isFinalRecognition = true;
                        }
                    }

                    recognitionCallback(currentRecognition.ToString().Trim(), isFinalRecognition);
                }
            });

            return new GoogleCloudSpeechRecognitionTask(streamingCall, responseProcessorTask);
        }


        //PURPOSE               :   TRANSCRIBE AUDIO 
        public override async Task<string> TranscribeAudio(string languageCode, List<string> hints, byte[] bytes)
        {
            //-- CONFIGURE A SPEECH CONTEXT TO HINT HIGH PRIORITY PHRASES
            var speechContext = new SpeechContext();
            speechContext.Phrases.AddRange(hints);

            //-- CONFIG
            var config = new RecognitionConfig
            {
                Encoding = RecognitionConfig.Types.AudioEncoding.Linear16,   // 16-bit PCM
                SampleRateHertz = 8000,                                      // Standard phone line sample rate (8 kHz)
                LanguageCode = languageCode,
                MaxAlternatives = 1
            };
            config.SpeechContexts.Add(speechContext);

            //-- REQUEST
            var response = await speechClient.RecognizeAsync(new RecognizeRequest
            {
                Config = config,
                Audio = new RecognitionAudio
                {
                    Content = ByteString.CopyFrom(bytes, 0, bytes.Length)
                }
            });

            //-- RESPONSE
            StringBuilder currentRecognition = new StringBuilder();

            // The top alternative of each result is joined with spaces and trimmed, so no results
            // give an empty string.
            foreach (var result in response.Results)
            {
                if (result.Alternatives.Count > 0)
                {
                    currentRecognition.Append(result.Alternatives[0].Transcript);
                    currentRecognition.Append(' ');
                }
            }

            return currentRecognition.ToString().Trim();
        }

        //PURPOSE               :   PROCESS AUDIO 
        public override async Task ProcessAudioStreamBytes(AbsSpeechRecognitionTask speechRecognitionTask, byte[] bytes, int count)
        {
            // Only the first count bytes are sent; at 8000 two-byte samples per second, 320 bytes
            // are 20 ms of audio. A task of any other type is ignored.
            if (speechRecognitionTask is GoogleCloudSpeechRecognitionTask speech)
            {
                await speech.StreamingCall.WriteAsync(new StreamingRecognizeRequest
                {
                    AudioContent = ByteString.CopyFrom(bytes, 0, count)
                });
            }
        }

        //PURPOSE               :   END RECOGNITION
        public override async Task EndRecognition(AbsSpeechRecognitionTask speechRecognitionTask)
        {
            if(speechRecognitionTask is GoogleCloudSpeechRecognitionTask speech)
            {
                // Completing the writes first lets the server close the response stream. Awaiting
                // the background task afterwards means every final result has reached the callback
                // before this returns.
                await speech.StreamingCall.WriteCompleteAsync();
                await speech.ResponseProcessorTask;
            }
        }
    }
}
