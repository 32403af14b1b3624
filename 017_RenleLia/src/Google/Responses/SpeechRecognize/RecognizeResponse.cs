/*
 * Models the direct recognize response. Transcription joins the first alternative of each result,
 * each followed by a space, and skips results with no alternatives.
 */
namespace RenleLia.Google.Responses.SpeechRecognize
{
    using System.Linq;
    using System.Text;
    using System.Text.Json;
    using System.Text.Json.Serialization;

    // https://cloud.google.com/speech-to-text/v2/docs/reference/rest/v2/RecognizeResponse
    public class RecognizeResponse
    {
        [JsonPropertyName("results")]
        public SpeechRecognitionResult[] Results { get; set; }

        /// <summary>
        /// Null results give an empty string. Example: "hello" and "world" → "hello world " with a
        /// trailing space.
        /// </summary>
        internal string Transcription {
            get {
                if (Results == null)
                    return string.Empty;

                StringBuilder res = new StringBuilder();
                foreach (var r in Results) {
                    if (r.Alternatives == null || r.Alternatives.Length == 0)
                        continue;
                    res.Append(r.Alternatives[0].Transcript);
                    res.Append(' ');
                }
                return res.ToString();
            }
        }
    }
}
