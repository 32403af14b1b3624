/*
 * Defines prefix and digit-length rules for each call category. XCallTypesSettings holds one
 * XCallTypeInfo each for local, national, mobile and international calls, and any of them may be
 * null.
 */
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models.Reports
{
    [DataContract(Name = "CallTypeInfo")]
    public class XCallTypeInfo
    {
        [DataMember]
        [CallTypeRange]
        public string? Prefix { get; set; }

        /// <summary>
        /// Kept as a string like Prefix and checked by the same [CallTypeRange] rule.
        /// </summary>
        [DataMember]
        [CallTypeRange]
        public string? DigitsLength { get; set; }
    }

    [DataContract(Name = "CallTypesSettings")]
    public class XCallTypesSettings
    {
        [DataMember]
        public XCallTypeInfo? Local { get; set; }

        [DataMember]
        public XCallTypeInfo? National { get; set; }

        [DataMember]
        public XCallTypeInfo? Mobile { get; set; }

        [DataMember]
        public XCallTypeInfo? International { get; set; }
    }
}
