/*
 * Reads phone-system parameters to report whether Exchange calendar sync is on (flag equals "1")
 * and whether contact sync has a URL.
 */
using SOLLAVEX.Configuration;

namespace Integration.Microsoft365
{
	public static class Microsoft365Utils
	{
		public static bool IsExchangeCalendarSyncConfigured(this IPhoneSystem ps)
		{
			return ps.GetParameterValue("CDM_EX_CAL_ENABLED") == "1";
		}

		public static bool IsExchangeContactSyncConfigured(this IPhoneSystem ps)
		{
			return !string.IsNullOrEmpty(ps.GetParameterValue("CDM_EX_URL"));
		}
	}
}
