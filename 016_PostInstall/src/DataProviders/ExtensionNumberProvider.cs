/*
 * Asks for an extension number through a wrapped string provider and checks it against the
 * configured length and reserved patterns before the handler sees it. The settings overload
 * derives the length and whether entry is manual. The other overload applies the checks in order
 * and returns the first failing Repeat, or null when the number is accepted.
 */
using System;
using System.Text.RegularExpressions;

namespace PostInstall.DataProviders
{
    internal sealed class ExtensionNumberProvider
    {
        private readonly StringProvider stringProvider;

        public ExtensionNumberProvider(StringProvider stringProvider)
        {
            this.stringProvider = stringProvider;
        }

        public string SuggestedValue
        {
            get => this.stringProvider.SuggestedValue!;
            set => this.stringProvider.SuggestedValue = value;
        }

        public object RequestData(
           SetupSettings settings,
           string? defaultValue,
           Func<string, object> resultHandler)
               => this.stringProvider.RequestData(
                   defaultValue,
                   (string value) => resultHandler(value!),
                   (string value) => ValidateExtensionNumber(settings, value!));

        public static Repeat? ValidateExtensionNumber(SetupSettings settings, string value)
        {
            var extensionLength = settings.SetupConfig.ManagementConsoleWizardSettings.ExtensionLength;
            // Manual means not installing from config and not a full setup; only then is a leading
            // zero rejected.
            var isManual = !settings.InstallFromConfig && settings.SetupType != SetupType.Full;

            return ValidateExtensionNumber(value, extensionLength, isManual);
        }


        public static Repeat? ValidateExtensionNumber(string value, int length, bool manual)
        {
            if (string.IsNullOrEmpty(value))
            {
                return new Repeat("VALUE_CANNOT_BE_EMPTY");
            }

            // Requires exactly length digits; for example, length 3 accepts "101" and rejects
            // "1010" or "10a".
            if (!Regex.IsMatch(value, $"^[0-9]{{{length}}}$"))
            {
                return new Repeat("EXTENSION_NUMBER_SHOULD_CONTAIN_DIGITS", new { someValue = length });
            }

            if (manual && value.StartsWith("0"))
            {
                return new Repeat("EXTENSION_NUMBER_SHOULD_NOT_START_WITH_ZERO");
            }

            // Runs after the length check, so with length 3, "700" is reserved for conference,
            // "888" for fax and "777" for pin extension, while "770" passes all three.
            if (Regex.IsMatch(value, @"^70+$"))
            {
                return new Repeat("EXTENSION_NUMBER_RESERVED_CONFERENCE");
            }

            if (Regex.IsMatch(value, @"^8+$"))
            {
                return new Repeat("EXTENSION_NUMBER_RESERVED_FAX");
            }

            if (Regex.IsMatch(value, @"^7+$"))
            {
                return new Repeat("EXTENSION_NUMBER_RESERVED_PIN_EXT");
            }

            return null;
        }
    }
}
