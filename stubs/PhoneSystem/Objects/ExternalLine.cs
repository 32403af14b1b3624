// Stand-in for the configuration object model: an external line (trunk) through a gateway, with
// its inbound rules.
namespace SOLLAVEX.Configuration;

public class ExternalLine : DN
{
    /// <summary>Authentication id (user) of the line at its provider.</summary>
    public string AuthID { get => Get<string>(); set => Set(value); }

    public string AuthPassword { get => Get<string>(); set => Set(value); }

    public int SimultaneousCalls { get => Get<int>(); set => Set(value); }

    public DirectionType Direction { get => Get<DirectionType>(); set => Set(value); }

    public Gateway Gateway { get => GetRef<Gateway>(); set => SetRef(value); }

    /// <summary>The numbers (DIDs) the line receives calls for, comma-separated.</summary>
    public string DIDNumbers { get => Get<string>() ?? ""; set => Set(value); }

    /// <summary>The line is registered at its provider (as the core reports it).</summary>
    public new bool IsRegistered { get => Get<bool>(); set => Set(value); }

    /// <summary>The line's own number (outbound caller id).</summary>
    public string ExternalNumber { get => Get<string>(); set => Set(value); }

    /// <summary>A new rule of the line (set it into RoutingRules to keep it).</summary>
    public ExternalLineRule CreateRoutingRule() => new() { Line = this };

    /// <summary>Setting it replaces the line's rules at its Save: the rules not given are deleted.</summary>
    public ExternalLineRule[] RoutingRules
    {
        get => ID == 0 ? [] : Root.GetAll<ExternalLineRule>().Where(r => r.Line?.ID == ID).Select(r => Track(r)).ToArray();
        set
        {
            var kept = (value ?? []).Where(r => r.ID != 0).Select(r => r.ID).ToHashSet();
            DeleteOnSave(RoutingRules.Where(r => !kept.Contains(r.ID)));
            foreach (var rule in value ?? []) rule.Line = this;
            AttachOnSave(value ?? []);
        }
    }

    public string OutboundCallerID { get => Get<string>(); set => Set(value); }

    /// <summary>The line's rules followed by <paramref name="count"/> new ones (ID 0), saved when given back to RoutingRules.</summary>
    public ExternalLineRule[] AppendRules(int count)
    {
        var added = Enumerable.Range(0, count).Select(_ => CreateRoutingRule()).ToArray();
        return [.. RoutingRules, .. added];
    }
}
