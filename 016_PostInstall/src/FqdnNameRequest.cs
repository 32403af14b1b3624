/*
 * Asks for the host name, checks it against FqdnNameRegex from the install configuration and
 * stores it lowercased as the external name. When the backup skip flag is set and the stored name
 * already fits the pattern, that name is announced and reused without a prompt. Otherwise the flag
 * is still cleared and the user is asked.
 */
using PostInstall.DataProviders;
using System.Text.RegularExpressions;

namespace PostInstall
{
    /// <summary>
    /// Provides logic for requesting FQDN from user.
    /// </summary>
    internal sealed class FqdnNameRequest : RequestBase
    {
        private readonly DataProviders.StringProvider stringProvider;
        private readonly IInstallConfig config;

        public FqdnNameRequest(IDataProviderFactory dataProviderFactory, IInstallConfig config) : base("Hostname")
        {
            this.config = config;
            stringProvider = dataProviderFactory.CreateStringProvider(Strings.Get("EXTERNAL_FQDN_REQUEST_CONSOLE"), Strings.Get("HOSTNAME_PROMPT"));
        }

        public override object CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
        {
            return StdRequestResults.NotSkipRequest;
        }

        public override object RequestData(IConsoleWrapper console, SetupSettings settings, string? existingValue)
        {
            // The stored external name becomes the default answer only when no suggestion has been
            // set yet.
            if (string.IsNullOrEmpty(stringProvider.SuggestedValue) && !string.IsNullOrEmpty(settings.NetworkSettings.ExternalFqdn))
            {
                stringProvider.SuggestedValue = settings.NetworkSettings.ExternalFqdn;
            }

            if (settings.NetworkSettings.Skip3cxFqdnSettings)
            {
                settings.NetworkSettings.Skip3cxFqdnSettings = false;
                // A stored name that is empty or fails the pattern is not reused; the flag is
                // already cleared, so control falls through to the prompt.
                if (!string.IsNullOrEmpty(settings.NetworkSettings.ExternalFqdn) &&  Regex.IsMatch(settings.NetworkSettings.ExternalFqdn, config.FqdnNameRegex))
                {
                    stringProvider.SuggestedValue = settings.NetworkSettings.ExternalFqdn;
                    console.WriteLine(string.Format(Strings.Get("USING_EXTERNAL_FQDN"), settings.NetworkSettings.ExternalFqdn));
                    return null;
                }
            }

            return stringProvider.RequestData(existingValue, value =>
            {
                settings.NetworkSettings.ExternalFqdn = value.ToLowerInvariant();
                return null;
            },
            value =>
            {
                // The second callback validates the answer: a missing answer repeats the question
                // as undefined, and one the pattern rejects repeats it with INVALID_FQDN.
                // Regex.IsMatch succeeds on a match anywhere in the text unless the configured
                // pattern is anchored.
                if (value == null)
                {
                    return Repeat.UndefinedAnswer(RequestCode);
                }

                if (!Regex.IsMatch(value, config.FqdnNameRegex))
                {
                    return new Repeat("INVALID_FQDN", null);
                }

                return null;
            });
        }
    }
}
