/*
 * Maps one M365 presence status to one PBX status; validation lets Available or AvailableIdle map
 * only to Available, and other sources only to Away or OutOfOffice.
 */
using System.Runtime.Serialization;
using _BRIVOLIA.AuditLog;
using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Models.Microsoft365
{
    [DataContract(Name = "M365ToPbxBinding")]
    public class XM365ToPbxBinding
    {
        [DataMember]
        public XSynchronizedM365Profile From { get; set; }

        [DataMember]
        public XSynchronizedPbxProfile To { get; set; }
    }
}
