/*
 * Asks for the public domain name, stores it lowercased as the external name and then copies the
 * settings' full external name into the internal name. Before anything is stored, each answer is
 * checked against the domain suffixes fetched from the service. If the answer uses a forbidden
 * suffix, or the fetch fails, the prompt repeats with an error. A backup skip flag lets one pass
 * reuse the stored name without asking.
 */
using Newtonsoft.Json;
using PostInstall.DataProviders;
using System;
using System.Linq;

namespace PostInstall
{
    /// <summary>
    /// Provides logic for requesting FQDN from user.
    /// </summary>
    internal sealed class ExternalFqdnRequest : RequestBase
    {
        /// <summary>
        /// Created once, so a suggestion set on one call is still present on later calls; syntax is
        /// checked with DomainValidationHelper.IsDomainValid.
        /// </summary>
        private readonly DomainNameProvider domainNameProvider;
        private readonly IErpService erpService;

        public ExternalFqdnRequest(IDataProviderFactory dataProviderFactory, IErpService erpService) : base("FullExternalFqdn")
        {
            this.erpService = erpService;
            domainNameProvider = dataProviderFactory.CreateDomainNameProvider(Strings.Get("EXTERNAL_FQDN_REQUEST"), Strings.Get("EXTERNAL_FQDN"), DomainValidationHelper.IsDomainValid);
        }

        public override object CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
        {
            return StdRequestResults.NotSkipRequest;
        }

        public override object RequestData(IConsoleWrapper console, SetupSettings settings, string? existingValue)
        {
            // Only fills an empty suggestion from the stored external name, so a suggestion
            // already set is never overwritten here.
            if (string.IsNullOrEmpty(domainNameProvider.SuggestedValue) && !string.IsNullOrEmpty(settings.NetworkSettings.ExternalFqdn))
            {
                domainNameProvider.SuggestedValue = settings.NetworkSettings.ExternalFqdn;
            }

            // The flag is cleared before returning, so the next visit to this step prompts
            // normally instead of silently reusing the name.
            if (settings.NetworkSettings.SkipExternalFqdnSettings)
            {
                settings.NetworkSettings.SkipExternalFqdnSettings = false;
                console.WriteLine(string.Format(Strings.Get("USING_EXTERNAL_FQDN"), settings.NetworkSettings.ExternalFqdn));
                return null;
            }

            return domainNameProvider.RequestData(existingValue, value =>
            {
                var result = Validate(value);
                if (result != null)
                {
                    return result;
                }

                // Lowercased, so Pbx.Example.COM is stored as pbx.example.com; the internal name
                // is assigned only after this line.
                settings.NetworkSettings.ExternalFqdn = value?.ToLowerInvariant();
                settings.NetworkSettings.InternalFqdn = settings.NetworkSettings.FullExternalFqdn;
                return null;
            });
        }

        private Repeat? Validate(string? value)
        {
            FqdnDomain[] dnsSuffixes = Array.Empty<FqdnDomain>();
            try
            {
                // Reading the suffix list can throw; only an AggregateException whose inner
                // exception is FqdnDnsSuffixesRecivingException is handled here.
                dnsSuffixes = erpService.DnsSuffixes;
            }
            catch (AggregateException ex) when (ex.InnerException is FqdnDnsSuffixesRecivingException fidsrex)
            {
                var args = new {value = fidsrex.Message};
                var messageCode = "ERROR_RECIVING_DNS_SUFFIXES";
                Strings.Get(messageCode, args);
                // A new fetch is started and the answer is refused with the error text, so the
                // next attempt can read the suffixes again.
                erpService.StartFqdnNamesRequest(false);
                return new Repeat(messageCode, args);
            }

            // A non-empty result is the forbidden suffix found in the answer, and it is passed to
            // the message as its value argument.
            var notAllowedSuffix = DomainValidationHelper.GetNotAllowedDomainSuffix(dnsSuffixes, value);

            if (!string.IsNullOrEmpty(notAllowedSuffix))
            {
                var args = new { value = notAllowedSuffix };
                var messageCode = "CANT_USE_DOMAIN_NAME_WITH3CX_AS_CUSTOM_FQDN";
                Strings.Get(messageCode, args);
                return new Repeat(messageCode, args);
            }
            return null;
        }
    }
}
