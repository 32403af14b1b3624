/*
 * Error reply asking for the request to be answered again, with a translation key and optional
 * parameters; UndefinedAnswer passes the code as FieldName.
 */
namespace PostInstall;

internal sealed class Repeat : IErrorReply
{
    public string TranslationKey { get; }

    public object? Parameters { get; }

    public Repeat(string translationKey = "TRY_AGAIN", object? messageParameters = null)
    {
        Parameters = messageParameters;
        TranslationKey = translationKey;
    }

    public static Repeat UndefinedAnswer(string requestCode)
    {
        return new Repeat("UNDEFINED_ANSWER_TO_REQUEST", new { FieldName = requestCode });
    }
}
