/*
 * Immutable value holding a rule name, a caller ID and its in-office destination.
 */
using GenericUtilsNet;
using SOLLAVEX.Configuration;

namespace XAPI.Services.ImportExport
{
    public readonly struct CallerIdRuleData
    {
        public string RuleName { get; init; }

        public string CallerId { get; init; }

        public DestinationStruct InOfficeDest { get; init; }
    }
}
