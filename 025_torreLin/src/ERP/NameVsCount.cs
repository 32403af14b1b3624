/*
 * Holds a count for each name; Name starts empty rather than null.
 */
namespace _torreLin.ERP;

internal class NameVsCount
{
    public long Count { get; set; }
    public string Name { get; set; } = "";
}
