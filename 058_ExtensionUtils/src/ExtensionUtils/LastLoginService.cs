/*
 * Keeps a last-login time per group in S_LASTLOGIN statistics: ReportLogin stamps the current UTC
 * time on every group of an extension, and GetGroupLastLogin reads one group's value back.
 */
using ExtensionUtils;
using SOLLAVEX.Configuration;

namespace ExtensionUtils;

class LastLoginService(IPhoneSystem phoneSystem) : ILastLoginService
{
	private const string LastLoginStateName = "S_LASTLOGIN";

	public DateTimeOffset? GetGroupLastLogin(string groupNumber)
	{
		using var state = phoneSystem.CreateStatistics(LastLoginStateName, groupNumber);
		var dateString = state["pv_logintime"];
		// An empty or unparsable stored value gives null.
		if (!string.IsNullOrEmpty(dateString) && DateTimeOffset.TryParse(dateString, out var d))
			return d;
		return null;
	}

	public void ReportLogin(string extensionNumber)
	{
		using var dn = phoneSystem.GetDNByNumber(extensionNumber);
		// Numbers that don't belong to an extension are ignored.
		if (dn is not Extension extension)
			return;

		// The round-trip format lets GetGroupLastLogin parse back the exact instant with its
		// offset; one string is shared by all groups.
		var t = DateTimeOffset.UtcNow.ToString("o");
		foreach(var group in extension.Groups)
		{
			using var state = phoneSystem.CreateStatistics(LastLoginStateName, group.Number);
			state["pv_logintime"] = t;
			state.update();
		}
	}
}
