/*
 * Lets the user pick a region from the continents of all known countries, and stores the choice in
 * ManagementConsoleWizardSettings.Continent, which CountryRequest uses to narrow its country list.
 * The options are built once in the constructor from the distinct continent names, leaving out
 * International Networks. When the country was restored from a backup, its continent is set
 * without asking. Otherwise the country from CountryRequest.GetSelectedCountry, if any, is used to
 * suggest its continent.
 */
using GenericUtilsNet.Directories;
using System.Globalization;
using System.Linq;
using PostInstall.DataProviders;

namespace PostInstall
{
  sealed class ContinentRequest : RequestBase
  {
    private readonly OptionSelector<string> optionSelector;
    public ContinentRequest(IDataProviderFactory dataProviderFactory)
      : base("Continent")
    {
      this.optionSelector = dataProviderFactory.CreateOptionSelector<string>(Strings.Get("SELECT_REGION_REQUEST"), 1);
      this.optionSelector.Options = Countries.AllCountries
        .SelectMany(c => c.Value)
        .Select(c => c.Continent)
        .Distinct()
        .Where(c => !string.Equals(c, "International Networks", System.StringComparison.OrdinalIgnoreCase))
        .Select(c => new Option<string>()
        {
          Code = c,
          Text = c,
          SelectedValue = c
        }).ToArray();
    }

    public override object CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
    {
      var mcws = settings.SetupConfig.ManagementConsoleWizardSettings;
      if (mcws.RestoredFromBackupFields.GetIsRestoredFromBackup(s => s.CountryName))
      {
        var continent = Countries.GetCountry(mcws.CountryName)?.Continent;
        // If the restored country name is unknown, or its continent is not among the options, op
        // is null and the checks below decide.
        var op = this.optionSelector.Options.FirstOrDefault(o => string.Equals(o.SelectedValue, continent));
        if (op != null)
        {
          SetOption(settings, op);
          return null;
        }
      }

      // A backup restore skips the prompt even when no continent could be matched above.
      if (settings.InstallFromBackup)
      {
        return null;
      }

      return StdRequestResults.NotSkipRequest;
    }

    public override object RequestData(IConsoleWrapper console, SetupSettings settings, string existingAnswer)
    {
      var countryCode = CountryRequest.GetSelectedCountry(settings);
      // The suggestion is worked out only once; after that SuggestedValue is non-empty and this
      // block is skipped.
      if ( string.IsNullOrEmpty(this.optionSelector.SuggestedValue) && !string.IsNullOrEmpty(countryCode) )
      {
        // This can be different form the `Countries.GetCountry(countryCode).Continent` while restoring from different version
        string countryContinent = Countries.GetCountry(countryCode)?.Continent;
        if ( !string.IsNullOrEmpty(countryContinent) )
        {
          var countryContinentIndex = System.Array.FindIndex(this.optionSelector.Options, c => string.Equals(c.Code, countryContinent, System.StringComparison.Ordinal));
          if (countryContinentIndex >= 0)
          {
            // Suggestions are 1-based option numbers; for example, a continent at index 2 of
            // Options is suggested as "3".
            this.optionSelector.SuggestedValue = (countryContinentIndex + 1).ToString(CultureInfo.InvariantCulture);
          }
        }
      }

      // For a config-driven install with no answer given, the suggested number is used as the
      // answer.
      if ( settings.InstallFromConfig && !string.IsNullOrEmpty(this.optionSelector.SuggestedValue) && string.IsNullOrEmpty(existingAnswer) )
      {
        existingAnswer = this.optionSelector.SuggestedValue;
      }

      return this.optionSelector.RequestData(settings, existingAnswer, selectedOption =>
      {
        SetOption(settings, selectedOption);
      });
    }

    private static void SetOption(SetupSettings settings, Option<string> option)
    {
      settings.SetupConfig.ManagementConsoleWizardSettings.Continent = option.SelectedValue;
    }
  }
}
