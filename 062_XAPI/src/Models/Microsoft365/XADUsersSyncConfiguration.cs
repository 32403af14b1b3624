/*
 * Describes how directory users are synchronized: the user selection and sync type, switches for
 * guests, departments, personal contacts, events, presence, SSO, office phone and photo, the
 * starting extension number, and the nested status mapping. SelectedUsers and
 * StartingExtensionNumber start as empty values, not null, while StatusSyncConfiguration has no
 * default and starts null.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Models.Microsoft365
{
    [DataContract(Name = "ADUsersSyncConfiguration")]
    public class XADUsersSyncConfiguration
    {
        /// <summary>
        /// StringList is given a limit of 10000 entries of at most 255 characters each.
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

        [DataMember]
        public bool SyncGuestUsers { get; set; }

        [DataMember]
        public bool IsSyncDepartments { get; set; }

        [DataMember]
        public bool SyncPersonalContacts { get; set; }

        [DataMember]
        public bool SyncEvents { get; set; }

        [DataMember]
        public bool SetTeamsPresence { get; set; }

        [DataMember]
        public bool EnableSSO { get; set; }

        [DataMember]
        public bool IsSyncOfficePhone { get; set; }

        [DataMember]
        public bool IsSyncPhoto { get; set; }

        [DataMember]
        [ENLNumber]
        public string StartingExtensionNumber { get; set; } = string.Empty;

        /// <summary>
        /// The presence mapping rules are checked in XStatusSyncConfiguration.Validate.
        /// </summary>
        [DataMember]
        [ConverterIgnore]
        public XStatusSyncConfiguration StatusSyncConfiguration { get; set; }
    }
}
