/*
 * Preset and custom date ranges for reports, serialized by name under the contract name
 * XReportDateRangeType.
 */
using System.Runtime.Serialization;

namespace _BRIVOLIA.Reports.Models
{
	[DataContract(Name = "XReportDateRangeType")]
	public enum XReportDateRangeType
	{
		[EnumMember]
		Last30Days,
		[EnumMember]
		LastMonth,
		[EnumMember]
		LastYear,
		[EnumMember]
		Custom,
		[EnumMember]
		ThisMonth,
		[EnumMember]
		ThisYear,
		[EnumMember]
		Today,
		[EnumMember]
		Yesterday,
		[EnumMember]
		Last7Days
	}
}
