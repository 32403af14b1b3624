/*
 * Models the polled batch operation: a done flag and, once it is finished, a response whose
 * results are keyed by file. Each file entry holds an inline transcript, and that transcript's
 * Result joins the first alternative of every recognition result, one per line. Speech reads only
 * the first file entry.
 */
#pragma warning disable CS8618

namespace RenleLia.Google.Responses.SpeechRecognize
{
    using System.Collections.Generic;
    using System.Text;
    using System.Text.Json.Serialization;

    public class TranscriptionOperationProgress
    {
        /// <summary>
        /// A body without "done" leaves this false, which the caller treats as still running.
        /// </summary>
        [JsonPropertyName("done")]
        public bool IsDone { get; set; }

        [JsonPropertyName("response")]
        public BatchRecognizeResponse Response { get; set; }
    }

    // https://cloud.google.com/speech-to-text/v2/docs/reference/rest/v2/BatchRecognizeResponse
    public class BatchRecognizeResponse
    {
        [JsonPropertyName("results")]
        public Dictionary<string, BatchRecognizeFileResult> Results { get; set; }

        // "...and the amount of speech recognition minutes used"
        [JsonPropertyName("totalBilledDuration")]
        public string TotalBilledDuration { get; set; }
    }

    public class BatchRecognizeFileResult
    {
        [JsonPropertyName("inlineResult")]
        public InlineResult Result { get; set; }
    }

    public class InlineResult
    {
        [JsonPropertyName("transcript")]
        public BatchRecognizeResults Transcript { get; set; }
    }

    // https://cloud.google.com/speech-to-text/v2/docs/reference/rest/v2/BatchRecognizeResults
    public class BatchRecognizeResults
    {
        [JsonPropertyName("results")]
        public SpeechRecognitionResult[] Results { get; set; }

        /// <summary>
        /// Results with no alternatives are skipped, and null results give an empty string.
        /// Example: results "hello" and "world" → "hello", newline, "world", newline, including the
        /// trailing newline.
        /// </summary>
        public string Result {
            get {
                if (Results == null)
                    return string.Empty;

                StringBuilder res = new StringBuilder();
                foreach (var r in Results) {
                    if (r.Alternatives == null || r.Alternatives.Length == 0)
                        continue;
                    res.AppendLine(r.Alternatives[0].Transcript);
                }
                return res.ToString();
            }
        }
    }
}
