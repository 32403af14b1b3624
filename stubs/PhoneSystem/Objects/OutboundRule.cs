// Stand-in for the configuration object model: an outbound call rule (prefix, groups it applies to).
namespace SOLLAVEX.Configuration;

public class OutboundRule : OMObject, IEnumerable<OutboundRoute>
{
    public string Name { get => Get<string>(); set => Set(value); }

    public string Prefix { get => Get<string>(); set => Set(value); }

    /// <summary>The order the rules are tried in (lower first).</summary>
    public int Priority { get => Get<int>(); set => Set(value); }

    public Group[] DNGroups { get => GetRefs<Group>(); set => SetRefs(value); }

    /// <summary>The lengths of dialed numbers the rule applies to ("10,12-14").</summary>
    public string NumberLengthRanges { get => Get<string>(); set => Set(value); }

    public DNRange[] DNRanges { get => GetChildren<DNRange>(); set => SetChildren(value); }

    /// <summary>A new range for DNRanges (not yet in the rule).</summary>
    public DNRange CreateDNRange() => new();

    /// <summary>How many routes a rule has (tried in order).</summary>
    public int NumberOfRoutes => 5;

    private OutboundRoute[] Routes
    {
        get
        {
            var routes = GetChildren<OutboundRoute>();
            if (routes.Length < NumberOfRoutes)
            {
                SetChildren(routes.Concat(Enumerable.Range(0, NumberOfRoutes - routes.Length).Select(_ => new OutboundRoute())).ToArray());
                routes = GetChildren<OutboundRoute>();
            }
            return routes;
        }
    }

    public OutboundRoute this[int index] => Routes[index];

    public IEnumerator<OutboundRoute> GetEnumerator() => ((IEnumerable<OutboundRoute>)Routes).GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
