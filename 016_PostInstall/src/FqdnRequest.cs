/*
 * Decides whether a custom domain name is used and records the choice in the network settings. The
 * option list is built on the first check: the yes option is always there, and the CUSTOM_FQDN
 * option with value false is added only when custom names are allowed. When custom names are
 * disallowed, or the backup skip flag is set, the check picks the matching option itself and
 * returns its boolean instead of prompting. Choosing false always clears FqdnDomain.
 */
using PostInstall.DataProviders;
using System.Collections.Generic;
using System.Linq;

namespace PostInstall
{
    /// <summary>
    /// Provides logic for requesting need of using FQDN.
    /// </summary>
    internal sealed class FqdnRequest : RequestBase
    {
        private readonly OptionSelector<bool> optionSelector;

        public FqdnRequest(IDataProviderFactory dataProviderFactory) : base("NeedFqdn")
        {
            optionSelector = dataProviderFactory.CreateOptionSelector<bool>(Strings.Get("FQDN_TYPE_REQUEST"), 1);
        }

        public override object? CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
        {
            // Built here rather than in the constructor because the list depends on
            // AllowCustomFqdn; later calls keep the first list even if that setting changes.
            if (optionSelector.Options == null)
            {
                optionSelector.Options = GetOptions(settings);
            }

            if (settings.NetworkSettings.SkipNeed3cxFqdnSettings 
                || !settings.AllowCustomFqdn)
            {
                var needSollavexFqdn = settings.NetworkSettings.Need3cxFqdn;
                if (!settings.AllowCustomFqdn)
                {
                    // Without custom names only true is valid, so a stored false is overridden.
                    needSollavexFqdn = true;
                }

                if (!needSollavexFqdn)
                {
                    settings.NetworkSettings.FqdnDomain = null;
                }

                // If no option carries that value, nothing is set and the question is asked after
                // all.
                var option = optionSelector.Options.FirstOrDefault(o => o.SelectedValue == needSollavexFqdn);
                if (option != null)
                {
                    optionSelector.SuggestedValue = option.Code;
                    SetOption(settings, option);
                    return needSollavexFqdn;
                }
            }

            return StdRequestResults.NotSkipRequest;
        }

        public override object RequestData(IConsoleWrapper console, SetupSettings settings, string? defaultValue)
        {
            return optionSelector.RequestData(settings, defaultValue, selectedOption => SetOption(settings, selectedOption));
        }

        /// <summary>
        /// Shared by the automatic path and the prompt callback, so both keep the rule that a false
        /// answer drops FqdnDomain.
        /// </summary>
        private static void SetOption(SetupSettings settings, Option<bool> option)
        {
            settings.NetworkSettings.Need3cxFqdn = option.SelectedValue;
            if (!settings.NetworkSettings.Need3cxFqdn)
            {
                settings.NetworkSettings.FqdnDomain = null;
            }
        }

        private static Option<bool>[] GetOptions(SetupSettings settings)
        {
            var options = new List<Option<bool>>
            {
                new Option<bool>
                {
                    Text = Strings.Get("SOLLAVEX_FQDN"),
                    Transition = true,
                    SelectedValue = true,
                    Code = "yes"
                }
            };

            if (settings.AllowCustomFqdn)
            {
                options.Add(new Option<bool>
                {
                    Text = Strings.Get("CUSTOM_FQDN"),
                    Transition = false,
                    SelectedValue = false,
                    Code = "no"
                });
            }

            return options.ToArray();
        }
    }
}
