/*
 * Holds a count for each provider; Provider starts empty rather than null.
 */
namespace _torreLin.ERP;

internal class ProviderVsCount
{
    public long Count { get; set; }
    public string Provider { get; set; } = "";
}
