/*
 * Schedule periods, from Daily (zero) to Immediate (four).
 */
namespace ConfigurationManagementModel
{
	public enum ScheduleType
	{
		Daily = 0,
		Weekly = 1,
		Monthly = 2,
		Hourly = 3,
		Immediate = 4,
		EveryHours = Hourly,
	}
}
