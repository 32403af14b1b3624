// Stand-in for the configuration object model: an agent of a queue (embedded in the queue).
namespace SOLLAVEX.Configuration;

public class QueueAgent : OMObject
{
    public DN DN { get => GetRef<DN>(); set => SetRef(value); }
}
