/*
 * Asks whether the custom SMTP server uses SSL/TLS, as a no/yes choice. A value restored from
 * backup is kept as it is, and every non-custom type is forced to encryption on. Only the custom
 * type reaches the prompt, where a restored value is offered as the suggestion through its option
 * code.
 */
using System.Linq.Expressions;
using PostInstall.DataProviders;

namespace PostInstall
{
    internal sealed class MailServerEnableSslTlsRequest : RequestBase
    {
        private readonly OptionSelector<bool> optionSelector;

        public MailServerEnableSslTlsRequest(IDataProviderFactory dataProviderFactory) : base(
            "MailServerEnableSslTls")
        {
            optionSelector =
                dataProviderFactory.CreateOptionSelector<bool>(Strings.Get("MAIL_SERVER_ENABLE_SSL_TLS"), 1);
            // The codes no and yes are the strings RequestData writes into SuggestedValue, so the
            // two must match.
            optionSelector.Options = new[]
            {
                new Option<bool>
                {
                    SelectedValue = false, Text = Strings.Get("NO_STRING"), Transition = false, Code = "no"
                },
                new Option<bool>
                {
                    SelectedValue = true, Text = Strings.Get("YES_STRING"), Transition = true, Code = "yes"
                }
            };
        }

        public override object CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
        {
            if (settings.SetupConfig.ManagementConsoleWizardSettings.RestoredFromBackupFields.GetIsRestoredFromBackup((ManagementConsoleWizardSettings s) => s.SmtpEnableSsl))
            {
                return null;
            }

            if (settings.SetupConfig.ManagementConsoleWizardSettings.SmtpServerSettings.IsCustom == false)
            {
                // Preset providers always get encryption on, and the user is never asked about it
                // for them.
                settings.SetupConfig.ManagementConsoleWizardSettings.SmtpEnableSsl = true;
                return null;
            }

            return StdRequestResults.NotSkipRequest;
        }

        public override object RequestData(IConsoleWrapper console, SetupSettings settings, string defaultValue)
        {
            // An existing suggestion is left alone; only a restored flag fills an empty one, with
            // true mapped to yes and false to no.
            if (string.IsNullOrEmpty(optionSelector.SuggestedValue))
            {
                if (settings.SetupConfig.ManagementConsoleWizardSettings.RestoredFromBackupFields.GetIsRestoredFromBackup((ManagementConsoleWizardSettings s) => s.SmtpEnableSsl))
                {
                    optionSelector.SuggestedValue = settings.SetupConfig.ManagementConsoleWizardSettings.SmtpEnableSsl ? "yes" : "no";
                }
            }

            return optionSelector.RequestData(settings, defaultValue, selectedOption => SetOption(settings, selectedOption));
        }

        private static void SetOption(SetupSettings settings, Option<bool> option)
        {
            // The chosen option's bool is stored directly, so choosing no leaves SmtpEnableSsl
            // false.
            settings.SetupConfig.ManagementConsoleWizardSettings.SmtpEnableSsl = option.SelectedValue;
        }
    }
}
