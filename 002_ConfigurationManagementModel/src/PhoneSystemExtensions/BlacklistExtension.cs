/*
 * Classifies blocked-number entries by AddedBy: "4" marks console restrictions, and any non-empty
 * value except "0" marks the entry hidden, "4" included.
 */
namespace ConfigurationManagementModel.PhoneSystemExtensions
{
	public static class BlacklistExtension
	{
		public static bool IsConsoleRestrictionsEntry(this SOLLAVEX.Configuration.BlackListEntry entry)
		{
			return entry.AddedBy == "4";
		}

		public static bool IsHiddenEntry(this SOLLAVEX.Configuration.BlackListEntry entry)
		{
			return !string.IsNullOrEmpty(entry.AddedBy) && entry.AddedBy != "0";
		}
	}
}
