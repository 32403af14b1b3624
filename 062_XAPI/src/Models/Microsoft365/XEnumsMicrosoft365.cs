/*
 * Enumerations for Microsoft 365 sync: which kind of directory account to list, and the presence
 * profiles on the Microsoft 365 side and on the phone system side.
 */
using System.Runtime.Serialization;

namespace XAPI.Models.Microsoft365
{
    [DataContract(Name = "TypeOfUser")]
    public enum XTypeOfUser
    {
        [EnumMember] Users,
        [EnumMember] SharedMailboxes,
        [EnumMember] LicensedUsers
    }
    [DataContract(Name = "SynchronizedM365Profile")]
    public enum XSynchronizedM365Profile
    {
        /// <summary>
        /// Numbering starts at 1, so Busy is 2 and InCall is 9; a default zero value matches no
        /// named member.
        /// </summary>
        [EnumMember] Available = 1,
        [EnumMember] Busy,
        [EnumMember] Away,
        [EnumMember] AvailableIdle,
        [EnumMember] BusyIdle,
        [EnumMember] DoNotDisturb,
        [EnumMember] BeRightBack,
        [EnumMember] InMeeting,
        [EnumMember] InCall
    }

    [DataContract(Name = "SynchronizedPbxProfile")]
    public enum XSynchronizedPbxProfile
    {
        /// <summary>
        /// Numbering also starts at 1 (Available 1, OutOfOffice 2, Away 3), so a default zero
        /// matches no named member here either.
        /// </summary>
        [EnumMember] Available = 1,
        [EnumMember] OutOfOffice,
        [EnumMember] Away
    }

}
