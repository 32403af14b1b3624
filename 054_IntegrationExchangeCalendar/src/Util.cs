/*
 * Reads trimmed phone-system configuration values, falling back to a default when a value is
 * absent, and derives the EWS endpoint from the configured OWA address.
 */
using System.Text.RegularExpressions;

namespace Integration.Exchange.Calendar
{
    public static class Util
    {
        private static readonly Regex ExchangeUrlRegex = new(@"(?<!/)/owa", RegexOptions.IgnoreCase);

        public static string GetStringParameter(string name, string defaultValue = "")
        {
            string value = SOLLAVEX.Configuration.PhoneSystem.Root.GetParameterValue(name);
            return value == null ? defaultValue : value.Trim();
        }

        public static string GetOwaExchangeUrl()
        {
            return GetStringParameter("CDM_EX_URL", "");
        }

        public static string GetExchangeUrl()
        {
            // Every "/owa", in any case, that is not preceded by another slash is replaced, so a
            // value ending in "/owa" becomes ".../ews/exchange.asmx", while "//owa" is left alone.
            return ExchangeUrlRegex.Replace(GetStringParameter("CDM_EX_URL", ""), "/ews/exchange.asmx");
        }
    }
}
