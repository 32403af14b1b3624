/*
 * Lists the chat channel types serialized under ChatType; the members take implicit values zero to
 * four.
 */
using System.Runtime.Serialization;
using XAPI.Models.Reports;

namespace XAPI.Models.Enums
{
	[DataContract(Name = "ChatType")]
	public enum XChatType
	{
		[EnumMember] SMS,
		[EnumMember] LiveChat,
		[EnumMember] Facebook,
		[EnumMember] Internal,
		[EnumMember] RCS
	}
}
