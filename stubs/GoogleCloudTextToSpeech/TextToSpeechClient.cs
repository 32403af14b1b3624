/*
 * Stand-in for the Cloud Text-to-Speech client (Google.Cloud.TextToSpeech.V1): the builder, the
 * synthesis call and the messages the callers fill and read. The speech service can't be had here: a
 * request to it fails as an unavailable service would (RpcException, StatusCode.Unavailable).
 */
using Google.Protobuf;
using Grpc.Core;

namespace Google.Cloud.TextToSpeech.V1;

public sealed class TextToSpeechClientBuilder
{
    public ChannelCredentials ChannelCredentials { get; set; }

    public string Endpoint { get; set; }

    public TextToSpeechClient Build() => new TextToSpeechClient(Endpoint ?? TextToSpeechClient.DefaultEndpoint);
}

public class TextToSpeechClient
{
    public static string DefaultEndpoint { get; } = "texttospeech.googleapis.com:443";

    private readonly string _endpoint;

    internal TextToSpeechClient(string endpoint) => _endpoint = endpoint;

    public virtual Task<SynthesizeSpeechResponse> SynthesizeSpeechAsync(SynthesizeSpeechRequest request) =>
        Task.FromException<SynthesizeSpeechResponse>(
            new RpcException(new Status(StatusCode.Unavailable, $"text-to-speech service at {_endpoint} can't be reached")));
}

public enum AudioEncoding { Unspecified = 0, Linear16 = 1, Mp3 = 2, OggOpus = 3, Mulaw = 5, Alaw = 6 }

public sealed class SynthesisInput
{
    public string Text { get; set; }
    public string Ssml { get; set; }
}

public sealed class VoiceSelectionParams
{
    public string Name { get; set; } = "";
    public string LanguageCode { get; set; } = "";
}

public sealed class AudioConfig
{
    public AudioEncoding AudioEncoding { get; set; }
    public int SampleRateHertz { get; set; }
}

public sealed class SynthesizeSpeechRequest
{
    public SynthesisInput Input { get; set; }
    public VoiceSelectionParams Voice { get; set; }
    public AudioConfig AudioConfig { get; set; }
}

public sealed class SynthesizeSpeechResponse
{
    public ByteString AudioContent { get; set; } = ByteString.Empty;
}
