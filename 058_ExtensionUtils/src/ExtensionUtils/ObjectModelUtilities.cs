/*
 * Phone system lookups: the next free number for a tenant, the configured country, and whether
 * failover is enabled and in passive or active state, read from the enabled and state attributes
 * of the INST_FAILOVER_OPTIONS XML.
 */
using GenericUtilsNet.Directories;
using System;
using SOLLAVEX.Configuration;

namespace ExtensionUtils
{
	public static class ObjectModelUtilities
	{
		public static string GetNextAvDnNo(Tenant tenant, string sugNo)
		{
			//Normalize length based on maximum length
			int maxLength = PhoneSystem.Root.GetENL();
			// A suggested number longer than the maximum is cut from the right, e.g. 12345 with a
			// maximum of 3 becomes 123.
			if (sugNo.Length > maxLength)
				sugNo = sugNo.Substring(0, maxLength);

			return tenant.GetNextAvailableDN(sugNo, maxLength);
		}

		public static Country GetMyCountry()
		{
			var country = PhoneSystem.Root.GetParameterValue("COUNTRYINDEXNAME");
			return Countries.GetCountry(country);
		}

		public static bool IsInPassiveMode()
		{
			var settings = PhoneSystem.Root.GetParameterValue("INST_FAILOVER_OPTIONS");
			if (!string.IsNullOrEmpty(settings))
			{
				var xmlDoc = GenericUtilsNet.SafeXDocument.Parse(settings);
				if (xmlDoc?.Root != null)
				{
					var enabled = xmlDoc.Root.Attribute("enabled")?.Value ?? "False";
					// A missing enabled attribute counts as disabled; a value other than true or
					// false makes bool.Parse throw.
					if (bool.Parse(enabled))
					{
						var state = xmlDoc.Root.Attribute("state")?.Value ?? "";
						// Compared ignoring case, so PASSIVE matches; IsInActiveMode does the same
						// for active.
						return state.Equals("passive", StringComparison.OrdinalIgnoreCase);
					}
				}
			}
			return false;
		}
		public static bool IsInActiveMode()
		{
			var settings = PhoneSystem.Root.GetParameterValue("INST_FAILOVER_OPTIONS");
			if (!string.IsNullOrEmpty(settings))
			{
				var xmlDoc = GenericUtilsNet.SafeXDocument.Parse(settings);
				if (xmlDoc?.Root != null)
				{
					var enabled = xmlDoc.Root.Attribute("enabled")?.Value ?? "False";
					if (bool.Parse(enabled))
					{
						var state = xmlDoc.Root.Attribute("state")?.Value ?? "";
						return state.Equals("active", StringComparison.OrdinalIgnoreCase);
					}
				}
			}
			return false;
		}
	}
}
