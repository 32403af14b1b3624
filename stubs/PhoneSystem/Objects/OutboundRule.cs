// Stand-in for the configuration object model: an outbound call rule (prefix, groups it applies to).
namespace SOLLAVEX.Configuration;

public class OutboundRule : OMObject, IEnumerable<OutboundRoute>
{
    public string Name { get => Get<string>(); set => Set(value); }

    public string Prefix { get => Get<string>(); set => Set(value); }

    public Group[] DNGroups { get => GetRefs<Group>(); set => SetRefs(value); }

    /// <summary>Order among the outbound rules (lower first).</summary>
    public int Priority { get => Get<int>(); set => Set(value); }

    /// <summary>Lengths of the dialled numbers the rule applies to (e.g. "7-11,13").</summary>
    public string NumberLengthRanges { get => Get<string>(); set => Set(value); }

    public DNRange[] DNRanges { get => GetChildren<DNRange>(); set => SetChildren(value); }

    public DNRange CreateDNRange() => new() { Root = Root };

    public OutboundRoute[] OutboundRoutes { get => GetChildren<OutboundRoute>(); set => SetChildren(value); }

    /// <summary>The number of route slots; setting it keeps the first routes and adds empty ones.</summary>
    public int NumberOfRoutes
    {
        get => OutboundRoutes.Length;
        set => OutboundRoutes = OutboundRoutes.Take(value).Concat(Enumerable.Range(0, Math.Max(0, value - OutboundRoutes.Length)).Select(_ => new OutboundRoute { Root = Root })).ToArray();
    }

    /// <summary>The route in slot <paramref name="index"/>; slots up to it are added when the rule has fewer.</summary>
    public OutboundRoute this[int index]
    {
        get
        {
            if (index >= OutboundRoutes.Length)
                NumberOfRoutes = index + 1;
            return OutboundRoutes[index];
        }
    }

    public IEnumerator<OutboundRoute> GetEnumerator() => ((IEnumerable<OutboundRoute>)OutboundRoutes).GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
