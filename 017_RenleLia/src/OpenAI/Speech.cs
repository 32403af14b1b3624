/*
 * The OpenAI engine: transcription as the Whisper engine does it, over the host's HTTP client
 * "Forge.OpenAI", plus a summary and a sentiment score of the transcript from the chat completion
 * endpoint (model OPENAI_MODEL, default gpt-4o-mini; summary prompt OPENAI_SUMMARY).
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SOLLAVEX.Configuration;

namespace RenleLia.OpenAI;

/// <summary>
/// Transcription, request sending and status reporting come from the Whisper engine; this class
/// adds only the two chat-based analyses.
/// </summary>
public class Speech : Whisper.Speech, ITextAnalyzeService
{
    public const string ChatUrl = "https://api.openai.com/v1/chat/completions";
    public const string ParamChatModel = "OPENAI_MODEL";
    public const string ParamSummary = "OPENAI_SUMMARY";
    public const string DefaultChatModel = "gpt-4o-mini";
    public const string DefaultSummary = "Summarize this call transcript in two sentences.";

    /// <summary>
    /// Each request creates a new client named "Forge.OpenAI", which the base's SendAsync disposes
    /// after the call.
    /// </summary>
    public Speech(IServiceProvider serviceProvider, string key, IPhoneSystem phoneSystem)
        : base(key, () => serviceProvider.GetRequiredService<IHttpClientFactory>().CreateClient("Forge.OpenAI"), phoneSystem)
    {
    }

    public override string Name => "OpenAI";

    /// <summary>The answer of the chat model to an instruction and a text; null on failure.</summary>
    private async Task<string?> Ask(string instruction, string text)
    {
        // The model is OPENAI_MODEL when it is non-empty, else the default; temperature 0 asks for
        // the most repeatable answer.
        var payload = new
        {
            model = PhoneSystem.GetParameterValue(ParamChatModel) is { Length: > 0 } m ? m : DefaultChatModel,
            temperature = 0.0,
            messages = new[] { new { role = "system", content = instruction }, new { role = "user", content = text } }
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, ChatUrl)
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
        };
        // SendAsync adds the bearer key, logs failures and sets the status parameter; null means
        // an error status or a network failure, and then nothing is parsed.
        var body = await SendAsync(request, CancellationToken.None);
        if (body == null)
            return null;
        using var json = JsonDocument.Parse(body);
        // Only the first choice's message content is used.
        return json.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString();
    }

    public async Task<Summary> Summarize(string text, string outputLanguage)
    {
        // Example: with OPENAI_SUMMARY empty and outputLanguage "German", the instruction is the
        // default sentence plus " Use German language for your response."
        var prompt = PhoneSystem.GetParameterValue(ParamSummary) is { Length: > 0 } p ? p : DefaultSummary;
        if (outputLanguage != null)
            prompt += $" Use {outputLanguage} language for your response.";
        var answer = await Ask(prompt, text);
        // A failed request gives a Summary with no text and the reason "Summary failed".
        return answer == null ? new Summary(null, "Summary failed") : new Summary(answer.Trim());
    }

    public async Task<Sentiment> Analyze(string text)
    {
        var answer = await Ask("Rate the sentiment of this call transcript from 1 (very negative) to 5 (very positive). Answer with the number only.", text);
        // Only a whole number from 1 to 5 after trimming counts: "4" gives 4, while "4." or "6"
        // gives a failed Sentiment that carries the raw answer.
        return answer != null && int.TryParse(answer.Trim(), out var value) && value is >= 1 and <= 5
            ? new Sentiment(value)
            : new Sentiment(null, "Sentiment failed: " + answer);
    }
}
