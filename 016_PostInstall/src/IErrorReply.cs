/*
 * An error answer: a translation key plus the parameters for its message.
 */
namespace PostInstall;

internal interface IErrorReply
{
    string TranslationKey { get; }
    object Parameters { get; }
}
