/*
 * Failover settings in which every member is nullable, so callers can send only the values they
 * change. Because the type is a record, two instances compare equal when all their values match.
 */
using ConfigurationManagementModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models.Backups
{
    [DataContract(Name = "BackupFailoverSettings")]
    public record XBackupFailoverSettings
    {
        [DataMember]
        public bool? Enabled { get; set; }
        [DataMember]
        public FailoverMode? Mode { get; set; }
        [IpAddress]
        [DataMember]
        public string? RemoteServer { get; set; }
        [DataMember]
        public bool? TestSIPServer { get; set; }
        [DataMember]
        public bool? TestWebServer { get; set; }
        [DataMember]
        public bool? TestTunnel { get; set; }
        /// <summary>
        /// The upper bound 48 * 60 * 60 evaluates to 172800, the number of seconds in 48 hours;
        /// zero is allowed.
        /// </summary>
        [Range(0, 48 * 60 * 60)]
        [DataMember]
        public int? Interval { get; set; }
        [DataMember]
        public FailoverCondition? Condition { get; set; }
        [DataMember]
        [ValidFilename]
        public string? PreStartScript { get; set; }
        [DataMember]
        [ValidFilename]
        public string? PostStartScript { get; set; }
    }
}
