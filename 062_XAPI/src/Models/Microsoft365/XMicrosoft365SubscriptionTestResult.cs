/*
 * Result of testing Microsoft 365 subscription availability for an FQDN, with a flag for the
 * outcome and a message string, serialized as Microsoft365SubscriptionTestResult.
 */
using System.Runtime.Serialization;

namespace XAPI.Models.Microsoft365
{
    [DataContract(Name = "Microsoft365SubscriptionTestResult")]
    public class XMicrosoft365SubscriptionTestResult
    {
        [DataMember]
        public string Fqdn { get; set; }

        [DataMember]
        public bool IsSubscriptionAvailable { get; set; }

        [DataMember]
        public string ExceptionMessage { get; set; }
    }
}
