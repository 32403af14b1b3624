using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using PhoneNumbers;

namespace GenericUtilsNet.Directories
{
    /// <summary>
    /// The countries by continent, with their calling codes and international prefixes taken
    /// from the libphonenumber metadata, and the international networks (+800, +870, ...).
    /// </summary>
    public static class Countries
    {
        /// <summary>
        /// Number of batches of country codes that were added to the blocked list after
        /// installation (see CURRENT_COUNTRIES_VERSION): 1 added +383, 2 the international
        /// networks and shared-code territories.
        /// </summary>
        public const int Version = 2;

        public const string InternationalNetworks = "International Networks";

        private static readonly Dictionary<string, string> ContinentOfRegion = new[]
        {
            ("Africa", "AC AO BF BI BJ BW CD CF CG CI CM CV DJ DZ EG EH ER ET GA GH GM GN GQ GW KE KM LR LS LY MA MG ML MR MU MW MZ NA NE NG RE RW SC SD SH SL SN SO SS ST SZ TA TD TG TN TZ UG YT ZA ZM ZW"),
            ("Asia", "AE AF AM AZ BD BH BN BT CC CN CX GE HK ID IL IN IO IQ IR JO JP KG KH KP KR KW KZ LA LB LK MM MN MO MV MY NP OM PH PK PS QA SA SG SY TH TJ TL TM TR TW UZ VN YE"),
            ("Europe", "AD AL AT AX BA BE BG BY CH CY CZ DE DK EE ES FI FO FR GB GG GI GR HR HU IE IM IS IT JE LI LT LU LV MC MD ME MK MT NL NO PL PT RO RS RU SE SI SJ SK SM UA VA XK"),
            ("North America", "AG AI AW BB BL BM BQ BS BZ CA CR CU CW DM DO GD GL GP GT HN HT JM KN KY LC MF MQ MS MX NI PA PM PR SV SX TC TT US VC VG VI"),
            ("South America", "AR BO BR CL CO EC FK GF GY PE PY SR UY VE"),
            ("Oceania", "AS AU CK FJ FM GU KI MH MP NC NF NR NU NZ PF PG PW SB TK TO TV UM VU WF WS"),
        }.SelectMany(c => c.Item2.Split(' ').Select(r => (Region: r, Continent: c.Item1)))
         .ToDictionary(x => x.Region, x => x.Continent);

        private static readonly Lazy<Dictionary<string, Country[]>> _all = new(Load);

        /// <summary>The countries of each continent, by name.</summary>
        public static Dictionary<string, Country[]> AllCountries => _all.Value;

        /// <summary>The country with this name (case ignored), or null.</summary>
        public static Country GetCountry(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            return AllCountries.Values.SelectMany(c => c).FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Every calling code of the directory, the shared-code ones included, each once.</summary>
        public static IEnumerable<string> GetAllCodes()
        {
            return AllCountries.Values.SelectMany(c => c)
                .SelectMany(c => new[] { c.CountryCode }.Concat(c.CountryCodes))
                .Distinct();
        }

        /// <summary>The countries a licence can name (those with an ERP code).</summary>
        public static IEnumerable<Country> GetLicenseCountries()
        {
            return AllCountries.Values.SelectMany(c => c).Where(c => !string.IsNullOrEmpty(c.ErpCode));
        }

        private static Dictionary<string, Country[]> Load()
        {
            var util = PhoneNumberUtil.GetInstance();
            var countries = new List<Country>();
            foreach (var region in util.GetSupportedRegions())
            {
                var metadata = util.GetMetadataForRegion(region);
                var code = util.GetCountryCodeForRegion(region).ToString(CultureInfo.InvariantCulture);
                countries.Add(new Country
                {
                    Name = RegionName(region),
                    Continent = ContinentOfRegion.TryGetValue(region, out var continent) ? continent : "Other",
                    CountryCode = code,
                    CountryCodes = metadata.MainCountryForCode || string.IsNullOrEmpty(metadata.LeadingDigits)
                        ? new[] { code }
                        : metadata.LeadingDigits.Split('|').Where(d => d.All(char.IsDigit)).Select(d => code + d).DefaultIfEmpty(code).ToArray(),
                    ExitCode = ExitCode(metadata),
                    ErpCode = region,
                });
            }
            foreach (var network in util.GetSupportedGlobalNetworkCallingCodes())
            {
                var code = network.ToString(CultureInfo.InvariantCulture);
                countries.Add(new Country
                {
                    Name = $"{InternationalNetworks} +{code}",
                    Continent = InternationalNetworks,
                    CountryCode = code,
                    CountryCodes = new[] { code },
                });
            }
            return countries
                .GroupBy(c => c.Continent)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.OrderBy(c => c.Name, StringComparer.Ordinal).ToArray());
        }

        private static string ExitCode(PhoneMetadata metadata)
        {
            var prefix = metadata.HasPreferredInternationalPrefix ? metadata.PreferredInternationalPrefix : metadata.InternationalPrefix;
            // "8~10" (wait for a tone) dials 810; a pattern such as "00(?:[13-58]|...)" gives its fixed leading digits
            return Regex.Match((prefix ?? string.Empty).Replace("~", string.Empty), @"^\d+").Value;
        }

        private static string RegionName(string region)
        {
            try
            {
                return new RegionInfo(region).EnglishName;
            }
            catch (ArgumentException)
            {
                return region switch { "AC" => "Ascension Island", "EH" => "Western Sahara", "TA" => "Tristan da Cunha", _ => region };
            }
        }
    }
}
