/*
 * Synthesizes speech with Amazon Polly, using the credentials, region and lexicon names from the
 * supplied settings. Each request asks for raw PCM at 8000 Hz and hands the returned stream to
 * WavFileCreator, which writes the audio file that the cache manager later returns.
 */
using Amazon;
using Amazon.Polly;
using Amazon.Polly.Model;
using static CallFlow.CFD.TextToSpeechAudioPrompt;

namespace CallFlow.CFD;

public class AmazonPollyTextToSpeechEngine : AbsTextToSpeechEngine {
    private readonly AmazonPollyClient amazonPollyClient;
    private readonly List<string> lexicons;

    /// <summary>
    /// An unrecognized or empty region string falls back to us-east-1 instead of failing.
    /// </summary>
    private RegionEndpoint GetRegionEndpoint(string region) {
        return region switch {
            "af-south-1" => RegionEndpoint.AFSouth1,
            "ap-east-1" => RegionEndpoint.APEast1,
            "ap-northeast-1" => RegionEndpoint.APNortheast1,
            "ap-northeast-2" => RegionEndpoint.APNortheast2,
            "ap-northeast-3" => RegionEndpoint.APNortheast3,
            "ap-south-1" => RegionEndpoint.APSouth1,
            "ap-southeast-1" => RegionEndpoint.APSoutheast1,
            "ap-southeast-2" => RegionEndpoint.APSoutheast2,
            "ca-central-1" => RegionEndpoint.CACentral1,
            "cn-north-1" => RegionEndpoint.CNNorth1,
            "cn-northwest-1" => RegionEndpoint.CNNorthWest1,
            "eu-central-1" => RegionEndpoint.EUCentral1,
            "eu-north-1" => RegionEndpoint.EUNorth1,
            "eu-west-1" => RegionEndpoint.EUWest1,
            "eu-west-2" => RegionEndpoint.EUWest2,
            "eu-west-3" => RegionEndpoint.EUWest3,
            "eu-south-1" => RegionEndpoint.EUSouth1,
            "me-south-1" => RegionEndpoint.MESouth1,
            "sa-east-1" => RegionEndpoint.SAEast1,
            "us-east-1" => RegionEndpoint.USEast1,
            "us-east-2" => RegionEndpoint.USEast2,
            "us-gov-east-1" => RegionEndpoint.USGovCloudEast1,
            "us-gov-west-1" => RegionEndpoint.USGovCloudWest1,
            "us-west-1" => RegionEndpoint.USWest1,
            "us-west-2" => RegionEndpoint.USWest2,
            _ => RegionEndpoint.USEast1,
        };
    }

    public AmazonPollyTextToSpeechEngine(AmazonPollySettings settings) {
        amazonPollyClient = new AmazonPollyClient(settings.ClientId, settings.ClientSecret, GetRegionEndpoint(settings.Region));
        lexicons = settings.Lexicons;
    }

    public override async Task ConvertTextToSpeech(string fileName, string voiceName, TextToSpeechVoiceTypes voiceType, TextToSpeechFormats format, string text) {
        // Only Neural selects the neural engine; every other voice type, Wavenet included, uses
        // the standard engine. The ssml format sends the text as SSML and any other format sends
        // it as plain text. The voice name must be a Polly voice identifier, and the configured
        // lexicons apply to every request.
        var request = new SynthesizeSpeechRequest() {
            LexiconNames = lexicons,
            Engine = voiceType == TextToSpeechVoiceTypes.Neural ? Engine.Neural : Engine.Standard,
            OutputFormat = OutputFormat.Pcm,
            SampleRate = "8000",
            TextType = format == TextToSpeechFormats.ssml ? TextType.Ssml : TextType.Text,
            VoiceId = new VoiceId(voiceName),
            Text = text
        };

        // Service failures surface as exceptions to the caller, and WavFileCreator is then never
        // called.
        SynthesizeSpeechResponse response = await amazonPollyClient.SynthesizeSpeechAsync(request);

        await WavFileCreator.CreateWavFile(response.AudioStream, fileName);
    }
}
