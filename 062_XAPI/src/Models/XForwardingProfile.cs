/*
 * Holds one forwarding profile as a record layered on XSnapshot: a name, optional behaviour flags
 * where null means unset, a no-answer timeout, and nested available and away routing objects.
 * Profiles sort by Name through CompareTo. ToString and PrintMembers together produce the standard
 * record text form, with the base snapshot's members listed before this profile's own.
 */
using _BRIVOLIA.AuditLog;
using System;
using System.Runtime.Serialization;
using System.Text;
using XAPI.Filters;
using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Models
{
    /// <summary>
    /// Represents a forwarding profile containing various call forwarding settings and configurations.
    /// </summary>
    [DataContract(Name = "ForwardingProfile")]
    public record XForwardingProfile : XSnapshot, IComparable
    {
        /// <summary>Gets the name of this <see cref="XForwardingProfile"/> entity.</summary>
        [DataMember]
        [Audit]
        [LongString]
        public string Name { get; init; }

        /// <summary>Gets or sets the custom name of this <see cref="XForwardingProfile"/> entity.</summary>
        [DataMember]
        [LongString]
        public string CustomName { get; set; }

        /// <summary>Gets or sets the custom message of this <see cref="XForwardingProfile"/> entity.</summary>
        [DataMember]
        [LongString]
        public string CustomMessage { get; set; }

        /// <summary>Gets or sets a value indicating whether push calls are blocked.</summary>
        [DataMember]
        public Boolean? BlockPushCalls { get; set; }

        /// <summary>Gets or sets a value indicating whether the extension overrides the Ring My Mobile in Web Client setting.</summary>
        [DataMember]
        public Boolean? RingMyMobile { get; set; }

        /// <summary>Gets or sets a value indicating whether an extension can answer multiple calls while on a call.</summary>
        [DataMember]
        public Boolean? AcceptMultipleCalls { get; set; }

        /// <summary>Gets or sets a value indicating if the extension will be automatically logged out of Queue outside office hours.</summary>
        [DataMember]
        public Boolean? OfficeHoursAutoQueueLogOut { get; set; }

        /// <summary>Gets or sets a value indicating whether the extension will stop ringing if the call is answered by an extension belonging to a ring group that the extension is a part of.</summary>
        [DataMember]
        public Boolean? DisableRingGroupCalls { get; set; }

        /// <summary>Gets or sets the seconds of no answer on a ringing extension.</summary>
        [DataMember]
        public Int32? NoAnswerTimeout { get; set; }

        /// <summary>Gets or sets the<see cref="XAvailableRouting"/> info (Status, Routing type and destination to route call to).</summary>
        [DataMember]
        [ConverterIgnore]
        public XAvailableRouting AvailableRoute { get; set; }

        /// <summary>Gets or sets the <see cref="XAwayRouting"/> info (Status, Routing type and destination to route call to).</summary>
        [DataMember]
        [ConverterIgnore]
        public XAwayRouting AwayRoute { get; set; }

        /// <inheritdoc/>
        public int CompareTo(object other)
        {
            // Anything that is not an XForwardingProfile, null included, compares as equal (0)
            // rather than throwing, so mixed collections still sort.
            if (other is XForwardingProfile forwardingProfile)
            {
                // Ordinal order compares character codes and is case-sensitive: "Zeta" sorts
                // before "alpha" because 'Z' is 90 and 'a' is 97. A null Name sorts before any
                // non-null Name.
                return String.CompareOrdinal(Name, forwardingProfile.Name);
            }
            return 0;
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            StringBuilder builder = new();
            builder.Append("XForwardingProfile");
            builder.Append(" { ");
            // PrintMembers here always returns true, so the space is always added, giving text
            // such as "XForwardingProfile { Name = Office, CustomName = , ... }".
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        /// <inheritdoc/>
        protected override bool PrintMembers(StringBuilder builder)
        {
            // The base members are written first, and the separating comma is added only when the
            // base actually wrote something, so the output never starts with a stray comma.
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }
            builder.Append($"{nameof(Name)} = ");
            builder.Append(Name);
            builder.Append($", {nameof(CustomName)} = ");
            builder.Append(CustomName);
            builder.Append($", {nameof(CustomMessage)} = ");
            builder.Append(CustomMessage);
            builder.Append($", {nameof(BlockPushCalls)} = ");
            // Nullable ToString returns an empty string when no value is set, so an unset flag
            // prints as "BlockPushCalls = " with nothing after it.
            builder.Append(BlockPushCalls.ToString());
            builder.Append($", {nameof(RingMyMobile)} = ");
            builder.Append(RingMyMobile.ToString());
            builder.Append($", {nameof(AcceptMultipleCalls)} = ");
            builder.Append(AcceptMultipleCalls.ToString());
            builder.Append($", {nameof(OfficeHoursAutoQueueLogOut)} = ");
            builder.Append(OfficeHoursAutoQueueLogOut.ToString());
            builder.Append($", {nameof(DisableRingGroupCalls)} = ");
            builder.Append(DisableRingGroupCalls.ToString());
            builder.Append($", {nameof(NoAnswerTimeout)} = ");
            builder.Append(NoAnswerTimeout.ToString());
            builder.Append($", {nameof(AvailableRoute)} = ");
            // Append(object) writes the nested routing object's own ToString, and writes nothing
            // when the route is null.
            builder.Append(AvailableRoute);
            builder.Append($", {nameof(AwayRoute)} = ");
            builder.Append(AwayRoute);
            // Returning true tells ToString that members were written, so it adds the space before
            // the closing brace.
            return true;
        }
    }
}
