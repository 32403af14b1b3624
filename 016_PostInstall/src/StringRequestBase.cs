/*
 * Base for requests that read one line of text. The answer comes from one of three places: the
 * supplied default (echoed, not read), an empty string when input cannot be typed, or the console.
 * Empty answers are checked against CanBeEmpty, and the accepted text is passed to the subclass's
 * ProcessResult. The last accepted value is kept in _oldValue and offered as prefilled text on the
 * next console read.
 */
using System;

namespace PostInstall;


[Obsolete]
internal abstract class StringRequestBase : RequestBase
{
    private readonly string message;
    private readonly string shortRequest;
    private readonly IConsoleEditMode consoleEditMode;
    /// <summary>
    /// Last accepted answer, prefilled into the next console read so going back and forth keeps
    /// what was typed.
    /// </summary>
    protected string _oldValue;

    protected StringRequestBase(string message, string shortRequest, string requestCode, IConsoleEditMode consoleEditMode) : base(requestCode)
    {
        this.message = message;
        this.shortRequest = shortRequest;
        this.consoleEditMode = consoleEditMode;
    }

    public bool Password { get; private set; }

    protected virtual bool CanBeEmpty(SetupSettings settings)
    {
        return false;
    }

    protected abstract object ProcessResult(IConsoleWrapper console, SetupSettings settings, string value);

    public override object RequestData(IConsoleWrapper console, SetupSettings settings, string defaultValue)
    {
        var localMessage = message;
        if (!string.IsNullOrEmpty(localMessage))
        {
            console.WriteLine(localMessage);
        }

        string result;
        if (shortRequest != null)
        {
            console.Write(shortRequest + " ");
        }

        if (defaultValue != null)
        {
            // A password default is never echoed; only a placeholder line is printed.
            if (!Password)
            {
                console.WriteLine(defaultValue);
            }
            else
            {
                console.WriteLine("Password removed");
            }
                
            result = defaultValue;
        }
        else if (!IsManualInputAllowed || settings.IsAutoInstallation)
        {
            // With no interactive input, an empty answer is only allowed when the subclass permits
            // it; otherwise the request reports an undefined answer for this code.
            if (!CanBeEmpty(settings))
            {
                return Repeat.UndefinedAnswer(RequestCode);
            }

            result = string.Empty;
        }
        else
        {
            // Quick edit mode is on only during the read, and the finally switches it off only if
            // this call turned it on.
            var removeEventHandler = consoleEditMode.SwitchOnQuickEditConsoleMode();
            try
            {
                result = Password
                    ? console.ReadPassword(_oldValue)
                    : console.ReadLineWithEsc(_oldValue)?.Trim();
            }
            finally
            {
                if (removeEventHandler)
                {
                    consoleEditMode.SwitchOffQuickEditConsoleMode();
                }
            }
        }

        // A null result means no answer was given and is turned into a step back.
        if (result == null)
        {
            return StdRequestResults.Back;
        }

        // Whitespace-only input counts as empty, so "   " is rejected just like "".
        if (string.IsNullOrWhiteSpace(result) && !CanBeEmpty(settings))
        {
            return new Repeat("VALUE_CANNOT_BE_EMPTY_WITH_FIELD_CODE", new { FieldCode = RequestCode });
        }

        _oldValue = result;

        return ProcessResult(console, settings, result);
    }
}
