/*
 * Asks for the name local clients use to reach the system and stores it exactly as entered,
 * without lowercasing. When the internal name came from a backup, it is announced, set as the
 * suggestion and kept. The backup flag is then cleared, so a later visit prompts.
 */
using PostInstall.DataProviders;

namespace PostInstall
{
    /// <summary>
    /// Provides logic for requesting FQDN from user.
    /// </summary>
    internal sealed class InternalFqdnRequest : RequestBase
    {
        private readonly DataProviders.DomainNameProvider domainNameProvider;

        public InternalFqdnRequest(IDataProviderFactory dataProviderFactory) : base("InternalFqdn")
        {
            // No greeting is passed, only the LOCAL_FQDN prompt; answers are checked with
            // DomainValidationHelper.IsDomainValid.
            domainNameProvider = dataProviderFactory.CreateDomainNameProvider(null, Strings.Get("LOCAL_FQDN"), DomainValidationHelper.IsDomainValid);
        }

        public override object CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
        {
            return StdRequestResults.NotSkipRequest;
        }

        public override object RequestData(IConsoleWrapper console, SetupSettings settings, string? existingValue)
        {
            if (settings.NetworkSettings.SkipInternalFqdnSettings)
            {
                domainNameProvider.SuggestedValue = settings.NetworkSettings.InternalFqdn;
                settings.NetworkSettings.SkipInternalFqdnSettings = false;
                console.WriteLine(string.Format(Strings.Get("USING_INTERNAL_FQDN_FROM_BACKUP"), settings.NetworkSettings.InternalFqdn));
                return null;
            }

            return domainNameProvider.RequestData(existingValue, value =>
            {
                settings.NetworkSettings.InternalFqdn = value;
                return null;
            });
        }
    }
}
