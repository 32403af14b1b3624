/*
 * One contact found in a customer-record service. It holds names, company, title, department,
 * email, links, contact type, several phone fields and the raw data the contact was built from.
 * GetAllPhoneNumbers lists the filled phone fields, and HasName tells whether the contact has
 * anything that can be shown as a name.
 */
using System.Collections.Generic;

namespace Integration.Crm.Engine
{
    public class CrmSearchResult
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string ContactUrl { get; set; }
        public string CompanyName { get; set; }
        public string PhotoUrl { get; set; }
        public ContactType ContactType { get; set; }
        public string PhoneBusiness { get; set; }
        public string PhoneBusiness2 { get; set; }
        public string PhoneHome { get; set; }
        public string PhoneMobile { get; set; }
        public string PhoneMobile2 { get; set; }
        public string PhoneOther { get; set; }
        public string FaxBusiness { get; set; }
        public string Pager { get; set; }
        public string ContactRawData { get; set; }
        public string Title { get; set; }
        public string Department { get; set; }

        /// <summary>
        /// Lazily yields each non-empty number in a fixed order: business, business 2, home,
        /// mobile, mobile 2, other, business fax, pager. Duplicates are not removed, and the fax
        /// and pager count as numbers. A contact with only PhoneMobile and Pager set yields those
        /// two, mobile first.
        /// </summary>
        public IEnumerable<string> GetAllPhoneNumbers()
        {

            if (!string.IsNullOrEmpty(PhoneBusiness))
            {
                yield return PhoneBusiness;
            }

            if (!string.IsNullOrEmpty(PhoneBusiness2))
            {
                yield return PhoneBusiness2;
            }

            if (!string.IsNullOrEmpty(PhoneHome))
            {
                yield return PhoneHome;
            }

            if (!string.IsNullOrEmpty(PhoneMobile))
            {
                yield return PhoneMobile;
            }

            if (!string.IsNullOrEmpty(PhoneMobile2))
            {
                yield return PhoneMobile2;
            }

            if (!string.IsNullOrEmpty(PhoneOther))
            {
                yield return PhoneOther;
            }

            if (!string.IsNullOrEmpty(FaxBusiness))
            {
                yield return FaxBusiness;
            }

            if (!string.IsNullOrEmpty(Pager))
            {
                yield return Pager;
            }
        }

        /// <summary>
        /// A company name alone is enough, so a contact with only CompanyName set returns true.
        /// </summary>
        public bool HasName()
        {
            return (!string.IsNullOrEmpty(FirstName) || !string.IsNullOrEmpty(LastName) || !string.IsNullOrEmpty(CompanyName));
        }
    }
}
