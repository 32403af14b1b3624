/*
 * Synthesizes speech with Google Cloud Text-to-Speech, authenticating the client once from the
 * service account JSON in the settings. Each request derives the language code from the voice
 * name, sends either text or SSML, and writes the returned 16-bit linear audio at 8000 Hz straight
 * to the target file.
 */
using Google.Apis.Auth.OAuth2;
using Google.Cloud.TextToSpeech.V1;
using Grpc.Auth;
using static CallFlow.CFD.TextToSpeechAudioPrompt;

namespace CallFlow.CFD;

public class GoogleCloudTextToSpeechEngine : AbsTextToSpeechEngine {
    private readonly TextToSpeechClient googleCloudClient;

    public GoogleCloudTextToSpeechEngine(GoogleCloudSettings settings) { 
        //Authenticate with Google Cloud
        var googleCredential = GoogleCredential.FromJson(settings.JSON);

        var builder = new TextToSpeechClientBuilder() {
            ChannelCredentials = googleCredential.ToChannelCredentials(),
            Endpoint = TextToSpeechClient.DefaultEndpoint
        };

        googleCloudClient = builder.Build();
    }

    public override async Task ConvertTextToSpeech(string fileName, string voiceName, TextToSpeechVoiceTypes voiceType, TextToSpeechFormats format, string text) {
        string[] split = voiceName.Split('-');
        // The first two dash-separated parts form the language code, so "en-US-Wavenet-D" gives
        // "en-US"; a name without a dash yields an empty code.
        string languageCode = (split.Length >= 2) ? split[0] + "-" + split[1] : string.Empty;

        SynthesisInput input = format switch { 
            TextToSpeechFormats.ssml => new SynthesisInput {
                Ssml = text
            },
            _ => new SynthesisInput {
                Text = text
            }
        };

        // Build the voice request.
        VoiceSelectionParams voice = new() {
            Name = voiceName,
            LanguageCode = languageCode
        };

        // Specify the type of audio file.
        AudioConfig audioConfig = new() {
            AudioEncoding = AudioEncoding.Linear16,
            SampleRateHertz = 8000
        };

        var response = await googleCloudClient.SynthesizeSpeechAsync(new SynthesizeSpeechRequest {
            Input = input,
            Voice = voice,
            AudioConfig = audioConfig
        });

        // Write the response to the output file.
        using Stream output = File.Create(fileName);

        var Buffer = response.AudioContent.ToByteArray();
        await output.WriteAsync(Buffer);
    }
}
