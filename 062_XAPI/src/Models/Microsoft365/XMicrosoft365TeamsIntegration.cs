/*
 * Teams direct routing settings: an enable switch, dial plan, area code, SBC host name and TLS
 * ports, the SBC certificate and private key as XConcealedDataFile values, and three more fields
 * marked AuditIgnore. Every member is nullable and starts null.
 */
using _BRIVOLIA.AuditLog;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models.Microsoft365
{
    [DataContract(Name = "Microsoft365TeamsIntegration")]
    public class XMicrosoft365TeamsIntegration
    {
        [DataMember]
        public int? Id { get; set; }

        [DataMember]
        public bool? Enabled { get; set; }

        [DataMember]
        [ShortString]
        public string DialPlanCode { get; set; }

        [DataMember]
        public bool? IsDynamicIP { get; set; }

        [DataMember]
        public bool? IsNativeFQDN { get; set; }

        /// <summary>
        /// The area code must pass both the ShortString and the Digits checks.
        /// </summary>
        [DataMember]
        [ShortString]
        [Digits]
        public string AreaCode { get; set; }

        /// <summary>
        /// Neither TLS port carries a range attribute, so this model accepts any int or null.
        /// </summary>
        [DataMember]
        public int? TlsPortForNativeFQDN { get; set; }

        [DataMember]
        public int? TlsPortForNonNativeFQDN { get; set; }

        /// <summary>
        /// SbcFQDN must pass both the DomainName and the LongString checks.
        /// </summary>
        [DataMember]
        [DomainName]
        [LongString]
        public string SbcFQDN { get; set; }

        [DataMember]
        public XConcealedDataFile SbcCertificate { get; set; }

        [DataMember]
        public XConcealedDataFile SbcPrivateKey { get; set; }

        [DataMember]
        [AuditIgnore]
        public string SbcCertificateExpirationDate { get; set; }

        [DataMember]
        [AuditIgnore]
        public string SipDomain { get; set; }

        [DataMember]
        [AuditIgnore]
        public bool? SecureSipEnabled { get; set; }
    }
}
