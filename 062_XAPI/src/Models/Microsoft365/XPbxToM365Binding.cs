/*
 * Maps one PBX status to one M365 status; validation lets Available map only to Available, and
 * other sources only to Busy, DoNotDisturb, BeRightBack or Away.
 */
using System.Runtime.Serialization;

namespace XAPI.Models.Microsoft365
{
    [DataContract(Name = "PbxToM365Binding")]
    public class XPbxToM365Binding
    {
        [DataMember]
        public XSynchronizedPbxProfile From { get; set; }

        [DataMember]
        public XSynchronizedM365Profile To { get; set; }
    }
}
