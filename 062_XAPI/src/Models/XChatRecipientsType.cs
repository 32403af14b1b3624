/*
 * Who receives a group's chats; None is zero.
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "ChatRecipientsType")]
    public enum XChatRecipientsType
    {
        [EnumMember]
        None,
        [EnumMember]
        MyGroupManagers,
        [EnumMember]
        MyGroupAllMembers,
        [EnumMember]
        AllGroupsManagers
    }
}
