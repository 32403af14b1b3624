/*
 * Top-level Microsoft 365 integration settings: the application and tenant identifiers, plus
 * separate sync settings for directory users and shared mailboxes. Both nested configurations are
 * created on construction, so they start non-null.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models.Microsoft365
{
    [DataContract(Name = "Microsoft365Integration")]
    public class XMicrosoft365Integration
    {
        [DataMember]
        public int? Id { get; set; }

        [DataMember]
        [ShortString]
        public string ApplicationId { get; set; } = string.Empty;

        [DataMember]
        [ShortString]
        public string TenantId { get; set; } = string.Empty;

        /// <summary>
        /// This member is serialized under the name AdUsers, not ADUsers.
        /// </summary>
        [DataMember(Name = "AdUsers")]
        public XADUsersSyncConfiguration ADUsers { get; set; } = new XADUsersSyncConfiguration();

        [DataMember]
        public XUsersSyncConfiguration SharedMailboxesSync { get; set; } = new XUsersSyncConfiguration();
    }
}
