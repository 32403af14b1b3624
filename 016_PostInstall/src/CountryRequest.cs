/*
 * Lets the user pick a country and writes its code, exit code and name, a list of all other
 * country codes and the licence country into ManagementConsoleWizardSettings. The options are
 * built on the first CheckBeforeRequest, filtered by the continent that ContinentRequest stored,
 * so that request must run first for the filter to apply; an empty continent lists every country.
 * A country restored from a backup is selected without prompting when its name is among the
 * options. GetSelectedCountry picks the preferred country from the settings, the config answers or
 * the licence country, and both requests use it to suggest an option.
 */
using System.Globalization;
using GenericUtilsNet.Directories;
using System.Linq;
using PostInstall.DataProviders;
using System.Linq.Expressions;

namespace PostInstall
{
  sealed class CountryRequest : RequestBase
  {
    private readonly OptionSelector<Country> optionSelector;
    public CountryRequest(IDataProviderFactory dataProviderFactory)
      :base("Country")
    {
      this.optionSelector = dataProviderFactory.CreateOptionSelector<Country>(Strings.Get("SELECT_COUNTRY_REQUEST"));
    }

    /// <returns>True if this request has to be skipped. Null if this request has to be cancelled</returns>
    public override object CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
    {
      // Options are built only once, so a continent changed after this first call does not change
      // the list.
      if (this.optionSelector.Options == null)
      {
        this.optionSelector.Options = GetOptions(settings);
      }

      ManagementConsoleWizardSettings mcws = settings.SetupConfig.ManagementConsoleWizardSettings;

      if (mcws.RestoredFromBackupFields.GetIsRestoredFromBackup(s => s.CountryName))
      {
        var op = this.optionSelector.Options.FirstOrDefault(o => string.Equals(o.SelectedValue.Name, mcws.CountryName));
        if (op != null)
        {
          SetOption(settings, op);
          return null;
        }
      }

      return StdRequestResults.NotSkipRequest;
    }

    public override object RequestData(IConsoleWrapper console, SetupSettings settings, string existingAnswer)
    {
      var countryCode = GetSelectedCountry(settings);
      if (string.IsNullOrEmpty(this.optionSelector.SuggestedValue) && !string.IsNullOrEmpty(countryCode))
      {
        // In case we are importing this from another version, this is not required, just for the initial Option Selector suggested value
        string countryName = Countries.GetCountry(countryCode)?.Name;
        if (!string.IsNullOrEmpty(countryName))
        {
          // The country found by Countries.GetCountry is matched by name, ignoring case, against
          // the option Codes, which are country names. A match is stored as a 1-based number, for
          // example index 4 becomes "5".
          var countryNameIndex = System.Array.FindIndex(this.optionSelector.Options, c => string.Equals(c.Code, countryName, System.StringComparison.OrdinalIgnoreCase));
          if (countryNameIndex >= 0)
          {
            this.optionSelector.SuggestedValue = (countryNameIndex + 1).ToString(CultureInfo.InvariantCulture);
          }
        }
      }

      return this.optionSelector.RequestData(settings, existingAnswer, selectedoption =>
      {
        SetOption(settings, selectedoption);
      });
    }

    public static string GetSelectedCountry(SetupSettings settings)
    {
      ManagementConsoleWizardSettings mcws = settings.SetupConfig.ManagementConsoleWizardSettings;
      // Sources in order: the stored CountryName, then for a config install the config's Country
      // answer, which replaces it even when missing. If the value is still empty, the name of the
      // licence country whose ErpCode equals LicenseCountry is used.
      string countryCode = mcws.CountryName;
      if (settings.InstallFromConfig)
      {
        countryCode = settings.SetupConfig?.Options?.FirstOrDefault(q => string.Equals(q.Code, "Country", System.StringComparison.Ordinal))?.Answer;
      }

      if (string.IsNullOrEmpty(countryCode) && !string.IsNullOrEmpty(mcws.LicenseCountry))
      {
        countryCode = Countries.GetLicenseCountries().FirstOrDefault(c => string.Equals(c.ErpCode, mcws.LicenseCountry))?.Name;
      }

      return countryCode;
    }

    private static void SetOption(SetupSettings settings, Option<Country> option)
    {
      var mcws = settings.SetupConfig.ManagementConsoleWizardSettings;
      var country = option.SelectedValue;
      mcws.CountryCode = country.CountryCode;
      mcws.CountryExitCode = country.ExitCode;
      mcws.CountryName = country.Name;

      // The list is rebuilt unless this is a first installation that already has one. For example,
      // picking a country with exit code 00 and code 44 leaves 44 out and prefixes every other
      // code with 00, so 1 becomes 001, joined by ", ".
      if (settings.SetupType != SetupType.FirstInstallation || mcws.NotAllowedCountryCodes == null)
      {
        string[] notAllowedCountries = Countries.GetAllCodes()
          .Except(new string[] { country.CountryCode })
          .ToArray();

        mcws.NotAllowedCountryCodes = string.Join(", ", notAllowedCountries.Select(c => (country?.ExitCode ?? string.Empty) + c));
      }

      // A licence country given by the config is kept. Otherwise the country's ErpCode is used,
      // falling back to ParentErpCode when ErpCode is null.
      if (!settings.InstallFromConfig || string.IsNullOrEmpty(mcws.LicenseCountry))
      {
        mcws.LicenseCountry = country.ErpCode ?? country.ParentErpCode;
      }
    }

    private static Option<Country>[] GetOptions(SetupSettings settings)
    {
      var continentSetting = settings.SetupConfig.ManagementConsoleWizardSettings.Continent;
      return Countries.AllCountries
        .SelectMany(c => c.Value)
        .Where(c => string.IsNullOrEmpty(continentSetting) || string.Equals(c.Continent, continentSetting, System.StringComparison.Ordinal))
        .Select(c => new Option<Country>()
        {
          Code = c.Name,
          SelectedValue = c,
          Text = c.Name
        }).ToArray();
    }
  }
}
