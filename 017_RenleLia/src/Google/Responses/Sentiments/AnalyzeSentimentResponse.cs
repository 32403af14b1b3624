/*
 * The sentiment answer of the language service: the document's score (-1 to 1) and magnitude.
 */
#pragma warning disable CS8618

namespace RenleLia.Google.Responses.Sentiments
{
    using System.Text.Json.Serialization;

    public class AnalyzeSentimentResponse
    {
        [JsonPropertyName("documentSentiment")]
        public Sentiment DocumentSentiment { get; set; }
    }

    public class Sentiment
    {
        [JsonPropertyName("score")]
        public float? Score { get; set; }

        [JsonPropertyName("magnitude")]
        public float? Magnitude { get; set; }
    }
}
