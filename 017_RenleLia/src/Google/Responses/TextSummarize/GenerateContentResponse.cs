/*
 * The generative model's answer: candidates, each with content parts of text.
 */
#pragma warning disable CS8618

namespace RenleLia.Google.Responses.TextSummarize
{
    using System.Text.Json.Serialization;

    /// <summary>
    /// Filled from the generative model's JSON answer; any array or object the JSON leaves out
    /// stays null (nullable warnings are off), so a reader must check Candidates, Content and Parts
    /// before indexing them.
    /// </summary>
    public class GenerateContentResponse
    {
        [JsonPropertyName("candidates")]
        public Candidate[] Candidates { get; set; }
    }

    public class Candidate
    {
        [JsonPropertyName("content")]
        public Content Content { get; set; }
    }

    public class Content
    {
        [JsonPropertyName("parts")]
        public Part[] Parts { get; set; }
    }

    public class Part
    {
        [JsonPropertyName("text")]
        public string Text { get; set; }
    }
}
