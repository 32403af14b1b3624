/*
 * Describes an address-book contact as a record serialized under the contract name Contact,
 * extending XSnapshot. Each text field carries a validator attribute that picks its format rule:
 * short string, long string, phone number or email. The secondary fields also carry a Pbx
 * attribute naming one of ten numbered AddressNumberOrData slots.
 */
using System.Runtime.Serialization;

using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Models
{
    [DataContract(Name = "Contact")]
    public record XContact : XSnapshot
    {
        [DataMember, ShortString()]
        public string? FirstName { get; set; }

        [DataMember, ShortString()]
        public string? LastName { get; set; }

        [DataMember, PhoneNumber()]
        public string? PhoneNumber { get; set; }

        [DataMember, ShortString()]
        public string? CompanyName { get; set; }

        [DataMember, LongString()]
        public string? Tag { get; set; }

        /// <summary>
        /// Slot numbers do not follow declaration order: Mobile2 is slot 0, Email slot 5 and Home
        /// slot 1. A new field must take a slot number that no other property uses.
        /// </summary>
        [DataMember, Pbx(Name = "AddressNumberOrData0"), PhoneNumber()]
        public string? Mobile2 { get; set; }

        [DataMember, Pbx(Name = "AddressNumberOrData5"), Email()]
        public string? Email { get; set; }

        [DataMember, Pbx(Name = "AddressNumberOrData1"), PhoneNumber()]
        public string? Home { get; set; }

        [DataMember, Pbx(Name = "AddressNumberOrData3"), PhoneNumber()]
        public string? Business { get; set; }

        /// <summary>
        /// Other and Title are slots holding free text, so they use ShortString rather than
        /// PhoneNumber.
        /// </summary>
        [DataMember, Pbx(Name = "AddressNumberOrData6"), ShortString()]
        public string? Other { get; set; }

        [DataMember, Pbx(Name = "AddressNumberOrData4"), PhoneNumber()]
        public string? Business2 { get; set; }

        [DataMember, Pbx(Name = "AddressNumberOrData2"), ShortString()]
        public string? Title { get; set; }

        [DataMember, Pbx(Name = "AddressNumberOrData7"), PhoneNumber()]
        public string? BusinessFax { get; set; }

        [DataMember, Pbx(Name = "AddressNumberOrData8"), ShortString()]
        public string? Department { get; set; }

        [DataMember, Pbx(Name = "AddressNumberOrData9"), ShortString()]
        public string? Pager { get; set; }

        /// <summary>
        /// ContactType is the only property marked ConverterIgnore, and it has no validator.
        /// </summary>
        [DataMember, ConverterIgnore()]
        public string? ContactType { get; set; }
    }
}
