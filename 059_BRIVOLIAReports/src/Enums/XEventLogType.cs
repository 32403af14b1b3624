/*
 * Event log severities, serialized by name under the contract name EventLogType.
 */
using System.Runtime.Serialization;

namespace _BRIVOLIA.Reports.Enums
{
	[DataContract(Name = "EventLogType")]
	public enum XEventLogType
	{
		/// <summary>
		/// The numbers are explicit and do not follow declaration order: Error is 1, Warning is 2
		/// and Info is 4.
		/// </summary>
		[EnumMember]
		Info = 4,

		[EnumMember]
		Error = 1,

		[EnumMember]
		Warning = 2
	}
}
