/*
 * Asks whether internal clients reach the system by a local domain name (yes, true) or by its
 * local IP (no, false). Without NAT, and with no internal name restored from backup, the question
 * is skipped: the internal name is set to the full external name and false is returned.
 */
using PostInstall.DataProviders;

namespace PostInstall
{
    /// <summary>
    /// Provides logic for requesting info about usage of local DNS.
    /// </summary>
    internal sealed class HasLocalDnsRequest : RequestBase
    {
        private readonly OptionSelector<bool> optionSelector;

        public HasLocalDnsRequest(IDataProviderFactory dataProviderFactory) : base("HasLocalDns")
        {
            optionSelector = dataProviderFactory.CreateOptionSelector<bool>(Strings.Get("LOCAL_IP_AND_FQDN_REQUEST_CONSOLE"), 1);
            optionSelector.Options = new Option<bool>[]
            {
                new Option<bool>
                {
                    Text = Strings.Get("LOCAL_FQDN_REQUEST"),
                    SelectedValue = true,
                    Transition = true,
                    Code = "yes"
                },
                new Option<bool>
                {
                    Text = Strings.Get("LOCAL_IP_OPTION"),
                    SelectedValue = false,
                    Transition = false,
                    Code = "no"
                }
            };
        }

        public override object? CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
        {
            // Both conditions are needed; behind NAT the user is asked, and a restored internal
            // name is kept rather than overwritten.
            if (!settings.NetworkSettings.UseNat 
                && !settings.NetworkSettings.SkipInternalFqdnSettings)
            {
                settings.NetworkSettings.InternalFqdn = settings.NetworkSettings.FullExternalFqdn;
                return false;
            }

            return StdRequestResults.NotSkipRequest;
        }

        public override object RequestData(IConsoleWrapper console, SetupSettings settings, string? defaultValue)
        {
            // With an internal name restored from backup, the answer is forced to true, the value
            // of the yes option, without prompting.
            if (settings.NetworkSettings.SkipInternalFqdnSettings)
            {
                return true;
            }
            
            return optionSelector.RequestData(settings, defaultValue, selectedOption => SetOption(settings, selectedOption));
        }

        private static void SetOption(SetupSettings settings, Option<bool> option)
        {
        }
    }
}
