/*
 * Which users a directory integration synchronizes: all, all but the selected ones, or only the selected ones.
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "IntegrationSyncType")]
    public enum XIntegrationSyncType
    {
        [EnumMember]
        SyncAllUsers,
        [EnumMember]
        SyncAllUsersExceptSelected,
        [EnumMember]
        SyncSelected
    }
}
