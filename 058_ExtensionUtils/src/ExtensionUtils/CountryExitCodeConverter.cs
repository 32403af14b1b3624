/*
 * Maintains the NOTALLOWED_COUNTRYCODES parameter, a comma-joined list in which each blocked
 * country code is stored once prefixed with the international exit code and once with '+'. Pure
 * codes are recovered from the '+' forms. RefreshCountryCodes strips whichever prefix each stored
 * code carries and reapplies the current INTERNATIONALPREFIX. A CSV escaping helper sits
 * alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SOLLAVEX.Configuration;

namespace ExtensionUtils
{
  public static class CountryExitCodeConverter {
    private const string AdditionalCodePrefix = "+";

    public static void SetNotAllowedCountryCodes(this IPhoneSystem ps, string[] countryCodes) {
      ps.SetParameter("NOTALLOWED_COUNTRYCODES", JoinNotAllowedCountryCodes(countryCodes));
    }

    private static string[] GetNotAllowedCountryCodes(this IPhoneSystem ps) {
      return SplitNotAllowedCountryCodes(ps.GetRequiredParameterValue("NOTALLOWED_COUNTRYCODES"));
    }

    /// <summary>
    /// Refreshes cached comma-delimited country codes to use new INTERNATIONALPREFIX if it has been changed.
    /// </summary>
    public static void RefreshCountryCodes(IPhoneSystem ps)
    {
      var intCode = ps.GetParameterValue("INTERNATIONALPREFIX");
      // With no international prefix configured, the stored list is left unchanged.
      if (null == intCode)
        return;

      // Strips the exit code or '+', e.g. with prefix "00" the stored "0044,+44" becomes
      // "44","44", and Distinct leaves a single "44". Entries with an older exit code are
      // dropped; their '+' forms still give the codes.
      var codes = GetNotAllowedCountryCodes(ps).Select(c => c.StartsWith(intCode, StringComparison.Ordinal) 
          ? c.Substring(intCode.Length) 
          : (c.StartsWith(AdditionalCodePrefix, StringComparison.Ordinal)
                ? c.Substring(AdditionalCodePrefix.Length)
                : null
          )).Where(c => c != null).Distinct().ToArray();

      codes = ApplyCountryExitCodes(codes, intCode);

      SetNotAllowedCountryCodes(ps, codes);
    }

    /// <summary>
    /// Converts delimited with exit code country codes to codes without exit codes.
    /// </summary>
    public static string[] GetPureNotAllowedCountryCodes(this IPhoneSystem ps, bool returnNullForNullExitCode) {
      if (null == ps.GetParameterValue("INTERNATIONALPREFIX") && returnNullForNullExitCode) {
        return null;
      }

      // Only '+' entries count, e.g. "0044,+44,+1" yields "44","1". With returnNullForNullExitCode
      // false, codes are read even when no prefix is set.
      return GetNotAllowedCountryCodes(ps).Where(c => c.StartsWith(AdditionalCodePrefix, StringComparison.Ordinal)).Select(c => c.Substring(AdditionalCodePrefix.Length)).Distinct().ToArray();
    }

    private static string[] SplitNotAllowedCountryCodes(string joinedCodes) {
      // Drops empty entries and trims whitespace, so " 44,,+1 " gives "44","+1".
      return joinedCodes.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
    }

    /// <summary>
    /// It joins codes with ',' delimiter to use in NOTALLOWED_COUNTRYCODES parameter
    /// </summary>
    public static string JoinNotAllowedCountryCodes(IEnumerable<string> codes) {
      return string.Join(',', codes);
    }

    /// <summary>
    /// Add exit code to the country codes list.
    /// </summary>
    public static string[] ApplyCountryExitCodes(IEnumerable<string> codes, string exitCode) {
      // A null code list gives an empty array. exitCode must be non-null whenever codes are given.
      var result = codes?.Select(c => exitCode + c);
      if (null != result) {
        if (!exitCode.Contains(AdditionalCodePrefix)) {
          // E.g. codes "44","1" with exit code "00" give "0044","001","+44","+1". When the exit
          // code already contains '+', no second set is added, and Union removes any duplicates.
          result = result.Union(codes!.Select(c => AdditionalCodePrefix + c));
        }

        return result.ToArray();
      }

      return Array.Empty<string>();
    }

    /// <summary>
    /// Add exit code to the country codes list.
    /// </summary>
    public static string ApplyCountryExitCodes(string joinedCodes, string exitCode) {
      return JoinNotAllowedCountryCodes(ApplyCountryExitCodes(SplitNotAllowedCountryCodes(joinedCodes), exitCode));
    }

    /// <summary>
    /// Returns the country codes without exit code with the new exit code added.
    /// </summary>
    public static string[] ReplaceCountryExitCodes(this IPhoneSystem ps, string newExitCode) {
      // Returns the rebuilt list without saving it to the parameter.
      return ApplyCountryExitCodes(ps.GetPureNotAllowedCountryCodes(false), newExitCode);
    }

    /// <summary>
    /// Wraps the value in quotes and doubles each inner quote only when it contains a newline,
    /// carriage return, quote or comma, e.g. a"b,c becomes "a""b,c". Null becomes an empty string.
    /// </summary>
    public static string EscapeForCSV(this string str)
    {

      if (null == str)
        return string.Empty;

      bool containsSpecialCharacters = str.Any(x => x == '\n' || x == '\r' || x == '"' || x == ',');

      if (!containsSpecialCharacters)
        return str;

      var ret = new StringBuilder(str.Length);
      ret.Append('"');

      foreach (char c in str)
      {
        ret.Append(c);
        if (c == '"')
        {
          ret.Append('"');
        }
      }

      ret.Append('"');

      return ret.ToString();
    }

  }
}
