/*
 * Chat channel kinds, serialized by member name under the contract name ChatType.
 */
using System.Runtime.Serialization;

namespace _BRIVOLIA.Reports.Enums
{
	[DataContract(Name = "ChatType")]
	public enum XChatType
	{
		[EnumMember]
		SMS,
		[EnumMember]
		LiveChat,
		[EnumMember]
		Facebook,
		[EnumMember]
		Internal,
        [EnumMember]
        RCS
    }
}
