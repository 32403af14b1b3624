/*
 * Reports the Microsoft 365 integration state as a provisioning URL, an application id and an
 * exception message, all plain strings that start null.
 */
using System.Runtime.Serialization;

namespace XAPI.Models.Microsoft365
{
    [DataContract(Name = "Microsoft365Status")]
    public class XMicrosoft365Status
    {
        [DataMember]
        public string ProvisionUrl { get; set; }

        [DataMember]
        public string ApplicationId { get; set; }

        [DataMember]
        public string ExceptionMessage { get; set; }
    }
}
