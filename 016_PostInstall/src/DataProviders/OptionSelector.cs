/*
 * Prints options in as many columns as fit the console width, reads the user's choice, calls the
 * handler with the matching option and returns that option's transition. Visible options are keyed
 * by name, or by one-based position when unnamed. Every option with a code, hidden or not, can
 * also be chosen by that code. An existing answer is echoed instead of read, a null read means
 * going back, and an unknown key yields a Repeat.
 */
namespace PostInstall.DataProviders;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

internal sealed class OptionSelector<SettingType>
{
    private readonly string greetings;

    private readonly IConsoleWrapper console;

    private readonly int maxColumnsCount;

    /// <summary>
    /// Columns are filled top to bottom, so an option's index is its column times the height plus
    /// its row.
    /// </summary>
    private struct ColumnParameters
    {
        public int ColumnsCount { get; set; }
        public int ColumnHeigth { get; set; }
        public int ColumnWidth { get; set; }
    }

    public OptionSelector(string greetings, IConsoleWrapper console, int? maxColumnsCount = null)
    {
        this.greetings = greetings;
        this.console = console;
        this.maxColumnsCount = maxColumnsCount ?? int.MaxValue;
    }

    public Option<SettingType>[]? Options { get; set; }

    public string? SuggestedValue { get; set; }

    public object RequestData(
            SetupSettings settings,
            string? existingAnswer,
            Action<Option<SettingType>> optionSelectedHandler)
    {
        this.console.WriteLine(this.greetings);
        var hasLongerThanOneOptionName = false;
        var options = this.Options;
        if (options is null)
        {
            return new Repeat("NO OPTIONS");
        }

        // Fix case of manual installation when hidden option is not visible, but shortcut is still working.
        var optionByCode = new Dictionary<string, Option<SettingType>>(StringComparer.OrdinalIgnoreCase);
        var optionsAndNames = new Dictionary<string, Option<SettingType>>(StringComparer.OrdinalIgnoreCase);

        // Built from all options before hidden ones are removed; matching ignores case, and a
        // later option with the same code replaces an earlier one.
        foreach (var option in options.Where(o => o.Code is not null))
        {
            optionByCode[option!.Code!] = option;
        }

        options = options.Where(o => !o.HiddenOnUi).ToArray();

        var columnParameters = this.CalculateColumnParameters(options);
        for (var row = 0; row < columnParameters.ColumnHeigth; row++)
        {
            var line = new StringBuilder();

            for (var column = 0; column < columnParameters.ColumnsCount; column++)
            {
                // For example, 5 options in 2 columns of height 3: row 0 shows indexes 0 and 3,
                // and row 2 shows index 2, then stops because column 1 would reach index 5.
                var optionIndex = column * columnParameters.ColumnHeigth + row;
                if (optionIndex >= options.Length)
                {
                    break;
                }

                var option = options[optionIndex];
                // Unnamed options are numbered by position among the visible options, so hiding
                // one shifts the numbers of those after it.
                var optionMenuKey = string.IsNullOrEmpty(option.Name) ? (optionIndex + 1).ToString(CultureInfo.InvariantCulture) : option.Name;
                
                optionsAndNames[optionMenuKey.ToLowerInvariant()] = option;
                hasLongerThanOneOptionName |= optionMenuKey.Length > 1;
                var str = "(" + optionMenuKey + ") " + options[optionIndex].Text;

                // In a multi-column layout each entry is padded to one less than the column width;
                // a single column is left unpadded.
                str = columnParameters.ColumnsCount == 1 ? str : str.PadRight(columnParameters.ColumnWidth - 1);

                line.Append(str);
            }

            this.console.WriteLine(line.ToString());
        }

        this.console.Write($"{Strings.Get("ENTER_OPTION_PROMPT")} ");
        
        // Any key or suggested value longer than one character switches to line input; otherwise a
        // single key press is read.
        hasLongerThanOneOptionName |= this.SuggestedValue?.Length > 1;

        string? result;
        if (!string.IsNullOrEmpty(existingAnswer))
        {
            this.console.WriteLine(existingAnswer!);
            result = existingAnswer;
        }
        else
        {
            result = hasLongerThanOneOptionName
            ? this.console.ReadLineWithEsc(this.SuggestedValue ?? string.Empty)
            : this.console.ReadKeyAndWriteLine(this.SuggestedValue ?? string.Empty);
        }

        if (result == null)
        {
            return StdRequestResults.Back;
        }

        var optionKey = result.ToLowerInvariant();
        Option<SettingType>? selectedOption;
        // Installing from config prefers codes, so hidden options can be chosen. Manual entry
        // prefers the shown keys and falls back to codes.
        if (settings.InstallFromConfig)
        {
            // fixing bug case when you are installing from config and hidden option must be enabled. 
            if (!optionByCode.TryGetValue(optionKey, out selectedOption))
            {
                optionsAndNames.TryGetValue(optionKey, out selectedOption);
            }
        }
        else
        {
            if (!optionsAndNames.TryGetValue(optionKey, out selectedOption))
            {
                optionByCode.TryGetValue(optionKey, out selectedOption);
            }
        }

        if (selectedOption != null)
        {
            this.SuggestedValue = result;
            optionSelectedHandler(selectedOption);
            return selectedOption.Transition;
        }

        return new Repeat("INVALID_OPTION_SELECTED");
    }

    private ColumnParameters CalculateColumnParameters(Option<SettingType>[] options)
    {
        var maxWidth = this.console.WindowWidth;
        if (options.Length == 0)
        {
            // With no options the height is 0, so no rows are printed.
            return new ColumnParameters { ColumnsCount = 1, ColumnHeigth = options.Length, ColumnWidth = maxWidth };
        }

        // The width estimate is the name length, or for unnamed options the digit count of the
        // option count, plus the text length plus 8; for example, 12 unnamed options with a
        // longest text of 20 give 2 + 20 + 8 = 30.
        var numLen = options.Length.ToString(CultureInfo.InvariantCulture).Length;
        var maxOptionTextLength = options.Max(o => (o.Name?.Length ?? numLen) + o.Text.Length) + 8;

        if (maxOptionTextLength >= maxWidth)
        {
            return new ColumnParameters { ColumnsCount = 1, ColumnHeigth = options.Length, ColumnWidth = maxWidth };
        }

        // For example, a width of 80 and an estimate of 30 give 2 columns of width 40, so 12
        // options need a height of 6; any remainder adds one more row.
        var colCount = maxWidth / maxOptionTextLength;
        if (colCount > this.maxColumnsCount)
        {
            colCount = this.maxColumnsCount;
        }

        var colWidth = maxWidth / colCount;
        var colHeight = options.Length / colCount;
        if (options.Length % colCount > 0)
        {
            colHeight++;
        }

        return new ColumnParameters { ColumnsCount = colCount, ColumnHeigth = colHeight, ColumnWidth = colWidth };
    }
}
