/*
 * One recognition result of a recognize or batch response: its alternatives, best first.
 */
#pragma warning disable CS8618

namespace RenleLia.Google.Responses.SpeechRecognize
{
    using System.Text.Json.Serialization;

    // https://cloud.google.com/speech-to-text/v2/docs/reference/rest/v2/RecognizeResponse#SpeechRecognitionResult
    public class SpeechRecognitionResult
    {
        [JsonPropertyName("alternatives")]
        public SpeechRecognitionAlternative[] Alternatives { get; set; }
    }

    public class SpeechRecognitionAlternative
    {
        [JsonPropertyName("transcript")]
        public string Transcript { get; set; }
    }
}
