/*
 * Value type bundling a prefix string, a name and a double rate; a default instance has null
 * strings.
 */
namespace CallHistoryReceiver;

public struct BillingInfo
{
    public string Prefix { get; init; }
    public string Name { get; init; }
    public double Rate { get; init; }

    public BillingInfo(string prefix, string name, double rate)
    {
        Prefix = prefix;
        Name = name;
        Rate = rate;
    }
}
