/*
 * Holds one call-routing rule as plain init-only data: its name, mask, condition type, in-office
 * and out-of-office destinations, holiday flag and schedule.
 */
namespace XAPI.Services.ImportExport;

using SOLLAVEX.Configuration;

public struct RuleData
{
    public string RuleName { get; init; }

    public string Mask { get; init; }

    public RuleConditionType ConditionType { get; init; }

    public DestinationStruct InOfficeDest { get; init; }

    public DestinationStruct OutOfOfficeDest { get; init; }

    public bool setHolidayDestination { get; init; }

    public Schedule schedule { get; init; }
}
