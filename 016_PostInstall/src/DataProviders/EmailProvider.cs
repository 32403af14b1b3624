/*
 * Asks for an e-mail address through a wrapped string provider. It rejects input that is empty
 * when empty is not allowed, or that fails the shared e-mail check with the given maximum length.
 * Only accepted values reach the result handler.
 */
using GenericUtilsNet;
using System;

namespace PostInstall.DataProviders
{
    internal class EmailProvider
    {
        private readonly StringProvider stringProvider;

        private readonly bool canBeEmpty;

        private readonly int maxLength;

        public EmailProvider(StringProvider stringProvider, bool canBeEmpty, int maxLength)
        {
            this.stringProvider = stringProvider;
            this.canBeEmpty = canBeEmpty;
            this.maxLength = maxLength;
        }

        public string SuggestedValue
        {
            get => this.stringProvider.SuggestedValue!;
            set => this.stringProvider.SuggestedValue = value;
        }

        public object RequestData(
            string? defaultValue,
            Func<string, object> resultHandler)
                => this.stringProvider.RequestData(
                        defaultValue,
                        (string value) => resultHandler(value!),
                        this.Validate);

        /// <summary>
        /// Validates email
        /// </summary>
        /// <param name="value">User input</param>
        /// <returns>Not null result if the value is incorrect</returns>
        public Repeat? Validate(string? value)
        {
            // Null and empty are treated alike; when canBeEmpty is set, an empty value skips the
            // e-mail check, so the handler can receive an empty string.
            if (string.IsNullOrEmpty(value))
            {
                return this.canBeEmpty ? null : new Repeat("VALUE_CANNOT_BE_EMPTY");
            }

            return !GenericValidators.IsValidEmail(value, this.maxLength) ? new Repeat("INVALID_EMAIL") : null;
        }
    }
}
