/*
 * Carries a request to create a trunk, serialized as CreateTrunk, and adds cross-field checks
 * through IValidatableObject on top of the attribute checks. Validate demands a Type, the key
 * fields of a default inbound rule when one is given, and ApiKey and AccountSid for TWILIO trunks.
 */
using _BRIVOLIA.Integration.Trunks;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace XAPI.Models
{
    using System;
    using System.Collections.Generic;
    using XAPI.Serialization;
    using XAPI.Validators;

    [DataContract(Name = "CreateTrunk")]
    public class XProvisionTrunk : IValidatableObject
    {
        [DataMember]
        [ConverterIgnore]
        public TrunkType? Type
        {
            get;
            set;
        }

        [ShortString]
        [GatewayName]
        [AlphaNumericString]
        [DataMember]
        public string? Name
        {
            get;
            set;
        }

        [DataMember]
        [ConverterIgnore]
        public XTwilioPhoneNumber[]? PhoneNumbers
        {
            get;
            set;
        }

        [ShortString]
        [DataMember]
        public string? ApiKey
        {
            get;
            set;
        }

        [ShortString]
        [DataMember]
        public string? AccountSid
        {
            get;
            set;
        }

        [DataMember]
        [ConverterIgnore]
        public XInboundRule? DefaultRule
        {
            get;
            set;
        }

        [DataMember]
        [ConverterIgnore]
        public XUserGroup[]? Groups
        {
            get;
            // init lets Groups be set only while the object is being created, such as in an object
            // initializer, and not changed afterwards.
            init;
        }

        /// <summary>
        /// Reports at most one failure: each check returns a single result tagged
        /// WARNINGS.XAPI.REQUIRED with the missing member's name, so later checks do not run. For
        /// example, a TWILIO trunk with no DefaultRule and empty ApiKey and AccountSid yields only
        /// the ApiKey result.
        /// </summary>
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            if (!this.Type.HasValue)
                return new[] { new ValidationResult("WARNINGS.XAPI.REQUIRED", new string[] { "Type" }) };

            var defaultRule = this.DefaultRule;
            
            // The rule's fields are checked only when a rule is present; a null DefaultRule
            // passes, and its checks run in the order CallType, OfficeHoursDestination, Condition.
            if (defaultRule != null)
            {
                if (!defaultRule.CallType.HasValue)
                    return new[] { new ValidationResult("WARNINGS.XAPI.REQUIRED", new string[] { "CallType" }) };
                else if (defaultRule.OfficeHoursDestination == null)
                    return new[] { new ValidationResult("WARNINGS.XAPI.REQUIRED", new string[] { "OfficeHoursDestination" }) };
                else if (!defaultRule.Condition.HasValue)
                    return new[] { new ValidationResult("WARNINGS.XAPI.REQUIRED", new string[] { "Condition" }) };
            }

            if (this.Type == TrunkType.Twilio)
            {
                if (string.IsNullOrEmpty(this.ApiKey))
                    return new[] { new ValidationResult("WARNINGS.XAPI.REQUIRED", new string[] { "ApiKey" }) };
                else if (string.IsNullOrEmpty(this.AccountSid))
                    return new[] { new ValidationResult("WARNINGS.XAPI.REQUIRED", new string[] { "AccountSid" }) };
            }

            // An empty array, not null, signals that every check passed.
            return Array.Empty<ValidationResult>();
        }
    }
}
