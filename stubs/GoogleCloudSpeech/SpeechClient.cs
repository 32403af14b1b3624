/*
 * Stand-in for the Cloud Speech-to-Text client (Google.Cloud.Speech.V1): the builder, the client's
 * one-shot and streaming recognition, and the request and response messages the callers fill and
 * read. The speech service can't be had here: a request to it fails as an unavailable service would
 * (RpcException, StatusCode.Unavailable); nothing is recognised.
 */
using Google.Protobuf;
using Grpc.Core;

namespace Google.Cloud.Speech.V1;

public sealed class SpeechClientBuilder
{
    public ChannelCredentials ChannelCredentials { get; set; }

    public string Endpoint { get; set; }

    /// <summary>
    /// Only Endpoint reaches the client, and it is used only in the error text. ChannelCredentials
    /// is ignored here, whereas the library's builder uses it for the channel.
    /// </summary>
    public SpeechClient Build() => new SpeechClient(Endpoint ?? SpeechClient.DefaultEndpoint);
}

public class SpeechClient
{
    public static string DefaultEndpoint { get; } = "speech.googleapis.com:443";

    private readonly string _endpoint;

    internal SpeechClient(string endpoint) => _endpoint = endpoint;

    internal RpcException Unavailable() =>
        new RpcException(new Status(StatusCode.Unavailable, $"speech service at {_endpoint} can't be reached"));

    public virtual Task<RecognizeResponse> RecognizeAsync(RecognizeRequest request) =>
        Task.FromException<RecognizeResponse>(Unavailable());

    /// <summary>
    /// The library's StreamingRecognize starts a bidirectional gRPC call. Here none starts, and
    /// every write, the completion and the first MoveNextAsync on the response stream fail with the
    /// Unavailable error.
    /// </summary>
    public virtual StreamingRecognizeStream StreamingRecognize() => new StreamingRecognizeStream(this);

    public class StreamingRecognizeStream
    {
        private readonly SpeechClient _client;

        internal StreamingRecognizeStream(SpeechClient client) => _client = client;

        public virtual Task WriteAsync(StreamingRecognizeRequest message) => Task.FromException(_client.Unavailable());

        public virtual Task WriteCompleteAsync() => Task.FromException(_client.Unavailable());

        public virtual IAsyncEnumerator<StreamingRecognizeResponse> GetResponseStream() => Responses();

        private async IAsyncEnumerator<StreamingRecognizeResponse> Responses()
        {
            await Task.Yield();
            throw _client.Unavailable();
#pragma warning disable CS0162
            yield break;
#pragma warning restore CS0162
        }
    }
}

public sealed class SpeechContext
{
    public List<string> Phrases { get; } = new();
}

public sealed class RecognitionConfig
{
    public static class Types
    {
        public enum AudioEncoding { EncodingUnspecified = 0, Linear16 = 1 }
    }

    public Types.AudioEncoding Encoding { get; set; }
    public int SampleRateHertz { get; set; }
    public string LanguageCode { get; set; } = "";
    public int MaxAlternatives { get; set; }
    public List<SpeechContext> SpeechContexts { get; } = new();
}

public sealed class RecognitionAudio
{
    public ByteString Content { get; set; } = ByteString.Empty;
}

public sealed class RecognizeRequest
{
    public RecognitionConfig Config { get; set; }
    public RecognitionAudio Audio { get; set; }
}

public sealed class StreamingRecognitionConfig
{
    public RecognitionConfig Config { get; set; }
    public bool InterimResults { get; set; }
}

public sealed class StreamingRecognizeRequest
{
    public StreamingRecognitionConfig StreamingConfig { get; set; }
    public ByteString AudioContent { get; set; } = ByteString.Empty;
}

public sealed class SpeechRecognitionAlternative
{
    public string Transcript { get; set; } = "";
}

public sealed class SpeechRecognitionResult
{
    public List<SpeechRecognitionAlternative> Alternatives { get; } = new();
}

public sealed class StreamingRecognitionResult
{
    public List<SpeechRecognitionAlternative> Alternatives { get; } = new();
    public bool IsFinal { get; set; }
}

public sealed class RecognizeResponse
{
    public List<SpeechRecognitionResult> Results { get; } = new();
}

public sealed class StreamingRecognizeResponse
{
    public List<StreamingRecognitionResult> Results { get; } = new();
}
