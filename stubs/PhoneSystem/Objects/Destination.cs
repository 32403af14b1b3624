// Stand-in for the configuration object model: a call destination kept inside its owner (a
// forwarding rule, a queue's no-answer route...): changing it changes the owner, which is then
// saved. DestinationStruct is its detached copy.
namespace SOLLAVEX.Configuration;

public class Destination : OMObject
{
    public DestinationType To { get => Get<DestinationType>(); set => Set(value); }

    public DN Internal { get => GetRef<DN>(); set => SetRef(value); }

    public string External { get => Get<string>(); set => Set(value); }

    public void CopyFrom(DestinationStruct other)
    {
        To = other.To;
        Internal = other.Internal;
        External = other.External;
    }

    /// <summary>A detached destination object holding the copy's values.</summary>
    public static implicit operator Destination(DestinationStruct other)
    {
        var destination = new Destination();
        destination.CopyFrom(other);
        return destination;
    }
}
