/*
 * Reports a system service's status, resource figures and which control actions are allowed, keyed
 * by Name. XServiceManageOptions carries the list of service names that a manage request applies
 * to.
 */
using _BRIVOLIA.ServiceManager;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models.Services
{
    [DataContract(Name = "ServiceInfo")]
    public class XServiceInfo
    {
        [DataMember]
        [Key]
        public string Name { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public ServiceStatus Status { get; set; }

        [DataMember]
        public ulong MemoryUsed { get; set; }

        [DataMember]
        public uint CpuUsage { get; set; }

        [DataMember]
        public ulong ThreadCount { get; set; }

        [DataMember]
        public ulong HandleCount { get; set; }

        [DataMember]
        public bool StartStopEnabled { get; set; }

        [DataMember]
        public bool RestartEnabled { get; set; }
    }
    /// <summary>
    /// Unlike XServiceInfo, this class has no data contract attributes. ServiceNames defaults to an
    /// empty array.
    /// </summary>
    public class XServiceManageOptions
    {
        [Required]
        [StringList(16, 255)]
        public string[] ServiceNames { get; set; } = [];
    }
}
