/*
 * Immutable records carrying a result or an error, language options, and a chat reply.
 */
namespace RenleLia;

public record Summary(string Text = null, string Error = null);

/// <summary>
/// Value is nullable, so a missing score differs from zero.
/// </summary>
public record Sentiment(int ? Value = null, string Error = null);

public record Language(
    string Code,
    string Name,
    string Region,
    string Model,
    bool Punctuation,
    bool Profanity
);

public record ChatResponse(string Summary = null, int ? Sentiment = null);
