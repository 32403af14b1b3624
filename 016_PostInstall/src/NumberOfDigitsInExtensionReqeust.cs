/*
 * Asks how many digits internal extension numbers have, offering 2 to 6 in an option menu, and
 * stores the answer as ExtensionLength. A length restored from backup takes precedence:
 * RequestData then only reports it and never shows the menu. The stored length later shapes the
 * operator extension that OperatorExtensionRequest suggests.
 */
using PostInstall.DataProviders;

namespace PostInstall
{
    /// <summary>
    /// Прочитать длину внутренних номеров
    /// </summary>
    internal sealed class NumberOfDigitsInExtensionReqeust : RequestBase
    {
        private readonly OptionSelector<int> optionSelector;

        public NumberOfDigitsInExtensionReqeust(IDataProviderFactory dataProviderFactory)
            : base("NumberOfExtensions")
        {
            optionSelector = dataProviderFactory.CreateOptionSelector<int>(Strings.Get("EXTENSIONS_LENGTH_COMMENT"), 1);
            // The Code of each option matches its digit count, so an answer of "4" selects
            // SelectedValue 4. Transition is null for all of them, and only the six-digit option
            // is marked HiddenOnUi.
            optionSelector.Options = new[]
            {
                new Option<int>
                {
                    Name = "2",
                    SelectedValue = 2,
                    Text = Strings.Get("TWO_DIGITS"),
                    Code = "2",
                    Transition = null
                },
                new Option<int>
                {
                    Name = "3",
                    SelectedValue = 3,
                    Text = Strings.Get("THREE_DIGITS"),
                    Code = "3",
                    Transition = null
                },
                new Option<int>
                {
                    Name = "4",
                    SelectedValue = 4,
                    Text = Strings.Get("FOUR_DIGITS"),
                    Code = "4",
                    Transition = null
                },
                new Option<int>
                {
                    Name = "5",
                    SelectedValue = 5,
                    Text = Strings.Get("FIVE_DIGITS"),
                    Code = "5",
                    Transition = null
                },
                new Option<int>
                {
                    Name = "6",
                    SelectedValue = 6,
                    Text = Strings.Get("SIX_DIGITS"),
                    Code = "6",
                    HiddenOnUi = true,
                    Transition = null
                }
            };
        }

        /// <summary>
        /// Never skips on its own; the backup check is done in RequestData instead.
        /// </summary>
        public override dynamic CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings) => StdRequestResults.NotSkipRequest;

        public override dynamic? RequestData(IConsoleWrapper console, SetupSettings settings, string? existingAnswer)
        {
            // A length restored from backup wins over both the menu and any existing answer. It is
            // printed, and null is returned without calling the selector.
            if (settings.SetupConfig.ManagementConsoleWizardSettings.RestoredFromBackupFields.GetIsRestoredFromBackup<int>(s => s.ExtensionLength))
            {
                console.WriteLine(string.Format(Strings.Get("USING_EXTENSION_LENGTH_FROM_BACKUP"), settings.SetupConfig.ManagementConsoleWizardSettings.ExtensionLength));
                return null;
            }

            return optionSelector.RequestData(settings, existingAnswer, selectedOption => SetOption(settings, selectedOption));
        }

        /// <summary>
        /// OperatorExtensionRequest builds its suggested number from this length; for example, 4
        /// gives "1000".
        /// </summary>
        private static void SetOption(SetupSettings settings, Option<int> option) => settings.SetupConfig.ManagementConsoleWizardSettings.ExtensionLength = option.SelectedValue;
    }
}
