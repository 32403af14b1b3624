/*
 * Date range presets for reports. Values follow declaration order, so Last30Days is 0, Custom is 3
 * and Last7Days is 8; appending new members keeps existing values stable.
 */
using System.Runtime.Serialization;
using SOLLAVEX.Configuration;

namespace XAPI.Models
{
	[DataContract(Name = "XReportDateRangeType")]
	public enum XReportDateRangeType
	{
		[EnumMember] Last30Days,
		[EnumMember] LastMonth,
		[EnumMember] LastYear,
		[EnumMember] Custom,
		[EnumMember] ThisMonth,
		[EnumMember] ThisYear,
		[EnumMember] Today,
		[EnumMember] Yesterday,
		[EnumMember] Last7Days,
	}

}
