/*
 * Immutable billing rate with country, dialing prefix and rate, plus the stored id;
 * CallCostService sets ReadOnly for id 0.
 */
using GenericUtilsNet;
using SOLLAVEX.Configuration;

namespace ExtensionUtils.CallCosts
{
    public class CallCost
    {
        public string CountryName { get; init; }
        public string Prefix { get; init; }
        public decimal Rate { get; init; }

        public int? Id { get; init; }
        public bool ReadOnly { get; init; }
        public bool invalid { get; init; }
    }
}
