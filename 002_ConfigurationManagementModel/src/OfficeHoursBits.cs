using System;

namespace ConfigurationManagementModel
{
	/// <summary>
	/// Bit flags that can be combined by OR; 8 is not assigned to any member.
	/// </summary>
	[Flags]
	public enum OfficeHoursBits
	{
		GlobalSchedule = 1,
		AutoSwitchProfiles = 2,
		AutoQueueLogOut = 4,
		BlockOutboundCalls = 16
	}
}
