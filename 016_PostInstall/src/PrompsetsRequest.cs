/*
 * Lets the user pick a voice prompt set from those the ERP service supplies, falling back to a
 * built-in English set if fetching fails. CheckBeforeRequest loads the options once, then either
 * skips the question or applies a prompt set restored from backup. Otherwise RequestData shows the
 * menu, suggesting the position of an already stored set. SetOption writes the chosen set's id and
 * code into the wizard settings, and every id comparison ignores case.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using PostInstall.DataProviders;

namespace PostInstall;

/// <summary>
/// Выбор пакета голосовых подсказок
/// </summary>
internal sealed class PrompsetsRequest : RequestBase
{
    /// <summary>
    /// Если не смогли получить - будем показывать что-то такое адекватное
    /// </summary>
    private static Promptset[] DefaultPromptsets { get; } = new[]
    {
        new Promptset
        {
            // This is the single fallback entry used when the service throws; it is shown and
            // stored like any received set.
            Code = "English",
            Name = "US English Prompts Set",
            Id = "8210986B-9412-497f-AD77-3A554F4A9BDB"
        }
    };

    private IErpService erpService;
    private ILogger<MenuBuilder> logger;
    private readonly OptionSelector<Promptset> optionSelector;

    public PrompsetsRequest(IDataProviderFactory dataProviderFactory, IErpService erpService, ILogger<MenuBuilder> logger)
        : base("Promptset")
    {
        this.erpService = erpService;
        this.logger = logger;
        // Options are not set here; CheckBeforeRequest fills them on first use.
        optionSelector = dataProviderFactory.CreateOptionSelector<Promptset>(Strings.Get("SELECT_LANGUAGE_REQUEST"));
    }

    public override dynamic CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
    {
        // The ??= fetches the list only on the first check; later calls reuse the same options.
        optionSelector.Options ??= GetOptions(console);
        var options = optionSelector.Options;

        var mcws = settings.SetupConfig.ManagementConsoleWizardSettings;
        // On a fresh install with a preset id that matches none of the options, null is returned
        // and no menu is shown, so the id is kept as it is.
        if (settings.SetupType == SetupType.FreshInstall
            && !string.IsNullOrEmpty(mcws.PrompSetId)
            && !options.Any(p => string.Equals(p.SelectedValue.Id, mcws.PrompSetId, StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        // A restored id is applied only if it is found among the options; otherwise the menu is
        // shown.
        if (mcws.RestoredFromBackupFields.GetIsRestoredFromBackup<string>(s => s.PrompSetId))
        {
            var option = options.FirstOrDefault(p => string.Equals(p.SelectedValue.Id, mcws.PrompSetId, StringComparison.OrdinalIgnoreCase));
            if (option is not null)
            {
                SetOption(option, mcws);
                return null;
            }
        }

        return StdRequestResults.NotSkipRequest;
    }

    /// <summary>
    /// Метод получает варианты для ответа на вопрос - с помощью коннектора к серверу получает список и создает элементы для вывода
    /// </summary>
    /// <param name="consoleWrapper">окно консоли</param>
    /// <returns>список вариантов для ответа</returns>
    private Option<Promptset>[] GetOptions(IConsoleWrapper consoleWrapper)
    {
        // The waiting message appears only when the service reports that its prompt-set request
        // has not completed yet.
        if (!erpService.PrompsetsRequestCompleted)
        {
            consoleWrapper.WriteLine(Strings.Get("RECEIVING_PROMPSETS"));
        }

        Promptset[] receivedPromptsets;
        try
        {
            receivedPromptsets = erpService.Promptsets;
        }
        catch (Exception ex)
        {
            // Any exception from the service leads to the default set, and it is logged at
            // Information level only.
            logger.LogInformation(ex, "Error receiving promptsets, use defaults");
            receivedPromptsets = DefaultPromptsets;
        }

        // Each set becomes one option: its name is the option text, and its code is the option
        // code matched against answers.
        return receivedPromptsets
            .Select(p => new Option<Promptset>
            {
                SelectedValue = p,
                Text = p.Name,
                Code = p.Code,
                Transition = null
            })
            .ToArray();
    }

    /// <summary>
    /// Метод запрашивает набор подсказок у пользователя из предложенных вариантов
    /// </summary>
    /// <param name="console">окно консоли</param>
    /// <param name="settings">настройки установщика</param>
    /// <param name="existingAnswer">уже введенное значение (при восстановлении)</param>
    /// <returns>null в случае удачной установки</returns>
    public override dynamic RequestData(IConsoleWrapper console, SetupSettings settings, string? existingAnswer)
    {
        var mcws = settings.SetupConfig.ManagementConsoleWizardSettings;
        // A suggestion is derived only when none exists yet and a prompt-set id is already stored.
        if (string.IsNullOrEmpty(optionSelector.SuggestedValue) && !string.IsNullOrEmpty(mcws.PrompSetId))
        {
            if (optionSelector.Options is not null)
            {
                var index = Array.FindIndex(optionSelector.Options,
                    o => string.Equals(o.SelectedValue.Id, mcws.PrompSetId, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    // The suggestion is the 1-based menu position, so an id found at index 2
                    // becomes "3". An id that is not in the list leaves no suggestion.
                    optionSelector.SuggestedValue = (index + 1).ToString(CultureInfo.InvariantCulture);
                }
            }
        }

        // When Options is still null here, only the suggestion step above is skipped.
        return optionSelector.RequestData(settings, existingAnswer, selectedOption => SetOption(selectedOption, mcws));
    }

    private static void SetOption(Option<Promptset> option, ManagementConsoleWizardSettings mcws)
    {
        Promptset promptset = option.SelectedValue;

        // The id and the code are taken from the same selected set, so the two settings always
        // describe one choice.
        mcws.PrompSetId = promptset.Id;
        mcws.PromptSetNodeName = promptset.Code;
    }
}
