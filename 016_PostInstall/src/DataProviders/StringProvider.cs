/*
 * Prompts for one line of text or a password, or replays a given default answer, then validates
 * the value and passes it to the caller's result handler. A null read becomes the standard Back
 * result. A failing validation returns its Repeat and leaves the suggested value unchanged. Only
 * accepted input becomes the suggestion for the next prompt.
 */
using GenericUtilsNet;
using System;

namespace PostInstall.DataProviders
{
    internal sealed class StringProvider
    {
        public StringProvider(string greetings, string message, bool isPassword, IConsoleWrapper console, IConsoleEditMode consoleEditMode)
        {
            this.message = message;
            this.isPassword = isPassword;
            this.console = console;
            this.consoleEditMode = consoleEditMode;
            this.Greetings = greetings;
        }

        public string Greetings { get; set; }

        public string? SuggestedValue { get; set; }

        public object RequestData(string? defaultValue, Func<string, object> resultHandler, Func<string, Repeat>? validationHandler = null)
        {
            this.PrintTitle();

            string? result;
            // A default value is shown instead of read; for passwords only a placeholder line is
            // written, so the value never reaches the console.
            if (defaultValue != null)
            {
                if (!this.isPassword)
                {
                    this.console.WriteLine(defaultValue);
                }
                else
                {
                    this.console.WriteLine("Password removed");
                }

                result = defaultValue;
            }
            else
            {
                // Quick edit mode is switched on only for the read. It is switched back off in
                // finally only if this call changed it, so an existing setting is kept even when
                // reading throws.
                var quickEditModeChanged = this.consoleEditMode.SwitchOnQuickEditConsoleMode();
                try
                {
                    if (this.isPassword)
                    {
                        result = this.console.ReadPassword(this.SuggestedValue ?? string.Empty);
                    }
                    else
                    {
                        result = this.console.ReadLineWithEsc(this.SuggestedValue ?? string.Empty);

                        // Plain text is trimmed, but passwords are kept exactly as typed.
                        result = result?.Trim();
                    }
                }
                finally
                {
                    if (quickEditModeChanged)
                    {
                        this.consoleEditMode.SwitchOffQuickEditConsoleMode();
                    }
                }
            }

            if (result == null)
            {
                return StdRequestResults.Back;
            }

            if (validationHandler != null)
            {
                var validationResult = validationHandler(result);
                if (validationResult != null)
                {
                    return validationResult;
                }
            }

            this.SuggestedValue = result;

            return resultHandler(result);
        }

        public void PrintTitle()
        {
            if (!string.IsNullOrEmpty(this.Greetings))
            {
                this.console.WriteLine(this.Greetings);
            }

            // Written with a trailing space and no line break, so the user's input starts on the
            // same line as the message.
            if (this.message != null)
            {
                this.console.Write($"{this.message} ");
            }
        }

        private readonly string message;

        private readonly bool isPassword;

        private readonly IConsoleWrapper console;

        private readonly IConsoleEditMode consoleEditMode;
    }
}
