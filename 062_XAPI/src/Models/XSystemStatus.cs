/*
 * Carries one snapshot of the phone system's state as a serialisable data contract: identity and
 * addresses, extension, trunk and call counts, licence and maintenance, disk, recording, chat and
 * log usage, backup, update and service flags. It holds no logic, so whoever builds the object
 * sets every value, and no count, total or flag is derived from another here. Only members marked
 * DataMember are part of the contract.
 */
using System;
using System.Runtime.Serialization;

namespace XAPI.Models;

/// <summary>
/// The serializer exposes the contract name SystemStatus, not the class name.
/// </summary>
[DataContract(Name = "SystemStatus")]
public class XSystemStatus
{
    /// <summary>
    /// Nullable, so a status can be sent with no Id at all.
    /// </summary>
    [DataMember]
    public int? Id { get; set; }

    [DataMember]
    public string FQDN { get; set; }


    [DataMember]
    public string Version { get; set; }


    [DataMember]
    public bool Activated { get; set; }


    [DataMember]
    public int MaxSimCalls { get; set; }


    [DataMember]
    public int ExtensionsRegistered { get; set; }


    [DataMember]
    public string Ip { get; set; }


    [DataMember]
    public string IpV4 { get; set; }


    [DataMember]
    public string IpV6 { get; set; }


    [DataMember]
    public bool LocalIpValid { get; set; }


    [DataMember]
    public string CurrentLocalIp { get; set; }


    /// <summary>
    /// This is a single string rather than a list, so the producer and the consumer must agree on
    /// how several addresses are separated.
    /// </summary>
    [DataMember]
    public string AvailableLocalIps { get; set; }


    [DataMember]
    public int ExtensionsTotal { get; set; }


    [DataMember]
    public bool HasUnregisteredSystemExtensions { get; set; }


    [DataMember]
    public bool HasNotRunningServices { get; set; }


    [DataMember]
    public int TrunksRegistered { get; set; }


    [DataMember]
    public int TrunksTotal { get; set; }


    [DataMember]
    public int CallsActive { get; set; }


    /// <summary>
    /// A plain int set on its own and not computed here from FreeDiskSpace and TotalDiskSpace, so
    /// the three can disagree unless the producer keeps them in step.
    /// </summary>
    [DataMember]
    public int DiskUsage { get; set; }


    /// <summary>
    /// Unsigned, so disk sizes cannot be negative.
    /// </summary>
    [DataMember]
    public ulong FreeDiskSpace { get; set; }


    [DataMember]
    public ulong TotalDiskSpace { get; set; }


    [DataMember]
    public DateTimeOffset? MaintenanceExpiresAt { get; set; }


    [DataMember]
    public bool Support { get; set; }


    [DataMember]
    public bool LicenseActive { get; set; }


    [DataMember]
    public DateTimeOffset? ExpirationDate { get; set; }


    [DataMember]
    public int OutboundRules { get; set; }


    [DataMember]
    public bool BackupScheduled { get; set; }


    [DataMember]
    public DateTimeOffset? LastBackupDateTime { get; set; }


    [DataMember]
    public string ResellerName { get; set; }


    [DataMember]
    public string LicenseKey { get; set; }


    [DataMember]
    public string ProductCode { get; set; }


    [DataMember]
    public bool IsAuditLogEnabled { get; set; }


    [DataMember]
    public bool IsChatLogEnabled { get; set; }


    [DataMember]
    public ulong RecordingUsedSpace { get; set; }


    /// <summary>
    /// Quota and used space are separate values, and RecordingQuotaReached is its own flag rather
    /// than a comparison of the two.
    /// </summary>
    [DataMember]
    public ulong RecordingQuota { get; set; }


    [DataMember]
    public bool RecordingStopped { get; set; }


    [DataMember]
    public bool VoicemailStopped { get; set; }


    [DataMember]
    public bool VoicemailQuotaReached { get; set; }


    [DataMember]
    public bool DBMaintenanceInProgress { get; set; }


    [DataMember]
    public bool RecordingQuotaReached { get; set; }


    [DataMember]
    public bool IsRecordingArchiveEnabled { get; set; }


    [DataMember]
    public XOperatingSystemType OS { get; set; }


    [DataMember]
    public bool AutoUpdateEnabled { get; set; }


    [DataMember]
    public DateTimeOffset? LastCheckForUpdates { get; set; }

    [DataMember]
    public DateTimeOffset? LastSuccessfulUpdate { get; set; }

    [DataMember]
    public bool RemoteStorageEnabled { get; set; }

    [DataMember]
    public bool RemoteConfigurationRequired { get; set; }

    [DataMember]
    public ulong ChatUsedSpace { get; set; }

    [DataMember]
    public ulong LogUsedSpace { get; set; }
}
