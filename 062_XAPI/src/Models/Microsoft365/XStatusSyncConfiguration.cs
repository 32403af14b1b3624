/*
 * Holds the two-way presence mapping between PBX and M365 statuses and checks it through
 * IValidatableObject. Validate walks each binding list separately. It records each source status
 * in a set to catch a source mapped more than once. It then picks an allowed-target table by
 * whether the source counts as available. Results are yielded lazily, so a caller gets every
 * problem, not just the first. Both lists start as empty arrays, so an untouched instance yields
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.Serialization;

namespace XAPI.Models.Microsoft365
{
    [DataContract(Name = "StatusSyncConfiguration")]
    public class XStatusSyncConfiguration : IValidatableObject
    {
        /// <summary>
        /// These are the allowed-target tables: an available source may map only to the matching
        /// available status, and any other source only to the away-type statuses.
        /// </summary>
        private static readonly XSynchronizedM365Profile[] M365AvailableOptions =
        {
            XSynchronizedM365Profile.Available
        };

        private static readonly XSynchronizedM365Profile[] M365AwayOptions =
        {
            XSynchronizedM365Profile.Busy,
            XSynchronizedM365Profile.DoNotDisturb,
            XSynchronizedM365Profile.BeRightBack,
            XSynchronizedM365Profile.Away
        };

        private static readonly XSynchronizedPbxProfile[] PbxAvailableOptions =
        {
            XSynchronizedPbxProfile.Available
        };

        private static readonly XSynchronizedPbxProfile[] PbxAwayOptions =
        {
            XSynchronizedPbxProfile.Away,
            XSynchronizedPbxProfile.OutOfOffice
        };

        [DataMember]
        public bool PBXToM365Busy { get; set; }

        [DataMember]
        public XPbxToM365Binding[] PBXToM365Bindings { get; set; } = Array.Empty<XPbxToM365Binding>();

        [DataMember]
        public XM365ToPbxBinding[] M365ToPbxBindings { get; set; } = Array.Empty<XM365ToPbxBinding>();

        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            var syncedPbxProfiles = new HashSet<XSynchronizedPbxProfile>();
            // Example: the bindings Away→Busy then Away→Away. The second binding finds Away
            // already in the set and yields the duplicate error, then still has its target
            // checked, and that check passes.
            foreach (var binding in PBXToM365Bindings)
            {
                if (syncedPbxProfiles.Contains(binding.From))
                {
                    yield return new ValidationResult($"BRIVOLIA status '{binding.From}' can not be set to several M365 statuses simultaneously.");
                }
                // The add comes after the check, so a third Away binding yields the duplicate
                // error again.
                syncedPbxProfiles.Add(binding.From);

                // Any PBX source other than Available, OutOfOffice included, selects the away
                // table, so Away→Available fails.
                var allowedM365 = binding.From == XSynchronizedPbxProfile.Available ? M365AvailableOptions : M365AwayOptions;
                if (!allowedM365.Contains(binding.To))
                {
                    yield return new ValidationResult($"BRIVOLIA status '{binding.From}' can not be converted to M365 status '{binding.To}'.");
                }
            }

            var syncedM365Profiles = new HashSet<XSynchronizedM365Profile>();
            foreach (var binding in M365ToPbxBindings)
            {
                if (syncedM365Profiles.Contains(binding.From))
                {
                    yield return new ValidationResult($"M365 status '{binding.From}' can not be set to several BRIVOLIA statuses simultaneously.");
                }
                syncedM365Profiles.Add(binding.From);

                // AvailableIdle counts as available here, so it may map only to the PBX Available
                // status.
                bool isAvailable = binding.From == XSynchronizedM365Profile.Available
                    || binding.From == XSynchronizedM365Profile.AvailableIdle;
                var allowedPbx = isAvailable ? PbxAvailableOptions : PbxAwayOptions;
                if (!allowedPbx.Contains(binding.To))
                {
                    yield return new ValidationResult($"M365 status '{binding.From}' can not be converted to BRIVOLIA status '{binding.To}'.");
                }
            }
        }
    }
}
