/*
 * Asks for a domain name through a wrapped string provider. The value reaches the caller's handler
 * only when the supplied validator accepts it; a rejected value yields a Repeat keyed
 * INVALID_DOMAIN_NAME instead.
 */
using System;

namespace PostInstall.DataProviders
{
    internal class DomainNameProvider
    {
        private readonly StringProvider stringProvider;

        private readonly Func<string, bool> validator;

        public DomainNameProvider(StringProvider stringProvider, Func<string, bool> validator)
        {
            this.stringProvider = stringProvider;
            this.validator = validator;
        }

        /// <summary>
        /// Shares the wrapped provider's suggested value, which holds the last accepted input.
        /// </summary>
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
                        (string value) => !this.validator(value) ? new Repeat("INVALID_DOMAIN_NAME") : null);
    }
}
