// Stand-in for the configuration object model: destination of all calls and of internal calls.
namespace SOLLAVEX.Configuration;

public class CallTypeDestination : OMObject
{
    public DestinationStruct AllCalls { get => GetDestination(); set => SetDestination(value); }

    public DestinationStruct Internal { get => GetDestination(); set => SetDestination(value); }

    /// <summary>Internal calls follow the destination of all calls (the internal one is not used).</summary>
    public bool InternalInactive { get => Get<bool>(); set => Set(value); }
}
