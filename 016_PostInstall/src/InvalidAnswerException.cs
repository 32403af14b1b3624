/*
 * Exception for an answer that failed validation, carrying the request code and a message built
 * from the ERROR_IN_SETUP_CONFIG_XML template, with the code as the first argument and the detail
 * as the second.
 */
namespace PostInstall;

public sealed class InvalidAnswerException : Exception
{
    public string RequestCode { get; }
    public string TranslationKey { get; }
    public object? TranslationParameters { get; }
    public override string Message { get; }

    public InvalidAnswerException(string requestCode, string message)
    {
        RequestCode = requestCode;
        TranslationKey = string.Empty;
        Message = string.Format(Strings.Get("ERROR_IN_SETUP_CONFIG_XML"), RequestCode, message);
    }

    public InvalidAnswerException(string requestCode, string translationKey, object translationParams)
    {
        RequestCode = requestCode;
        TranslationKey = translationKey;
        TranslationParameters = translationParams;
        // A key with no translation falls back to the generic undefined-answer text instead of
        // failing.
        if (!Strings.TryGet(translationKey, translationParams, out string messageTranslation))
        {
            messageTranslation = Strings.Get("UNDEFINED_ANSWER_TO_REQUEST");
        }

        Message = string.Format(Strings.Get("ERROR_IN_SETUP_CONFIG_XML"), RequestCode, messageTranslation);
    }
}
