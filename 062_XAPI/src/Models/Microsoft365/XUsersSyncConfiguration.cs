/*
 * User selection used for shared mailbox sync, with the same SelectedUsers, SyncType and IsEnabled
 * members as the directory configuration but none of its feature switches. SelectedUsers starts as
 * an empty array.
 */
using System;
using System.Runtime.Serialization;
using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Models.Microsoft365
{
    [DataContract(Name = "UsersSyncConfiguration")]
    public class XUsersSyncConfiguration
    {
        /// <summary>
        /// StringList is given limits of 10000 entries of 255 characters each.
        /// </summary>
        [DataMember]
        [ConverterIgnore]
        [StringList(10000, 255)]
        public string[] SelectedUsers { get; set; } = Array.Empty<string>();

        [DataMember]
        [ConverterIgnore]
        public XIntegrationSyncType SyncType { get; set; }

        [DataMember]
        public bool IsEnabled { get; set; }
    }
}
