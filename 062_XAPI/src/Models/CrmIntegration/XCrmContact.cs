/*
 * Flat CRM contact record: name, email, company, title and department, contact and photo URLs, a
 * contact type, several phone, fax and pager numbers, and raw data text. Every string carries
 * ShortString and starts null. ContactType is a nullable enum with no string check.
 */
using System.Runtime.Serialization;
using Integration.Crm.Engine;
using XAPI.Validators;

namespace XAPI.Models.CrmIntegration
{
    [DataContract(Name = "CrmContact")]
    public class XCrmContact
    {
        [DataMember]
        [ShortString]
        public string FirstName { get; set; }

        [DataMember]
        [ShortString]
        public string LastName { get; set; }

        [DataMember]
        [ShortString]
        public string Email { get; set; }

        [DataMember]
        [ShortString]
        public string ContactUrl { get; set; }

        [DataMember]
        [ShortString]
        public string CompanyName { get; set; }

        [DataMember]
        [ShortString]
        public string PhotoUrl { get; set; }

        /// <summary>
        /// Null leaves the contact type unset.
        /// </summary>
        [DataMember]
        public ContactType? ContactType { get; set; }

        /// <summary>
        /// Phone numbers are held as separate named fields, two each for business and mobile,
        /// rather than as a list.
        /// </summary>
        [DataMember]
        [ShortString]
        public string PhoneBusiness { get; set; }

        [DataMember]
        [ShortString]
        public string PhoneBusiness2 { get; set; }

        [DataMember]
        [ShortString]
        public string PhoneHome { get; set; }

        [DataMember]
        [ShortString]
        public string Title { get; set; }

        [DataMember]
        [ShortString]
        public string PhoneMobile { get; set; }

        [DataMember]
        [ShortString]
        public string PhoneMobile2 { get; set; }

        [DataMember]
        [ShortString]
        public string PhoneOther { get; set; }

        [DataMember]
        [ShortString]
        public string FaxBusiness { get; set; }

        [DataMember]
        [ShortString]
        public string Department { get; set; }

        [DataMember]
        [ShortString]
        public string Pager { get; set; }

        /// <summary>
        /// Raw data goes through the same ShortString check as the short fields.
        /// </summary>
        [DataMember]
        [ShortString]
        public string ContactRawData { get; set; }
    }
}
