// Stand-in for the configuration object model: a reference to a DN kept by number, read as the
// DN's current record on demand.
namespace SOLLAVEX.Configuration;

public class DNRef
{
    public DNRef(string number) => Number = number;

    public string Number { get; }

    /// <summary>The DN's current record; null when no DN has the number.</summary>
    public DN GetFullSnapshot() => PhoneSystem.Root.GetDNByNumber(Number);

    public override string ToString() => Number;
}
