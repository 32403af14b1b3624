/*
 * Stand-in for the Amazon Polly client (Amazon.Polly, AWSSDK.Polly): the client made from an access
 * key, secret and region, the speech synthesis call and the request, response and constant classes the
 * callers use. The Polly service can't be had here: a request fails as an unreachable service would
 * (AmazonServiceException, 503); no audio is made.
 */
using System.Net;
using Amazon.Polly.Model;
using Amazon.Runtime;

namespace Amazon.Polly
{
    public class AmazonPollyClient
    {
        private readonly RegionEndpoint _region;

        public AmazonPollyClient(string awsAccessKeyId, string awsSecretAccessKey, RegionEndpoint region)
        {
            _region = region;
        }

        public virtual Task<SynthesizeSpeechResponse> SynthesizeSpeechAsync(SynthesizeSpeechRequest request, CancellationToken cancellationToken = default) =>
            Task.FromException<SynthesizeSpeechResponse>(new AmazonServiceException(
                $"speech service in {_region.SystemName} can't be reached", ErrorType.Receiver, "ServiceUnavailable", null, HttpStatusCode.ServiceUnavailable));
    }

    public class Engine : ConstantClass
    {
        public static readonly Engine Neural = new("neural");
        public static readonly Engine Standard = new("standard");
        public Engine(string value) : base(value) { }
    }

    public class OutputFormat : ConstantClass
    {
        public static readonly OutputFormat Pcm = new("pcm");
        public OutputFormat(string value) : base(value) { }
    }

    public class TextType : ConstantClass
    {
        public static readonly TextType Ssml = new("ssml");
        public static readonly TextType Text = new("text");
        public TextType(string value) : base(value) { }
    }

    public class VoiceId : ConstantClass
    {
        public VoiceId(string value) : base(value) { }
    }
}

namespace Amazon.Polly.Model
{
    public class SynthesizeSpeechRequest
    {
        public Engine Engine { get; set; }
        public List<string> LexiconNames { get; set; }
        public OutputFormat OutputFormat { get; set; }
        public string SampleRate { get; set; }
        public string Text { get; set; }
        public TextType TextType { get; set; }
        public VoiceId VoiceId { get; set; }
    }

    public class SynthesizeSpeechResponse
    {
        public Stream AudioStream { get; set; }
    }
}
