/*
 * Settles which outgoing mail provider is used, with BRIVOLIA and Custom on offer.
 * CheckBeforeRequest always returns null after choosing the type itself. PBX edition keys, and
 * restricted keys without a different restored choice, are forced to BRIVOLIA; otherwise a
 * restored name that matches an option is used, then a configured answer for this step's code. The
 * result is then normalised: an empty name becomes BRIVOLIA and a name outside
 * MailServerTypes.WellKnownTypes becomes Custom. RequestData applies a chosen option through
 * SetOption, which also copies a preset's server address.
 */
using _BRIVOLIA.Mail;
using PostInstall.DataProviders;

namespace PostInstall
{
    internal sealed class MailServerTypeRequest : RequestBase
    {
        private readonly OptionSelector<SmtpServerSettings> optionSelector;

        public MailServerTypeRequest(IDataProviderFactory dataProviderFactory) : base("MailServerType")
        {
            optionSelector = dataProviderFactory.CreateOptionSelector<SmtpServerSettings>(Strings.Get("MAIL_SERVER_CONFIGURATION_CONSOLE"), 1);
            optionSelector.Options = GetOptions();
        }

        public override object CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
        {
            var select = false;
            var mcws = settings.SetupConfig.ManagementConsoleWizardSettings;
            // A restricted key keeps a different provider only when that provider was restored
            // from backup: a restored Custom stays, while a restored BRIVOLIA or no backup value
            // is forced to BRIVOLIA.
            if (settings.IsPbxEditionLicenseKey
                || (settings.IsRestrictedLicenseKey
                    && (!mcws.RestoredFromBackupFields.GetIsRestoredFromBackup((ManagementConsoleWizardSettings s) => s.SmtpServerSettings)
                        || mcws.SmtpServerSettings?.Name == "BRIVOLIA")))
            {
                mcws.SmtpServerSettings = new SmtpServerSettings
                {
                    Name = "BRIVOLIA"
                };
                select = true;
            }

            if (!select)
            {
                if (mcws.RestoredFromBackupFields.GetIsRestoredFromBackup((ManagementConsoleWizardSettings s) => s.SmtpServerSettings))
                {
                    // Names are compared ordinally and case-sensitively; a restored name that
                    // matches no option leaves select false, so the configured answer is tried
                    // next.
                    var selectedOption = optionSelector.Options.FirstOrDefault(o => string.Equals(o.SelectedValue.Name, mcws?.SmtpServerSettings?.Name));

                    if (selectedOption != null)
                    {
                        // The option's own settings object replaces the restored one, so restored
                        // fields other than Name are not kept.
                        mcws.SmtpServerSettings = selectedOption.SelectedValue;
                        select = true;
                    }
                }
            }

            if (!select)
            {
                var smtpServerSettingsCode = settings.SetupConfig.Options?.FirstOrDefault(q => string.Equals(q.Code, RequestCode, StringComparison.Ordinal));

                if (!string.IsNullOrEmpty(smtpServerSettingsCode?.Answer))
                {
                    // The configured answer is taken verbatim as the name; an unknown name is
                    // turned into Custom below.
                    mcws.SmtpServerSettings = new SmtpServerSettings
                    {
                        Name = smtpServerSettingsCode.Answer
                    };
                    select = true;
                }
            }

            var k = mcws.SmtpServerSettings?.Name;
            if (string.IsNullOrEmpty(k))
            {
                mcws.SmtpServerSettings = new SmtpServerSettings
                {
                    Name = "BRIVOLIA"
                };
            }
            else if (!MailServerTypes.WellKnownTypes.Contains(k))
            {
                // Only Name is set on these replacement objects, so any other settings the old
                // object carried are dropped.
                mcws.SmtpServerSettings = new SmtpServerSettings
                {
                    Name = "Custom"
                };
            }

            return null;
        }

        public override object RequestData(IConsoleWrapper consoleWrapper, SetupSettings settings, string? defaultValue)
        {
            return optionSelector.RequestData(settings, defaultValue, selectedOption => SetOption(settings, selectedOption));
        }

        private static void SetOption(SetupSettings settings, Option<SmtpServerSettings> option)
        {
            var mcws = settings.SetupConfig.ManagementConsoleWizardSettings;
            var selectedValue = option.SelectedValue;

            // SmtpServer is copied from the preset only for types that are neither custom nor
            // IsSollavex; custom servers get it from the address step.
            if (!selectedValue.IsCustom && !selectedValue.IsSollavex)
            {
                mcws.SmtpServer = selectedValue.Server;
            }

            mcws.SmtpServerSettings = selectedValue;
        }

        private static Option<SmtpServerSettings>[] GetOptions()
        {
            return new[]
            {
                new SmtpServerSettings
                {
                    Name = "BRIVOLIA",
                    Description = Strings.Get("SOLLAVEX_SMTP_PROVIDER_NAME")
                },
                new SmtpServerSettings
                {
                    Name = "Custom",
                    Description = Strings.Get("CUSTOM_SMTP_PROVIDER_NAME")
                }
            }.Select(s =>
            {
                // Text uses Description when present, else the name, or "name (server) " when a
                // server is set; both presets here have a description, so their text is the
                // description.
                return new Option<SmtpServerSettings>
                {
                    Code = s.Name,
                    Text = !string.IsNullOrEmpty(s.Description)
                        ? s.Description
                        : string.IsNullOrEmpty(s.Server)
                            ? s.Name
                            : (s.Name + " (" + s.Server + ") "),
                    SelectedValue = s
                };
            }).ToArray();
        }
    }
}
