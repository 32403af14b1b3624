/*
 * Defines the time windows a rule can apply to, such as all hours, office hours, specific hours or
 * break time, with fixed protobuf numbers.
 */
using System.ComponentModel.DataAnnotations;

namespace MyPhone.Notifications
{
    [ProtoBuf.ProtoContract(Name = @"HoursType")]
    public enum HoursType
    {

        /// <summary>
        /// Numbering starts at 1, so no member matches 0, which is the default of an unset
        /// HoursType.
        /// </summary>
        [ProtoBuf.ProtoEnum(Name = @"AllHours", Value = 1)]
        AllHours = 1,
        [ProtoBuf.ProtoEnum(Name = @"OfficeHours", Value = 2)]
        OfficeHours = 2,
        [ProtoBuf.ProtoEnum(Name = @"OutOfOfficeHours", Value = 3)]
        OutOfOfficeHours = 3,
        [ProtoBuf.ProtoEnum(Name = @"SpecificHours", Value = 4)]
        SpecificHours = 4,
        [ProtoBuf.ProtoEnum(Name = @"SpecificHoursExcludingHolidays", Value = 5)]
        SpecificHoursExcludingHolidays = 5,
        [ProtoBuf.ProtoEnum(Name = @"OutOfSpecificHours", Value = 6)]
        OutOfSpecificHours = 6,
        [ProtoBuf.ProtoEnum(Name = @"OutOfSpecificHoursIncludingHolidays", Value = 7)]
        OutOfSpecificHoursIncludingHolidays = 7,
        /// <summary>
        /// Never is 8 but is not the last member, because BreakTime follows at 9. Code must not
        /// treat Never as the upper bound.
        /// </summary>
        [ProtoBuf.ProtoEnum(Name = @"Never", Value = 8)]
        Never = 8,
        [ProtoBuf.ProtoEnum(Name = @"BreakTime", Value = 9)]
        BreakTime = 9
    }

    /// <summary>The protocol's hours types and the configuration's kinds of rule hours, by name.</summary>
    internal static class HoursTypes
    {
        internal static SOLLAVEX.Configuration.RuleHoursType ToRule(HoursType type) => Enum.Parse<SOLLAVEX.Configuration.RuleHoursType>(type.ToString());

        internal static HoursType FromRule(SOLLAVEX.Configuration.RuleHoursType type) => type switch
        {
            SOLLAVEX.Configuration.RuleHoursType.Open => HoursType.AllHours,
            SOLLAVEX.Configuration.RuleHoursType.OfficeHours => HoursType.OfficeHours,
            SOLLAVEX.Configuration.RuleHoursType.OutOfHours => HoursType.OutOfOfficeHours,
            SOLLAVEX.Configuration.RuleHoursType.Custom => HoursType.SpecificHours,
            _ => Enum.TryParse<HoursType>(type.ToString(), out var named) ? named : HoursType.AllHours,
        };
    }
}
